using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PepsimanMod.Tests;

// Job 29: the mod's sound through the stand-in sound card (stubs/audio, winmm.dll.so), which records what the mod
// plays into the WAV named by WAVEOUT_CAPTURE. Each role gets a tone of its own; the capture is searched for the tones.
public class SoundTests
{
    // A tone per role, 16% apart (more than the mod's pitch jitter of up to 8% either way), and the music's own tones.
    public static readonly string[] Roles = { "can_open", "death", "fizz_gain", "footstep", "hurt", "jingle", "jump", "kick_hit",
        "kick_swing", "land", "machine_impact", "machine_throw", "punch_hit", "punch_swing", "slide", "uppercut_hit",
        "uppercut_swing", "voice_spawn", "voice_taunt", "voice_victory" };
    public static Dictionary<string, double> Freqs()
    {
        var f = new Dictionary<string, double>();
        for (int i = 0; i < Roles.Length; i++) f[Roles[i]] = 400 * Math.Pow(1.16, i);
        f["stage"] = 8000; f["boss"] = 9500;
        return f;
    }

    public static void Tone(string path, double hz, double secs, int rate = 22050, int amp = 12000, int channels = 1)
    {
        int n = (int)(secs * rate);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + n * 2 * channels); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
        w.Write(rate); w.Write(rate * 2 * channels); w.Write((short)(2 * channels)); w.Write((short)16); w.Write("data"u8); w.Write(n * 2 * channels);
        for (int i = 0; i < n; i++)
            for (int c = 0; c < channels; c++) w.Write((short)(hz == 0 ? amp : amp * Math.Sin(2 * Math.PI * hz * i / rate)));
    }

    /// <summary>Tones for every role and track of a game folder's Sounds.</summary>
    public static void TonesInto(string sounds)
    {
        foreach (var (role, hz) in Freqs())
            if (role == "stage") foreach (var t in new[] { "stage1", "stage2", "stage3", "stage4" }) Tone(Path.Combine(sounds, "music", t + ".wav"), hz, 1.0);
            else if (role == "boss") Tone(Path.Combine(sounds, "music", "boss.wav"), hz, 1.0);
            else Tone(Path.Combine(sounds, role + ".wav"), hz, 0.4);
    }

    /// <summary>The capture's samples from a byte offset on, as (left, right).</summary>
    public static (short[] l, short[] r) Read(string path, long from = 44)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        s.Position = from;
        var b = new byte[(s.Length - from) / 4 * 4];
        s.ReadExactly(b);
        var l = new short[b.Length / 4]; var r = new short[b.Length / 4];
        for (int i = 0; i < l.Length; i++) { l[i] = BitConverter.ToInt16(b, i * 4); r[i] = BitConverter.ToInt16(b, i * 4 + 2); }
        return (l, r);
    }

    /// <summary>
    /// Where each tone sounds: for every 4096-frame window (hop 2048) the spectral peaks above 1% of full scale,
    /// each given to the nearest tone within 7%; per tone the (time in s, amplitude) of its windows.
    /// </summary>
    public static Dictionary<string, List<(double t, double a)>> Find((short[] l, short[] r) pcm)
    {
        const int N = 4096;
        var freqs = Freqs();
        var found = freqs.Keys.ToDictionary(k => k, k => new List<(double, double)>());
        var buf = new Complex[N];
        var mag = new double[N / 2];
        for (int s = 0; s + N <= pcm.l.Length; s += N / 2)
        {
            for (int i = 0; i < N; i++)
                buf[i] = (pcm.l[s + i] + pcm.r[s + i]) / 65536.0 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N));
            Fft(buf);
            for (int k = 0; k < N / 2; k++) mag[k] = buf[k].Magnitude / (N / 4);
            for (int k = 1; k < N / 2 - 1; k++)
            {
                if (mag[k] <= 0.01 || mag[k] <= mag[k - 1] || mag[k] < mag[k + 1]) continue;
                double hz = k * 44100.0 / N;
                var best = freqs.MinBy(f => Math.Abs(Math.Log(f.Value / hz)));
                if (Math.Abs(Math.Log(best.Value / hz)) < 0.07) found[best.Key].Add((s / 44100.0, mag[k]));
            }
        }
        return found;
    }

    static void Fft(Complex[] a)
    {
        int n = a.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            var w = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (int i = 0; i < n; i += len)
            {
                Complex x = 1;
                for (int k = 0; k < len / 2; k++, x *= w)
                {
                    var u = a[i + k]; var v = a[i + k + len / 2] * x;
                    a[i + k] = u + v; a[i + k + len / 2] = u - v;
                }
            }
        }
    }

    /// <summary>Runs the host with the capture on; returns what it printed.</summary>
    static string Host(Game g, string capture)
    {
        var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(g.Dir, "Example.dll") + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["WAVEOUT_CAPTURE"] = capture;
        using var p = Process.Start(psi);
        var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
        p.StandardInput.Close();
        if (!p.WaitForExit(400_000)) { p.Kill(true); throw new TimeoutException("host"); }
        return o.Result + e.Result;
    }

    static Game Autotest(out string capture, params (string key, string value)[] audio)
    {
        var g = new Game();
        TonesInto(Path.Combine(g.Dir, "Sounds"));
        g.Flag("autotest");
        foreach (var (k, v) in audio) g.Config("Audio", k, v);
        capture = Path.Combine(g.Dir, "capture.wav");
        return g;
    }

    // Job 29, from the host: the mod's AutoTest drives the lobby, the run, punches, the machine, cans and landings.
    [Fact]
    public void WhatTheRunDoesIsHeardAsEachRolesOwnTone()
    {
        var g = Autotest(out string capture);
        string log = Host(g, capture);
        Assert.Contains("[AutoTest] DONE", log);
        var found = Find(Read(capture));
        foreach (var role in new[] { "punch_swing", "punch_hit", "fizz_gain", "machine_throw", "machine_impact", "can_open",
                     "land", "footstep", "voice_spawn", "uppercut_swing", "slide" })
            Assert.True(found[role].Count >= 2, role + " not heard");
        // The jingle twice: when the character select shows the display (before the body exists) and at the spawn.
        var jingle = found["jingle"].Select(w => w.t).ToList();
        double body = found["voice_spawn"][0].t;
        Assert.Contains(jingle, t => t < body - 1.0);
        Assert.Contains(jingle, t => t > body - 1.0);
        // The stage music (a 1 s clip) loops from the spawn to the end.
        var music = found["stage"].Select(w => w.t).ToList();
        Assert.True(music.Count > 0 && music.Max() - music.Min() > 10, "stage music heard over " + (music.Count > 0 ? music.Max() - music.Min() : 0) + " s");
        Assert.Empty(found["boss"]);
        Assert.Empty(found["voice_victory"]);
    }

    // Audio/MusicEnabled off: no music, the rest plays; SfxVolume scales the sounds (the select jingle: 0.9 x SfxVolume, centred).
    [Fact]
    public void MusicOffAndSfxVolumeFromTheConfigFile()
    {
        var g = Autotest(out string capture, ("MusicEnabled", "false"), ("SfxVolume", "0.4"));
        Assert.Contains("theme music: disabled", Host(g, capture));
        var found = Find(Read(capture));
        Assert.Empty(found["stage"]);
        Assert.NotEmpty(found["punch_swing"]);
        double jingle = found["jingle"].Where(w => w.t < found["voice_spawn"][0].t - 1.0).Max(w => w.a);
        Assert.InRange(jingle, 0.9 * 0.4 * 12000 / 32768 * 0.9, 0.9 * 0.4 * 12000 / 32768 * 1.1);
    }

    // No manifest: the warning, and the sound card is never opened.
    [Fact]
    public void MissingManifestLeavesTheGameSilentWithAWarning()
    {
        var g = new Game();
        File.Delete(Path.Combine(g.Dir, "Sounds", "manifest.json"));
        string capture = Path.Combine(g.Dir, "capture.wav");
        string log = Host(g, capture);
        Assert.Contains("[Warning:Pepsiman] [Pepsiman] no sound manifest at " + Path.Combine(g.Dir, "Sounds", "manifest.json") + " - silent", log);
        Assert.Contains("[Pepsiman] loaded", log);
        Assert.False(File.Exists(capture));
    }

    // A cut-off manifest: the warning, and the game goes on without sound.
    [Fact]
    public void MalformedManifestLeavesTheGameSilentAndTheModLoaded()
    {
        var g = new Game();
        TonesInto(Path.Combine(g.Dir, "Sounds"));
        File.WriteAllText(Path.Combine(g.Dir, "Sounds", "manifest.json"), "{\"roles\": {\"jump\": {\"game\": [\"jump.wav\"");
        string capture = Path.Combine(g.Dir, "capture.wav");
        string log = Host(g, capture);
        Assert.DoesNotContain("Exception", log);
        Assert.Contains("[Warning:Pepsiman] [Pepsiman] bad sound manifest at ", log);
        Assert.Contains("[Pepsiman] loaded", log);
        Assert.True(!File.Exists(capture) || Find(Read(capture)).All(t => t.Value.Count == 0));
    }
}

// The rules the sound rests on, in the test process: the game of Play.cs with the stand-in sound card recording.
[Collection("play")]
public class SoundRuleTests
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    static string capture;
    readonly Play p;

    public SoundRuleTests(Play play)
    {
        p = play;
        p.Reset();
        PepsimanPlugin.AutoRun = false;
        if (capture != null) return;
        // The mixer opened its device when the game started; reopen it with the capture on.
        capture = Path.Combine(Path.GetTempPath(), "pepsiman-sound-" + Guid.NewGuid().ToString("N") + ".wav");
        setenv("WAVEOUT_CAPTURE", capture, 1);
        NativeMixer.Stop();
        Thread.Sleep(300);
        Assert.True(NativeMixer.Start());
        for (int i = 0; i < 50 && !File.Exists(capture); i++) Thread.Sleep(20);
        // The roles get tones (two clips for "pair") and the manifest is read again.
        string sounds = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "Sounds");
        SoundTests.TonesInto(sounds);
        SoundTests.Tone(Path.Combine(sounds, "pairA.wav"), 300, 0.15);
        SoundTests.Tone(Path.Combine(sounds, "pairB.wav"), 3000, 0.15);
        File.WriteAllText(Path.Combine(sounds, "manifest.json"), "{ \"roles\": {"
            + string.Join(",", SoundTests.Roles.Select(r => "\"" + r + "\": { \"game\": [\"" + r + ".wav\"] }"))
            + ", \"pair\": { \"fallback\": [\"pairA.wav\", \"pairB.wav\"] } } }");
        Sfx.Init();
        foreach (var t in new[] { "stage1", "boss" })
            Sfx.GetMusic(t).data = Clip.Load(Path.Combine(sounds, "music", t + ".wav")).data;
    }

    static long Mark() => new FileInfo(capture).Length / 4 * 4;
    static (short[] l, short[] r) Since(long mark) => SoundTests.Read(capture, mark);

    static Clip Dc(short value, int frames, int rate = 44100) => new Clip { rate = rate, data = Enumerable.Repeat(value, frames).ToArray() };

    static int Count(short[] s, int value) => s.Count(x => Math.Abs(x - value) <= 2);

    [Fact]
    public void ClipLoadReadsChunksDownmixesAndRefusesWhatItCannotPlay()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pepsiman-wav-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        byte[] Wav(short channels, short bits, int rate, byte[] extraChunk, short[] samples, int declared)
        {
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            w.Write("RIFF"u8); w.Write(0); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
            w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (extraChunk != null) { w.Write("LIST"u8); w.Write(extraChunk.Length); w.Write(extraChunk); if (extraChunk.Length % 2 == 1) w.Write((byte)0); }
            w.Write("data"u8); w.Write(declared);
            foreach (var s in samples) w.Write(s);
            return m.ToArray();
        }
        Clip Load(string name, byte[] bytes) { string f = Path.Combine(dir, name); File.WriteAllBytes(f, bytes); return Clip.Load(f); }

        // Stereo at 22050 after an odd-sized chunk (one pad byte): channels averaged, the rate kept.
        var stereo = Load("s.wav", Wav(2, 16, 22050, new byte[7], new short[] { 1000, 3000, -32768, -32768, 32767, 32767 }, 12));
        Assert.Equal(new short[] { 2000, -32768, 32767 }, stereo.data);
        Assert.Equal(22050, stereo.rate);
        Assert.Equal(3 / 22050f, stereo.length);
        // A data chunk that claims more than the file holds gives the whole frames present.
        Assert.Equal(new short[] { 5, 6 }, Load("t.wav", Wav(2, 16, 44100, null, new short[] { 5, 5, 6, 6, 7 }, 400)).data);
        // 8-bit data and a file without a data chunk are refused; so is a file that is not there.
        Assert.Null(Load("8.wav", Wav(1, 8, 44100, null, new short[] { 1, 2 }, 4)));
        Assert.Null(Load("n.wav", Wav(1, 16, 44100, null, new short[0], 0)[..36]));
        Assert.Null(Clip.Load(Path.Combine(dir, "none.wav")));
    }

    [Fact]
    public void TheMixerAddsVoicesWithTheirGainsResamplesAndSoftLimits()
    {
        Sfx.MusicVolume = 0f;   // the theme fades out, so only these voices sound
        p.Run(2f);
        long mark = Mark();
        NativeMixer.Play(Dc(8000, 22050), 1f, 0.5f);
        NativeMixer.Play(Dc(4000, 22050), 0.5f, 1f);
        Thread.Sleep(700);
        var (l, r) = Since(mark);
        Assert.True(Count(l, 10000) > 15000 && Count(r, 8000) > 15000, "sum of two voices");

        // 0.1 s at 22050 Hz lasts 0.1 s at the device's 44100 Hz.
        mark = Mark();
        NativeMixer.Play(Dc(6000, 2205, 22050), 1f, 0f);
        Thread.Sleep(400);
        (l, r) = Since(mark);
        Assert.InRange(Count(l, 6000), 4405, 4412);
        Assert.Equal(0, r.Max(x => Math.Abs((int)x)));

        // Linear up to 0.8 of full scale, then a tanh knee that never reaches full scale, the same on both sides.
        mark = Mark();
        NativeMixer.Play(Dc(29491, 8820), 1f, -1f);   // 0.9: 0.8 + 0.2 tanh(0.5)
        Thread.Sleep(400);
        NativeMixer.Play(Dc(24000, 8820), 1f, -1f);   // two at 0.73 each: 1.46
        NativeMixer.Play(Dc(24000, 8820), 1f, -1f);
        Thread.Sleep(400);
        (l, r) = Since(mark);
        Assert.True(Count(l, 29242) > 4000 && Count(r, -29242) > 4000, "knee at 0.9: " + l.Max());
        Assert.True(Count(l, 32749) > 4000 && Count(r, -32749) > 4000, "1.46 folds to 0.9995: " + l.Max());
        Assert.InRange(l.Max(), (short)32700, (short)32760);
        Sfx.MusicVolume = 0.8f;
    }

    [Fact]
    public void LoudnessFallsWithDistanceAndPanFollowsTheCamerasRight()
    {
        var cam = CameraRigController.readOnlyInstancesList.First(c => c.sceneCam).sceneCam.transform;
        (float g, float p) At(Vector3 offset) { Sfx.Spatial(cam.position + offset, 12f, 70f, out float g, out float p); return (g, p); }
        Assert.Equal((1f, 0f), At(cam.forward * 12f));
        Assert.Equal(0.5f, At(cam.forward * 41f).g, 3);
        Assert.Equal(0f, At(cam.forward * 75f).g);
        Assert.Equal(0.7f, At(cam.right * 5f).p, 3);
        Assert.Equal(-0.7f, At(-cam.right * 5f).p, 3);
        Assert.Equal(0f, At(cam.right * 0.9f).p);
        // Equal power: full left, centre at 0.707 each, full right.
        Assert.Equal((1f, 0f), (Sfx.LeftPan(-1f), (float)Math.Round(Sfx.RightPan(-1f), 5)));
        Assert.Equal(Math.Sqrt(0.5), Sfx.LeftPan(0f), 4);
        Assert.Equal(Math.Sqrt(0.5), Sfx.RightPan(0f), 4);
        for (float pan = -1f; pan <= 1f; pan += 0.25f) Assert.Equal(1f, Sfx.LeftPan(pan) * Sfx.LeftPan(pan) + Sfx.RightPan(pan) * Sfx.RightPan(pan), 4);
    }

    [Fact]
    public void ARoleWithTwoClipsNeverPlaysTheSameOneTwiceInARow()
    {
        var heard = new List<int>();
        for (int i = 0; i < 10; i++)
        {
            long mark = Mark();
            Sfx.Play("pair", p.Body.corePosition, 1f, 0f);
            Thread.Sleep(250);
            var (l, _) = Since(mark);
            heard.Add(Bin(l, 300) > Bin(l, 3000) ? 0 : 1);
        }
        Assert.All(Enumerable.Range(1, 9), i => Assert.NotEqual(heard[i - 1], heard[i]));
    }

    static double Bin(short[] s, double hz)
    {
        double re = 0, im = 0;
        for (int n = 0; n < s.Length; n++) { re += s[n] * Math.Cos(2 * Math.PI * hz * n / 44100); im += s[n] * Math.Sin(2 * Math.PI * hz * n / 44100); }
        return Math.Sqrt(re * re + im * im);
    }

    // What the run raises in the body and the stage: a jump, a hit, the boss track while the teleporter charges, the
    // victory when it is charged, the death; the music louder with Fizz and scaled by MusicVolume.
    [Fact]
    public void TheBodysEventsAndTheTeleporterPlayTheirSoundsAndTheMusicFollowsFizz()
    {
        Dictionary<string, List<(double t, double a)>> During(Action act, float sim = 0.6f)
        {
            long mark = Mark(); act(); p.Run(sim); Thread.Sleep(500); return SoundTests.Find(Since(mark));
        }
        double Music(string track) { var w = During(() => { }, 2f)[track]; return w.Count == 0 ? 0 : w.Average(x => x.a); }

        Assert.True(During(() => p.Tap(ref p.Input.jump), 1.5f)["jump"].Count > 0,
            "no jump sound; Body state " + EntityStateMachine.FindByCustomName(p.Body.gameObject, "Body").state);
        Assert.NotEmpty(During(() => p.Body.healthComponent.TakeDamage(new DamageInfo { damage = 5f, position = p.Body.corePosition }))["hurt"]);
        double quiet = Music("stage");
        p.Fizz.Add(15f);
        double loud = Music("stage");
        Assert.True(loud > 2.5 * quiet && quiet > 0, "music " + quiet + " -> " + loud);
        var volume = PepsimanPlugin.instance.Config.Bind("Audio", "MusicVolume", 0.8f);
        volume.Value = 0.4f;
        double half = Music("stage");
        volume.Value = 0.8f;
        Assert.InRange(half / loud, 0.4, 0.6);

        var tp = TeleporterInteraction.instance;
        tp.StartCharge();
        Assert.NotEmpty(During(() => { }, 2f)["boss"]);
        // The frame the charge completes, the player hears the victory (then the teleporter is set back, so the stage stays).
        var victory = During(() => { tp.chargeFraction = 0.9999f; StandIn.Engine.Frame(); tp.activationState = TeleporterInteraction.ActivationState.Idle; tp.chargeFraction = 0f; }, 0.1f);
        Assert.NotEmpty(victory["voice_victory"]);
        var death = During(() => p.Body.healthComponent.Suicide(), 0.3f);
        p.Body.healthComponent.ResetHealth();
        Assert.NotEmpty(death["death"]);
    }
}

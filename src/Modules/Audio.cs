/*
 * Plays sound effects through its own waveOut output instead of the game's audio engine. Clip.Load
 * reads a 16-bit PCM WAV into a mono short array at the file's rate. NativeMixer.Play wraps a clip
 * in a Voice and adds it to a locked list that it shares with the mixer thread. Start launches
 * that thread, and Run opens the device and keeps its buffers queued. Fill refills each returned
 * buffer by resampling and summing the live voices, then soft-limiting the result to 16-bit
 * stereo. Play returns null until Start has set the running flag; the Voice it returns lets
 * callers change gains or stop playback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace PepsimanMod.Modules
{
    public sealed class Clip
    {
        public int rate = 44100;
        public short[] data;

        public float length
        {
            // Seconds of audio are sample count over rate, so 88200 samples at 44100 Hz give 2 s;
            // with no data the result is 0.
            get { return data == null ? 0f : (float)data.Length / rate; }
        }

        /// <summary>
        /// Walks the RIFF chunks by hand and downmixes to mono. It logs a warning and returns null
        /// when the file can't be read, has no data chunk, isn't 16-bit, or parsing throws.
        /// </summary>
        public static Clip Load(string path)
        {
            try
            {
                var file = File.ReadAllBytes(path);
                // These defaults mean mono 44.1 kHz 16-bit when no fmt chunk appears before the
                // data chunk.
                int channels = 1, rate = 44100, bits = 16, dataOffset = -1, dataSize = 0;
                // Skips the 12-byte RIFF header (tag, size, form type), so p starts on the first
                // chunk's tag.
                int p = 12;
                while (p + 8 <= file.Length)
                {
                    string tag = Encoding.ASCII.GetString(file, p, 4);
                    int size = BitConverter.ToInt32(file, p + 4);
                    if (tag == "fmt ")
                    {
                        // The fmt body starts at p + 8, so channels sit at +2 into it, sample rate
                        // at +4 and bits per sample at +14.
                        channels = BitConverter.ToInt16(file, p + 10);
                        rate = BitConverter.ToInt32(file, p + 12);
                        bits = BitConverter.ToInt16(file, p + 22);
                    }
                    else if (tag == "data")
                    {
                        dataOffset = p + 8;
                        // A declared size that runs past the end of the file is clamped, so a
                        // truncated file still yields the samples it holds.
                        dataSize = Math.Min(size, file.Length - dataOffset);
                        break;
                    }
                    // Steps over the 8-byte chunk header and the body, plus one pad byte for odd
                    // sizes; a 13-byte chunk advances 22 bytes.
                    p += 8 + size + (size & 1);
                }
                if (dataOffset < 0 || bits != 16)
                {
                    PepsimanPlugin.Log.LogWarning("[Pepsiman] unsupported wav " + path);
                    return null;
                }
                // A frame holds one 2-byte sample per channel, so 176400 stereo data bytes give
                // 44100 frames.
                int frames = dataSize / (2 * channels);
                var mono = new short[frames];
                for (int i = 0; i < frames; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < channels; c++)
                        sum += BitConverter.ToInt16(file, dataOffset + (i * channels + c) * 2);
                    // Integer division truncates toward zero: stereo samples 1000 and -3001 sum to
                    // -2001 and store -1000.
                    mono[i] = (short)(sum / channels);
                }
                return new Clip { data = mono, rate = rate };
            }
            catch (Exception e)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] failed to load " + path + ": " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Handle for one playing clip. Only the mixer thread updates pos after Play returns; the
    /// volatile gains and done flag are what the game thread may change during mixing.
    /// </summary>
    public sealed class Voice
    {
        internal Clip clip;
        internal double pos;
        internal double step = 1.0;
        internal bool loop;
        public volatile float gainL = 1f;
        public volatile float gainR = 1f;
        /// <summary>
        /// Set by Stop, or by Fill when a non-looping clip runs out; the next Fill then drops the
        /// voice from the list.
        /// </summary>
        public volatile bool done;

        public void Stop() { done = true; }
    }

    /// Tiny software mixer over winmm waveOut: we own the device ourselves - 16-bit stereo at 44.1kHz,
    /// mixed in a background thread that keeps four 23ms buffers fed.
    public static class NativeMixer
    {
        const int Rate = 44100;
        const int Frames = 1024;   // ~23ms per buffer
        const int Buffers = 4;
        const int MaxVoices = 40;

        /// <summary>
        /// Play adds to this list on the caller's thread and Fill prunes it on the mixer thread,
        /// and every access takes its lock.
        /// </summary>
        static readonly List<Voice> voices = new List<Voice>();
        static readonly float[] mixL = new float[Frames];
        static readonly float[] mixR = new float[Frames];
        static readonly short[] outBuf = new short[Frames * 2];
        /// <summary>
        /// Fill copies the live voices here so mixing runs outside the lock; the array grows to the
        /// count plus 8 when too small.
        /// </summary>
        static Voice[] snapshot = new Voice[48];

        static Thread thread;
        static volatile bool running;
        public static bool Running { get { return running; } }

        /// <summary>
        /// Sets the flag before starting the thread so Run's loop sees it. It returns true as soon
        /// as the thread starts; the device is opened later in Run, and a failed open clears
        /// running.
        /// </summary>
        public static bool Start()
        {
            if (running) return true;
            try
            {
                running = true;
                thread = new Thread(Run) { IsBackground = true, Name = "PepsimanMixer" };
                thread.Start();
                Application.quitting += () => Stop();
                return true;
            }
            catch (Exception e)
            {
                running = false;
                PepsimanPlugin.Log.LogWarning("[Pepsiman] audio mixer failed to start: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only clears the flag; Run's finally block resets and closes the device on the mixer
        /// thread within one 50 ms wait.
        /// </summary>
        public static void Stop() { running = false; }

        public static Voice Play(Clip clip, float gainL, float gainR, float pitch = 1f, bool loop = false)
        {
            if (!running || clip == null || clip.data == null || clip.data.Length == 0)
                return null;
            // step rescales the clip to the 44.1 kHz output and applies pitch: a 22050 Hz clip at
            // pitch 1.5 advances 0.75 source samples per output frame.
            var v = new Voice
            {
                clip = clip,
                step = (double)clip.rate / Rate * pitch,
                loop = loop,
                gainL = gainL,
                gainR = gainR,
            };
            lock (voices)
            {
                // The 40-voice cap applies only to one-shots; a looping voice is added even when
                // the list is full.
                if (voices.Count >= MaxVoices && !loop) return null;
                voices.Add(v);
            }
            return v;
        }

        /// <summary>
        /// Pack = 2 keeps the struct at 18 bytes with no trailing padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [DllImport("winmm.dll")]
        static extern int waveOutOpen(out IntPtr hwo, uint deviceId, ref WAVEFORMATEX fmt,
            IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")]
        static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")]
        static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")]
        static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")]
        static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")]
        static extern int waveOutClose(IntPtr hwo);

        /// <summary>
        /// Mixer thread body. It opens the default device with event callback and primes all four
        /// buffers. It then refills whichever buffers come back until running goes false, and the
        /// finally block releases the device and unmanaged memory.
        /// </summary>
        static void Run()
        {
            IntPtr hwo = IntPtr.Zero;
            var evt = new AutoResetEvent(false);
            var hdrs = new IntPtr[Buffers];
            var datas = new IntPtr[Buffers];
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            // The driver updates headers in unmanaged memory, so the done flag is read at its byte
            // offset rather than through the managed struct.
            int flagsOff = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");
            try
            {
                // PCM stereo at 16 bits gives a 4-byte frame, so 44100 frames per second is 176400
                // bytes.
                var wfx = new WAVEFORMATEX
                {
                    wFormatTag = 1,
                    nChannels = 2,
                    nSamplesPerSec = Rate,
                    wBitsPerSample = 16,
                    nBlockAlign = 4,
                    nAvgBytesPerSec = Rate * 4,
                    cbSize = 0,
                };
                // CALLBACK_EVENT: waveOut rings the event each time a buffer comes back.
                int open = waveOutOpen(out hwo, unchecked((uint)-1), ref wfx, evt.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x00050000);
                if (open != 0)
                {
                    PepsimanPlugin.Log.LogWarning("[Pepsiman] waveOutOpen failed (" + open + ") - no sound");
                    running = false;
                    return;
                }
                PepsimanPlugin.Log.LogInfo("[Pepsiman] audio mixer open (" + Rate + " Hz stereo, " + Buffers + " x " + Frames + " frames)");

                // Each buffer is 1024 frames × 2 channels × 2 bytes = 4096 bytes; the four queued
                // together hold about 93 ms.
                int size = Frames * 2 * sizeof(short);
                for (int i = 0; i < Buffers; i++)
                {
                    datas[i] = Marshal.AllocHGlobal(size);
                    hdrs[i] = Marshal.AllocHGlobal(hdrSize);
                    Marshal.StructureToPtr(new WAVEHDR { lpData = datas[i], dwBufferLength = (uint)size }, hdrs[i], false);
                    waveOutPrepareHeader(hwo, hdrs[i], hdrSize);
                    Fill(datas[i]);
                    waveOutWrite(hwo, hdrs[i], hdrSize);
                }

                while (running)
                {
                    // The timeout bounds how long a missed signal or a cleared running flag can go
                    // unnoticed.
                    evt.WaitOne(50);
                    // Every buffer is checked after each wake, since one auto-reset signal may
                    // stand for several returned buffers.
                    for (int i = 0; i < Buffers; i++)
                    {
                        int flags = Marshal.ReadInt32(hdrs[i], flagsOff);
                        if ((flags & 1) != 0) // WHDR_DONE - queue gave it back
                        {
                            Fill(datas[i]);
                            waveOutWrite(hwo, hdrs[i], hdrSize);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] audio mixer stopped: " + e.Message);
            }
            finally
            {
                running = false;
                if (hwo != IntPtr.Zero)
                {
                    waveOutReset(hwo);
                    for (int i = 0; i < Buffers; i++)
                    {
                        if (hdrs[i] != IntPtr.Zero) { waveOutUnprepareHeader(hwo, hdrs[i], hdrSize); Marshal.FreeHGlobal(hdrs[i]); }
                        if (datas[i] != IntPtr.Zero) Marshal.FreeHGlobal(datas[i]);
                    }
                    waveOutClose(hwo);
                }
            }
        }

        /// <summary>
        /// Writes one buffer of interleaved stereo to dest. Voices are snapshotted under the lock,
        /// then each is resampled by linear interpolation, scaled by its gains and summed into
        /// float accumulators that Limit turns into shorts.
        /// </summary>
        static void Fill(IntPtr dest)
        {
            Array.Clear(mixL, 0, Frames);
            Array.Clear(mixR, 0, Frames);
            int n;
            lock (voices)
            {
                voices.RemoveAll(v => v.done);
                n = voices.Count;
                if (snapshot.Length < n) snapshot = new Voice[n + 8];
                voices.CopyTo(snapshot);
            }
            for (int vi = 0; vi < n; vi++)
            {
                var v = snapshot[vi];
                var data = v.clip.data;
                int len = data.Length;
                // Works on local copies and writes pos back once after the buffer.
                double pos = v.pos, step = v.step;
                // Dividing by 32768 maps full-scale samples to ±1, the range Limit shapes.
                float gL = v.gainL / 32768f, gR = v.gainR / 32768f;
                for (int i = 0; i < Frames; i++)
                {
                    if (pos >= len)
                    {
                        // A loop wraps back by the clip length and keeps the fraction; a one-shot
                        // is marked done, and the rest of this buffer gets nothing from it.
                        if (v.loop) pos -= len; else { v.done = true; break; }
                    }
                    int s0 = (int)pos;
                    // At the last sample the neighbour wraps to index 0 for loops; otherwise the
                    // sample pairs with itself.
                    int s1 = s0 + 1 < len ? s0 + 1 : (v.loop ? 0 : s0);
                    float t = (float)(pos - s0);
                    // For example, pos 10.25 between samples 1000 and 2000 gives 1250.
                    float s = data[s0] + (data[s1] - data[s0]) * t;
                    mixL[i] += s * gL;
                    mixR[i] += s * gR;
                    pos += step;
                }
                v.pos = pos;
            }
            for (int i = 0; i < Frames; i++)
            {
                outBuf[i * 2] = Limit(mixL[i]);
                outBuf[i * 2 + 1] = Limit(mixR[i]);
            }
            Marshal.Copy(outBuf, 0, dest, Frames * 2);
        }

        // Soft-limit: linear under ~0.8, tanh curve up to full scale, so loud stacks
        // fold gently instead of harshly hard-clipping.
        static short Limit(float x)
        {
            float a = Math.Abs(x);
            // The excess over 0.8 is divided by 0.2 and bent with tanh, so the result nears but
            // stays under 1: an input of 1.0 becomes about 0.952.
            if (a > 0.8f) a = 0.8f + 0.19999999f * (float)Math.Tanh((a - 0.8f) / 0.2f);
            // Sign is restored after shaping; 0.5 maps to 16383, and Min caps the output at 32767.
            return (short)(Math.Sign(x) * Math.Min(a, 1f) * 32767f);
        }
    }
}

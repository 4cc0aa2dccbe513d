using System.Diagnostics;

namespace PepsimanMod.Tests;

/// <summary>
/// One install of the game with the mod: the example host built once into a folder of its own,
/// copied for each test so that config files and flags stay apart. Run starts it with the lines
/// given as standard input and returns all it printed.
/// </summary>
public sealed class Game
{
    static readonly Lazy<string> built = new(Build);

    public readonly string Dir;

    public Game()
    {
        Dir = Path.Combine(Path.GetTempPath(), "pepsiman-test-" + Guid.NewGuid().ToString("N"));
        Copy(built.Value, Dir);
    }

    static string Root() => typeof(Game).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

    static string Build()
    {
        string outDir = Path.Combine(Path.GetTempPath(), "pepsiman-game-" + Environment.ProcessId);
        var (code, output) = Exec("dotnet", $"build \"{Path.Combine(Root(), "example", "Example.csproj")}\" -o \"{outDir}\"", null, 600);
        if (code != 0) throw new Exception("example build failed:\n" + output);
        return outDir;
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(f, target);
        }
    }

    static readonly Lazy<string> scepter = new(() =>
    {
        string outDir = Path.Combine(Path.GetTempPath(), "pepsiman-scepter-" + Environment.ProcessId);
        var (code, output) = Exec("dotnet", $"build \"{Path.Combine(Root(), "stubs", "Scepter", "AncientScepter.csproj")}\" -o \"{outDir}\"", null, 600);
        if (code != 0) throw new Exception("scepter build failed:\n" + output);
        return Path.Combine(outDir, "AncientScepter.dll");
    });

    /// <summary>Installs the Ancient Scepter mod (its stand-in) beside the plugins.</summary>
    public void AddScepter() => File.Copy(scepter.Value, Path.Combine(Dir, "AncientScepter.dll"));

    /// <summary>Lays the flag files that start the mod's own test routines (autotest, playtest...) beside the DLL.</summary>
    public void Flag(params string[] names)
    {
        foreach (string name in names) File.WriteAllText(Path.Combine(Dir, name + ".flag"), "");
    }

    /// <summary>Writes a config value before the start, as a player edits the .cfg file.</summary>
    public void Config(string section, string key, string value)
    {
        string cfg = Path.Combine(Dir, "config", "com.garverel.pepsiman.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        var lines = File.Exists(cfg) ? File.ReadAllLines(cfg).ToList() : new List<string>();
        int at = lines.IndexOf("[" + section + "]");
        if (at < 0) { lines.Add("[" + section + "]"); at = lines.Count - 1; }
        int end = lines.FindIndex(at + 1, l => l.StartsWith("["));
        if (end < 0) end = lines.Count;
        int existing = lines.FindIndex(at + 1, end - at - 1, l => l.StartsWith(key + " ="));
        if (existing >= 0) lines[existing] = key + " = " + value;
        else lines.Insert(end, key + " = " + value);
        File.WriteAllLines(cfg, lines);
    }

    public string Run(params string[] input)
    {
        var (code, output) = Exec("dotnet", "\"" + Path.Combine(Dir, "Example.dll") + "\"", string.Join("\n", input) + "\n", 300);
        Assert.True(code == 0, "exit " + code + "\n" + output);
        return output;
    }

    static (int, string) Exec(string file, string args, string stdin, int seconds)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEndAsync();
        if (stdin != null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); throw new TimeoutException(file + " " + args); }
        return (p.ExitCode, outp.Result + err.Result);
    }
}

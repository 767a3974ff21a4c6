// Runs the game stand-in as a player starts it: a fresh game folder with the plug-in in BepInEx/plugins,
// the player's own settings in its config file, typed commands on standard input.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

// One game at a time (a test's own processes aside): games run to the clock, and a loaded machine would
// slow their frames.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RefinedSpectating.Tests;

internal sealed class GameProcess : IDisposable
{
    private static readonly string Here = AppContext.BaseDirectory;
    private readonly Process _process;
    private readonly StringBuilder _out = new();
    public readonly string Folder;

    public GameProcess(string config = null, string args = "", Action<string> prepare = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), "rs-game-" + Guid.NewGuid().ToString("N"));
        string plugins = Path.Combine(Folder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(Here, "RefinedSpectating.dll"), Path.Combine(plugins, "RefinedSpectating.dll"));
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(ConfigFile, config);
        }
        prepare?.Invoke(plugins);
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Here, "Game.dll")}\" \"{Folder}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        _process = Process.Start(info);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "gardero.RefinedSpectating.cfg");

    public string Output { get { lock (_out) return _out.ToString(); } }

    public void Send(string commands)
    {
        foreach (string line in commands.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    // Waits until the output holds the text at or after the given place, and gives where it starts.
    public int WaitFor(string text, int from = 0, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            string o = Output;
            int at = o.IndexOf(text, Math.Min(from, o.Length), StringComparison.Ordinal);
            if (at >= 0) return at;
            Thread.Sleep(20);
        }
        throw new TimeoutException("no \"" + text + "\" in:\n" + Output);
    }

    // Sends the commands and a screen print, and gives back that print.
    public string Screen(string commands = "")
    {
        int from = Output.Length;
        Send(commands + "\nscreen");
        int start = WaitFor("== screen", from);
        int end = WaitFor("== end", start);
        return Output.Substring(start, end - start);
    }

    // Plays a whole script and gives all the output once the game has quit.
    public static string Play(string script, string config = null, string args = "", Action<string> prepare = null)
    {
        using var game = new GameProcess(config, args, prepare);
        game.Send(script + "\nquit");
        if (!game._process.WaitForExit(120_000)) throw new TimeoutException(game.Output);
        game._process.WaitForExit();
        return game.Output;
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) { _process.StandardInput.Close(); if (!_process.WaitForExit(5000)) _process.Kill(); } } catch { }
        try { Directory.Delete(Folder, true); } catch { }
    }

    public void Kill() => _process.Kill();
}

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenmeLin.Tests;

/// <summary>Where the tests keep the app's data, and how they find the built program.</summary>
internal static class Env {
    internal static readonly string Root = FindRoot();
    internal static readonly string Home = Path.Combine(Path.GetTempPath(), "renmelin-tests-" + Guid.NewGuid().ToString("N")[..8]);

    // Runs before any test touches Store: the app's data goes to a fresh folder, never the real one.
    [ModuleInitializer]
    internal static void FreshHome() {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }

    static string FindRoot() {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "RenmeLin.slnx"))) d = Path.GetDirectoryName(d.TrimEnd('/'))!;
        return d;
    }

    /// <summary>Reads lines as they come, so a test can wait for the one it needs.</summary>
    internal static async Task<string> Next(BlockingCollection<string> lines, Func<string, bool> want, int seconds = 30) {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
            if (lines.TryTake(out var line, 200) && want(line)) return line;
        throw new TimeoutException("No matching line came.");
    }
}

/// <summary>The built program, started as the README starts it, under the WebView2 stand-in.</summary>
internal sealed class App : IDisposable {
    readonly Process _p;
    internal readonly BlockingCollection<string> Out = new();

    internal App(string home, params string[] args) {
        var si = new ProcessStartInfo("mono", "src/bin/Debug/net48/RenmeLin.exe " + string.Join(" ", args)) {
            WorkingDirectory = Env.Root, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        si.EnvironmentVariables["HOME"] = home;
        si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        si.EnvironmentVariables["PATH"] = Path.Combine(Env.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        _p = Process.Start(si)!;
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    internal void Send(string json) { _p.StandardInput.WriteLine(json); _p.StandardInput.Flush(); }
    internal Task<string> Next(Func<string, bool> want, int seconds = 30) => Env.Next(Out, want, seconds);
    internal bool Exited(int ms) => _p.WaitForExit(ms);

    public void Dispose() {
        try { if (!_p.HasExited) _p.Kill(); } catch { }
        _p.Dispose();
    }
}

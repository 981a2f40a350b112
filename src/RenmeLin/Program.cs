/*
 * Entry point that keeps one UI process per user. A named mutex keyed by the user's SID, or user
 * name, decides whether this process becomes the app or only signals the running one. A second
 * launch writes show to a per-user named pipe and exits. The first launch starts a background
 * thread that serves that pipe and forwards each line to the form on the UI thread, then runs the
 * message loop.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;

namespace RenmeLin;

internal static class Program {
    internal const string Name = "RenmeLin";
    internal const string TestSuffix = "";

    internal static readonly string Version =
        typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Used in both the mutex and pipe names, so two users signed in at once each get their own
    /// instance.
    /// </summary>
    private static readonly string Me = Sid() ?? Environment.UserName;
    private static readonly string PipeName = "RenmeLin-ui-" + Me;

    // Mono has no SIDs: WindowsIdentity.User throws there.
    private static string? Sid() {
        try { return WindowsIdentity.GetCurrent().User?.Value; } catch (NotImplementedException) { return null; }
    }

    [STAThread]
    private static int Main(string[] args) {
        // A WEBVIEW2_* value inherited from the parent process would otherwise change
        // how the WebView2 runtime starts.
        foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables()) {
            if (e.Key is string k && k.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase))
                Environment.SetEnvironmentVariable(k, null);
        }
        // Accepts tray, -tray, --tray or /tray in any case as the start-hidden switch.
        var startHidden = args.Any(a => a.TrimStart('-', '/').Equals("tray", StringComparison.OrdinalIgnoreCase));
        // Local\ scopes the mutex to the current session; first is false when another process
        // already owns it. The using keeps it held until Main returns.
        using var mutex = new Mutex(true, "Local\\RenmeLin-" + Me, out var first);
        if (!first) {
            Hand("show");
            return 0;
        }
        ApplicationConfiguration.Initialize();
        var form = new MainForm(startHidden);
        // Listening starts before the form has a handle; lines that arrive before then are
        // dropped.
        Listen(msg => {
            if (form.IsHandleCreated) form.BeginInvoke(() => form.FromOtherInstance(msg));
        });
        Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Waits up to 1.5 seconds to connect, then writes one line. Any failure, including a timeout,
    /// is ignored, and the caller still exits.
    /// </summary>
    private static void Hand(string msg) {
        try {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.None);
            pipe.Connect(1500);
            using var w = new StreamWriter(pipe) { AutoFlush = true };
            w.WriteLine(msg);
        } catch { /* first instance already gone */ }
    }

    /// <summary>
    /// Each loop serves one connection on a one-instance pipe and reads one line, passing it on
    /// trimmed when it is non-blank and under 200 characters. On any error it waits half a second
    /// and opens a new pipe. Being a background thread, it does not keep the process alive.
    /// </summary>
    private static void Listen(Action<string> got) {
        new Thread(() => {
            for (; ; ) {
                try {
                    using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None);
                    pipe.WaitForConnection();
                    using var r = new StreamReader(pipe);
                    var line = r.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line) && line.Length < 200) got(line.Trim());
                } catch { Thread.Sleep(500); }
            }
        }) { IsBackground = true, Name = "single-instance" }.Start();
    }
}

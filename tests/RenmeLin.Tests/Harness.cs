using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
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
        // The shell stand-in, as the README's start command puts it first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    internal static int FreePort() {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    static string FindRoot() {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "RenmeLin.slnx"))) d = Path.GetDirectoryName(d.TrimEnd('/'))!;
        return d;
    }
}

/// <summary>
/// Lines as they come; a test takes the first that it wants and leaves the rest for later, so a
/// notice posted before a reply is still there after the reply is taken.
/// </summary>
internal sealed class Lines {
    readonly List<string> _l = new();

    internal void Add(string line) { lock (_l) { _l.Add(line); Monitor.PulseAll(_l); } }

    internal Task<string> Next(Func<string, bool> want, int seconds = 30) => Task.Run(() => {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (_l)
            for (; ; ) {
                var i = _l.FindIndex(l => want(l));
                if (i >= 0) { var line = _l[i]; _l.RemoveAt(i); return line; }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("No matching line came.");
                Monitor.Wait(_l, left);
            }
    });
}

/// <summary>The built program, started as the README starts it, under the WebView2 stand-in.</summary>
internal sealed class App : IDisposable {
    readonly Process _p;
    internal readonly Lines Out = new();

    internal App(string home, string? display = null) {
        var si = new ProcessStartInfo("mono", "src/bin/Debug/net48/RenmeLin.exe") {
            WorkingDirectory = Env.Root, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        si.EnvironmentVariables["HOME"] = home;
        si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        if (display != null) si.EnvironmentVariables["DISPLAY"] = display;
        _p = Process.Start(si)!;
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    internal void Send(string json) { _p.StandardInput.WriteLine(json); _p.StandardInput.Flush(); }
    internal Task<string> Next(Func<string, bool> want, int seconds = 30) => Out.Next(want, seconds);

    public void Dispose() {
        try { if (!_p.HasExited) _p.Kill(); } catch { }
        _p.Dispose();
    }
}

/// <summary>The store stand-in from its build output, on a free loopback port, with its own catalogue.</summary>
internal sealed class StoreServer : IDisposable {
    readonly Process _p;
    internal readonly string Base;
    internal readonly string Catalog;
    internal static readonly HttpClient Http = new();

    internal StoreServer() {
        var port = Env.FreePort();
        Base = "http://127.0.0.1:" + port;
        var dir = Path.Combine(Env.Home, "store-" + port);
        Directory.CreateDirectory(dir);
        Catalog = Path.Combine(dir, "catalog.json");
        File.Copy(Path.Combine(Env.Root, "stubs", "Store", "catalog.json"), Catalog, true);
        var dll = Path.Combine(Env.Root, "stubs", "Store", "bin", "Debug", "net10.0", "Store.dll");
        _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Base} --catalog \"{Catalog}\"") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _p.OutputDataReceived += (_, _) => { };
        _p.ErrorDataReceived += (_, _) => { };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100)) {
            try { if (Http.GetAsync(Base + "/api/v2/store").Result.IsSuccessStatusCode) break; }
            catch when (DateTime.UtcNow < until) { }
        }
    }

    /// <summary>Edits the catalogue the store reads on every request.</summary>
    internal void Edit(Func<string, string> change) => File.WriteAllText(Catalog, change(File.ReadAllText(Catalog)));

    public void Dispose() {
        try { _p.Kill(); } catch { }
        _p.Dispose();
    }
}

/// <summary>A Controller as MainForm makes it, with what it posts to the page kept as JSON lines.</summary>
internal sealed class Session : IDisposable {
    internal readonly Controller C;
    internal readonly Lines Posts = new();
    int _id;

    /// <summary>Starts from nothing saved, unless told to keep what an earlier session left.</summary>
    internal Session(bool keep = false) {
        if (!keep && Directory.Exists(Store.Dir)) Directory.Delete(Store.Dir, true);
        C = new Controller();
        C.Post += o => Posts.Add(JsonSerializer.Serialize(o));
    }

    /// <summary>Sends an op as the page does and returns its reply.</summary>
    internal async Task<JsonElement> Call(string op, object? args = null) {
        var id = (++_id).ToString();
        await C.Handle(id, op, args == null ? default : JsonSerializer.SerializeToElement(args));
        return Json(await Next(l => l.StartsWith("{\"type\":\"reply\",\"id\":\"" + id + "\"")));
    }

    /// <summary>The reply's data, after checking that it succeeded.</summary>
    internal async Task<JsonElement> Ok(string op, object? args = null) {
        var r = await Call(op, args);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("data");
    }

    internal Task<string> Next(Func<string, bool> want, int seconds = 30) => Posts.Next(want, seconds);
    internal static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>Points the app at the store, as the Settings page does.</summary>
    internal Task<JsonElement> Connect(StoreServer store) => Ok("server", new { address = store.Base });

    /// <summary>The device flow: start, open the link the app shows, and wait for the app's poll.</summary>
    internal async Task SignIn() {
        await Ok("signin");
        var state = Json(await Next(l => l.Contains("\"signin\":{\"code\"")));
        var url = state.GetProperty("signin").GetProperty("url").GetString()!;
        (await StoreServer.Http.GetAsync(url)).EnsureSuccessStatusCode();
        await Next(l => l == "{\"type\":\"signedIn\"}");
    }

    /// <summary>Signed in at the store, with its free game bought and delivered to the library.</summary>
    internal async Task OwnFreeGame(StoreServer store) {
        await Connect(store);
        await SignIn();
        await Ok("cart.add", new { product = "p2", tier = "", name = "Pebble Logic" });
        await Ok("checkout");
        await Next(l => l == "{\"type\":\"delivered\"}");
    }

    public void Dispose() => C.Shutdown();
}

/// <summary>
/// The window in this process on its own UI thread, with the WebView2 stand-in's standard input and
/// output turned into queues, so a test can be the page.
/// </summary>
internal sealed class Window : TextReader {
    // Each window reads its own queue, so a reader left from an earlier window takes nothing.
    readonly BlockingCollection<string> _in = new();
    internal static readonly Lines Out = new();
    internal MainForm Form = null!;

    static Window() => Console.SetOut(new Writer());

    /// <summary>Runs body on the UI thread, as the window's own handlers run.</summary>
    internal void Ui(Action body) {
        var r = Form.BeginInvoke(body);
        if (!r.AsyncWaitHandle.WaitOne(30000)) throw new TimeoutException("The window didn't answer.");
        Form.EndInvoke(r);
    }
    internal void Send(string json) => _in.Add(json);
    internal static Task<string> Next(Func<string, bool> want) => Out.Next(want);
    public override string? ReadLine() => _in.Take();

    /// <summary>Starts Program.Main itself when given args, else a MainForm as Main makes it.</summary>
    internal static Window Run(string[]? args = null) {
        var w = new Window();
        Console.SetIn(w);
        // Only a window of this run counts: an earlier test's forms (or its balloon) may linger.
        var before = Application.OpenForms.Cast<Form>().ToList();
        var t = new Thread(() => {
            if (args != null) typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });
            else { ApplicationConfiguration.Initialize(); Application.Run(new MainForm(false)); }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        for (var until = DateTime.UtcNow.AddSeconds(30); w.Form == null || !w.Form.IsHandleCreated; Thread.Sleep(50)) {
            try { w.Form ??= Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !before.Contains(f))!; }
            catch (InvalidOperationException) { } // the list changed while read
            if (DateTime.UtcNow > until) throw new TimeoutException("No window.");
        }
        return w;
    }

    sealed class Writer : TextWriter {
        readonly System.Text.StringBuilder _line = new();
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        public override void Write(char c) {
            if (c == '\n') { Out.Add(_line.ToString().TrimEnd('\r')); _line.Clear(); }
            else _line.Append(c);
        }
    }
}

/// <summary>A server whose every answer the test writes, for what the store stand-in never sends.</summary>
internal sealed class Fake : IDisposable {
    readonly System.Net.HttpListener _l = new();
    internal readonly string Base = "http://127.0.0.1:" + Env.FreePort();

    internal Fake(Action<System.Net.HttpListenerContext> answer) {
        _l.Prefixes.Add(Base + "/");
        _l.Start();
        new Thread(() => {
            for (; ; ) {
                System.Net.HttpListenerContext c;
                try { c = _l.GetContext(); } catch { return; } // closed
                ThreadPool.QueueUserWorkItem(_ => { try { answer(c); c.Response.Close(); } catch { } });
            }
        }) { IsBackground = true }.Start();
    }

    internal static void Send(System.Net.HttpListenerContext c, int status, byte[] body, string type = "application/json") {
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
    }

    internal static void Send(System.Net.HttpListenerContext c, int status, string json) =>
        Send(c, status, System.Text.Encoding.UTF8.GetBytes(json));

    public void Dispose() => _l.Close();
}

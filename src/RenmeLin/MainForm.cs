/*
 * Hosts the app's web interface in a WebView2 control inside a window that restores its saved
 * bounds, with a tray icon and menu beside it. Every request under the app's own origin is
 * answered from embedded resources. Navigation anywhere else is cancelled, and https targets go to
 * the default browser. Messages from the page arrive in OnMessage and are dispatched to the
 * Controller. The Controller's Post and Toast events are marshalled to the UI thread and either
 * forwarded to the page or shown as tray balloons. Closing either hides the window to the tray or
 * shuts the Controller down, and the window bounds are saved each time.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace RenmeLin;

/// <summary>
/// The whole desktop app: a window hosting RenmeLin's own site inside WebView2, a tray
/// icon, and the bridge between them. The site's HTML, CSS and JS are embedded in this
/// executable and served from a virtual https:// address.
/// </summary>
internal sealed class MainForm : Form {
    /// <summary>
    /// Virtual host the page loads from. The resource filter, the navigation check and the message
    /// check all compare against it, so a page at any other origin gets no resources and its
    /// messages are ignored.
    /// </summary>
    internal const string Origin = "https://renmelin.example";

    /// <summary>
    /// Loaded once from the embedded icon resource and shared by the window and the tray. The !
    /// assumes the resource is present.
    /// </summary>
    internal static readonly Icon AppIcon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("RenmeLin.ico")!);

    /// <summary>
    /// Maps each manifest resource name, with backslashes turned into forward slashes, to the name
    /// as stored, so Serve can look up keys such as web/index.html. ToDictionary throws if two
    /// names become equal after the replacement.
    /// </summary>
    private static readonly Dictionary<string, string> Res = Assembly.GetExecutingAssembly().GetManifestResourceNames()
        .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);

    /// <summary>
    /// The same color is used for the form background, the WebView's default background and the
    /// dark title-bar border color in TintTitleBar.
    /// </summary>
    private static readonly Color Dark = Color.FromArgb(10, 11, 16);

    private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
    private readonly NotifyIcon _tray = new NotifyIcon();
    internal readonly Controller C = new Controller();
    /// <summary>
    /// Set from the tray command-line switch; SetVisibleCore reads it so the first show does not
    /// display the window.
    /// </summary>
    private readonly bool _startHidden;
    private CoreWebView2Environment? _env;
    /// <summary>
    /// Guards StartWeb so a second Load does not create the WebView environment again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True once a real exit is under way; OnClosing then skips the hide-to-tray path.
    /// </summary>
    private bool _quitting;

    internal MainForm(bool startHidden) {
        _startHidden = startHidden;
        Text = "RenmeLin";
        Icon = AppIcon;
        BackColor = Dark;
        MinimumSize = new Size(980, 640);
        StartPosition = FormStartPosition.Manual;
        var p = C.Prefs;
        // Negative saved coordinates, including the -1 default for a position never saved, are
        // raised to zero before the lookup, so the screen chosen is the one containing or nearest
        // that point.
        var area = Screen.FromPoint(new Point(Math.Max(p.X, 0), Math.Max(p.Y, 0))).WorkingArea;
        // The saved size is clamped between the minimum size and the working area. For example, a
        // saved width of 2560 on a 1920-wide screen becomes 1920; a screen smaller than the minimum
        // gets the minimum.
        Size = new Size(Math.Clamp(p.W, 980, Math.Max(area.Width, 980)), Math.Clamp(p.H, 640, Math.Max(area.Height, 640)));
        // The saved position is reused only when a point 40 pixels inside its top-left corner lies
        // in the working area; otherwise the window is centred. For example, with X = -1 from a
        // fresh Prefs, a 1280-wide window in a 1920-wide area starting at 0 gets X = 320.
        Location = p.X >= 0 && area.Contains(p.X + 40, p.Y + 40)
            ? new Point(p.X, p.Y)
            : new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
        // Size and Location are already set, so they become the bounds the window returns to when
        // restored from maximized.
        if (p.Maximized) WindowState = FormWindowState.Maximized;
        _web.DefaultBackgroundColor = Dark;
        Controls.Add(_web);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open RenmeLin", null, (_, _) => ShowMain());
        // Library and Downloads first show the window, then ask the page to switch to that page
        // with a go message.
        menu.Items.Add("Library", null, (_, _) => { ShowMain(); Post(new { t = "go", page = "library" }); });
        menu.Items.Add("Downloads", null, (_, _) => { ShowMain(); Post(new { t = "go", page = "downloads" }); });
        menu.Items.Add("Check for updates and deals", null, async (_, _) => await C.Watch(manual: true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit RenmeLin", null, (_, _) => Quit());
        _tray.Icon = AppIcon;
        _tray.Text = "RenmeLin";
        _tray.ContextMenuStrip = menu;
        _tray.Visible = true;
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };
        // BeginInvoke runs the post on the UI thread whichever thread raised the event; messages
        // raised before the handle exists are dropped.
        C.Post += o => { if (IsHandleCreated) BeginInvoke(() => Post(o)); };
        // Shared by the toast and balloon-click handlers: each balloon stores its target page
        // here, so clicking it opens that page. An empty value just shows the window.
        var lastGo = "";
        _tray.BalloonTipClicked += (_, _) => { ShowMain(); if (lastGo != "") Post(new { t = "go", page = lastGo }); };
        C.Toast += n => {
            if (!IsHandleCreated) return;
            BeginInvoke(() => {
                // never pop a balloon while the window is up - the in-app one shows instead
                if (Visible && WindowState != FormWindowState.Minimized && ActiveForm == this) return;
                lastGo = n.go;
                _tray.ShowBalloonTip(6000, n.title, n.text, ToolTipIcon.Info);
            });
        };
        // Returns the chosen folder, or null when the dialog is cancelled; the dialog is owned by
        // this form.
        C.PickFolder = () => {
            using var d = new FolderBrowserDialog {
                Description = "Where should downloads go?",
                ShowNewFolderButton = true,
            };
            return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
        };
        // The title bar is tinted as soon as a window handle exists, and again whenever Windows
        // user preferences change, because the auto theme follows the system setting.
        HandleCreated += (_, _) => TintTitleBar(Handle, IsDark());
        Load += async (_, _) => await StartWeb();
        FormClosing += OnClosing;
        SystemEvents.UserPreferenceChanged += (_, _) => { if (IsHandleCreated) BeginInvoke(() => TintTitleBar(Handle, IsDark())); };
    }

    /// <summary>
    /// When starting hidden, the first visibility request creates the handle, runs Load directly so
    /// the WebView still starts, and forces the request to false. Later calls, made with the handle
    /// already created, pass through unchanged.
    /// </summary>
    protected override void SetVisibleCore(bool value) {
        if (_startHidden && !IsHandleCreated) {
            CreateHandle();
            value = false;
            OnLoad(EventArgs.Empty);
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// The WebView user-data folder lives under Store.Dir. If the runtime is missing, the user is
    /// offered the download page and the app exits, with _quitting set so OnClosing does not hide
    /// to the tray instead.
    /// </summary>
    private async Task StartWeb() {
        if (_started) return;
        _started = true;
        try {
            var opts = new CoreWebView2EnvironmentOptions {
                AreBrowserExtensionsEnabled = false,
                AllowSingleSignOnUsingOSPrimaryAccount = false,
            };
            _env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.Dir, "WebView"), opts);
            await _web.EnsureCoreWebView2Async(_env);
        } catch (WebView2RuntimeNotFoundException) {
            if (MessageBox.Show(this, "RenmeLin needs the Microsoft Edge WebView2 Runtime, which is part of Windows 11 and most Windows 10 PCs.\n\nOpen the download page now?", "RenmeLin", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Open("https://developer.microsoft.com/microsoft-edge/webview2/");
            _quitting = true;
            Application.Exit();
            return;
        }
        var core = _web.CoreWebView2;
        var s = core.Settings;
        // Developer tools, browser shortcuts, context menus, host objects, autofill, zoom and
        // swipe are turned off; web messages stay on as the channel to this form.
        s.AreDevToolsEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsWebMessageEnabled = true;
        s.IsStatusBarEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsZoomControlEnabled = false;
        // Appends the app version to the default user agent string.
        s.UserAgent = s.UserAgent + " RenmeLinDesktop/" + Program.Version;
        // Every request under Origin, of any resource context, is answered by Serve rather than
        // the network.
        core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => e.Response = Serve(new Uri(e.Request.Uri).AbsolutePath);
        core.NavigationStarting += (_, e) => {
            // Navigation stays inside Origin; anything else is cancelled, and only https addresses
            // are passed on to the default browser, so other schemes go nowhere.
            if (e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal) || e.Uri == Origin) return;
            e.Cancel = true;
            if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) Open(e.Uri);
        };
        // target=_blank links and window.open land in the default browser, never in a new WebView
        core.NewWindowRequested += (_, e) => { e.Handled = true; if ((e.Uri ?? "").StartsWith("https://", StringComparison.OrdinalIgnoreCase)) Open(e.Uri); };
        // All permission requests are denied without a prompt, and any download the page starts is
        // cancelled.
        core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.WebMessageReceived += OnMessage;
        // A crashed renderer leaves a blank window - so bring it back rather than strand
        // the user with no way forward but quitting from the tray.
        core.ProcessFailed += (_, e) => { if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited) core.Reload(); };
        core.Navigate(Origin + "/");
    }

    /// <summary>
    /// The root maps to index.html and the favicon to logo.png. The path is unescaped and prefixed
    /// with web to form the key, so /css/app.css looks up web/css/app.css; a miss gets a plain-text
    /// 404. A hit streams the resource with its MIME type, no-store caching, the CSP below and
    /// nosniff.
    /// </summary>
    private CoreWebView2WebResourceResponse Serve(string path) {
        if (path is "/" or "") path = "/index.html";
        if (path == "/favicon.ico") path = "/logo.png";
        var rel = Uri.UnescapeDataString(path);
        if (!Res.TryGetValue("web" + rel, out var key))
            return _env!.CreateWebResourceResponse(new MemoryStream("Not found"u8.ToArray()), 404, "Not Found", "Content-Type: text/plain");
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(key)!;
        return _env!.CreateWebResourceResponse(stream, 200, "OK",
            $"Content-Type: {Mime(rel)}\r\nCache-Control: no-store\r\nContent-Security-Policy: {Csp}\r\nX-Content-Type-Options: nosniff");
    }

    /// <summary>
    /// Matches on the lower-cased extension, so .PNG and .png are treated alike; unknown or missing
    /// extensions fall back to application/octet-stream.
    /// </summary>
    private static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".woff2" => "font/woff2",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    // No third-party script, ever.
    private const string Csp = "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: https:; media-src https:; font-src 'self'; connect-src 'self'; frame-src 'none'; object-src 'none'; base-uri 'self'; form-action 'none'; frame-ancestors 'none'";

    // Only our own page talks to us.
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (!e.Source.StartsWith(Origin + "/", StringComparison.Ordinal)) return;
        JsonElement m;
        // Clone gives a root element that does not depend on the parsed document. Invalid JSON
        // ends the handler silently, as does a non-object root on the next line.
        try { m = JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone(); } catch { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        // Reads a string property and returns an empty string when it is absent or not a string,
        // so an unknown or malformed t matches no case below.
        string S(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        switch (S("t")) {
            case "ready":
                await C.Start();
                break;
            case "api":
                // args is passed as-is when present; otherwise default(JsonElement), whose
                // ValueKind is Undefined.
                await C.Handle(S("id"), S("op"), m.TryGetProperty("args", out var a) ? a : default);
                break;
            case "open":
                var u = S("url");
                if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) Open(u);
                break;
            case "copy":
                // The Copied toast is posted only after SetText returns; clipboard failures are
                // swallowed.
                try { Clipboard.SetText(S("text")); Post(new { t = "toast", text = "Copied.", kind = "ok" }); } catch { }
                break;
            case "theme":
                // Re-reads the theme preference and tints the title bar to match.
                TintTitleBar(Handle, IsDark());
                break;
        }
    }

    /// <summary>
    /// Serializes the object with System.Text.Json and sends it as a web message; before the
    /// WebView core exists the message is dropped.
    /// </summary>
    internal void Post(object o) {
        if (_web.CoreWebView2 == null) return;
        _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o));
    }

    internal void FromOtherInstance(string msg) {
        ShowMain();
    }

    /// <summary>
    /// Shows the window if hidden, restores it if minimized, then activates and raises it. Used by
    /// the tray menu, tray clicks, balloon clicks and second instances.
    /// </summary>
    private void ShowMain() {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>X hides to the tray when keeping the app there; the tray's own Quit shuts everything down.</summary>
    private void OnClosing(object? sender, FormClosingEventArgs e) {
        // Bounds are saved on every close attempt, including those that only hide the window.
        Remember();
        // Hiding happens only for a user close with KeepInTray on and no Quit in progress; other
        // reasons, such as Windows shutting down, fall through to the full shutdown.
        if (!_quitting && e.CloseReason == CloseReason.UserClosing && C.Prefs.KeepInTray) {
            e.Cancel = true;
            Hide();
            // The explanatory balloon appears once; TrayHintShown is saved immediately so it stays
            // off after a restart.
            if (!C.Prefs.TrayHintShown) {
                C.Prefs.TrayHintShown = true;
                Store.SavePrefs(C.Prefs);
                _tray.ShowBalloonTip(5000, "RenmeLin is still running", "Downloads continue and you'll hear about deals and updates. Right-click the tray icon to quit.", ToolTipIcon.Info);
            }
            return;
        }
        // The tray icon is hidden before the process ends.
        C.Shutdown();
        _tray.Visible = false;
    }

    /// <summary>
    /// _quitting is set before Close so OnClosing takes the full shutdown path instead of hiding;
    /// Application.Exit then ends the message loop.
    /// </summary>
    private void Quit() {
        _quitting = true;
        Close();
        Application.Exit();
    }

    /// <summary>
    /// Position and size are taken only from a visible, normal window, so a maximized, minimized or
    /// hidden window leaves the last normal bounds in Prefs. The maximized flag is always updated.
    /// </summary>
    private void Remember() {
        var p = C.Prefs;
        p.Maximized = WindowState == FormWindowState.Maximized;
        if (WindowState == FormWindowState.Normal && Visible) { p.X = Left; p.Y = Top; p.W = Width; p.H = Height; }
        Store.SavePrefs(p);
    }

    /// <summary>
    /// Theme dark forces dark and light forces light; any other value, such as the default auto,
    /// follows the system setting.
    /// </summary>
    private bool IsDark() => C.Prefs.Theme == "dark" || (C.Prefs.Theme != "light" && SystemPrefersDark());

    /// <summary>
    /// Sets three DWM window attributes, each passed as a 4-byte int by reference: an on/off flag
    /// first, then two colors packed by Rgb.
    /// </summary>
    private static void TintTitleBar(nint hwnd, bool dark) {
        int on = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref on, 4);
        int border = dark ? Rgb(10, 11, 16) : Rgb(246, 247, 251);
        int text = dark ? Rgb(233, 235, 243) : Rgb(18, 20, 31);
        DwmSetWindowAttribute(hwnd, 35, ref border, 4);
        DwmSetWindowAttribute(hwnd, 36, ref text, 4);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Puts red in the low byte, then green, then blue, the Win32 COLORREF layout: Rgb(10, 11, 16)
    /// = 10 + 11×256 + 16×65536 = 1051402.
    /// </summary>
    private static int Rgb(int r, int g, int b) => r | (g << 8) | (b << 16);

    /// <summary>
    /// Dark only when AppsUseLightTheme is exactly the int 0. A missing key gives null and a
    /// missing value gives the default 1, both read as light, and a registry error also yields
    /// light.
    /// </summary>
    internal static bool SystemPrefersDark() {
        try {
            // App mode is what Windows applies to every app unless the user set them to differ.
            return (Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 1) ?? 1).Equals(0);
        } catch { return false; }
    }

    /// <summary>
    /// Hands the target to the shell, so its default handler opens it; failures are swallowed.
    /// </summary>
    internal static void Open(string target) {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Releases the tray icon and the WebView together with the form.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            _tray.Dispose();
            _web.Dispose();
        }
        base.Dispose(disposing);
    }
}

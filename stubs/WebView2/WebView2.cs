// Stand-in for the WebView2 renderer, which can't run here. It renders nothing: the page's
// requests are answered by the app's own WebResourceRequested handler, what the app posts is
// written as one JSON line on standard output, and each line read on standard input is a message
// from the page. Events only a real browser raises are declared and never raised.
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }

        /// <summary>
        /// The environment argument is ignored and the task is already complete, whereas WebView2
        /// starts its browser process here and fails when no runtime is installed.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Web.WebView2.WinForms;

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public bool AreBrowserExtensionsEnabled { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All arguments are ignored and no runtime check is made, unlike WebView2, which throws
        /// WebView2RuntimeNotFoundException from this call when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode,
            string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
    }

    public class CoreWebView2WebResourceResponse
    {
        public CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
        }
        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        /// <summary>
        /// A fixed string here, where WebView2 reports its browser's own user agent.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
    }

    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new(uri);
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source; WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Control _host;
        private readonly List<string> _filters = new();
        private string _source = "about:blank";
        private Thread? _input;

        internal CoreWebView2(Control host) => _host = host;

        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        /// <summary>
        /// The context is ignored, so a filter matches any kind of request, where WebView2 also
        /// matches on the resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            _filters.Add(uri);

        /// <summary>
        /// NavigationStarting and WebResourceRequested fire synchronously inside this call, whereas
        /// WebView2 returns first and raises them later.
        /// </summary>
        public void Navigate(string uri)
        {
            var nav = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, nav);
            if (nav.Cancel) return;
            // Filters are the browser's "prefix*" wildcards.
            if (_filters.Exists(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*'), StringComparison.Ordinal) : uri == f))
                WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(uri));
            _source = uri;
            // The page's messages arrive once a page is there to send them.
            if (_input != null) return;
            _input = new Thread(ReadPage) { IsBackground = true, Name = "webview2-stdin" };
            _input.Start();
        }

        public void Reload() => Navigate(_source);

        public void PostWebMessageAsJson(string json)
        {
            lock (Console.Out) { Console.Out.WriteLine(json); Console.Out.Flush(); }
        }

        private void ReadPage()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var msg = new CoreWebView2WebMessageReceivedEventArgs(_source, line);
                try { _host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, msg))); }
                catch (InvalidOperationException) { return; } // the window is gone
            }
        }
    }
}

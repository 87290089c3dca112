// STAND-IN for the Microsoft Edge WebView2 runtime and its WinForms control, which do not exist off
// Windows. Only the members MainForm uses. It is not a browser: it serves the folder given to
// SetVirtualHostNameToFolderMapping over HTTP on 127.0.0.1 (port from IDM_WEBVIEW_PORT, any free
// port when unset), maps Navigate's https://<host>/... onto that server and prints the address, so
// the page can be opened in any browser. Every HTML page it serves gets /__webview/webview.js, which
// defines window.chrome.webview: postMessage(obj) is POSTed to /__webview/post and raised as
// WebMessageReceived on the UI thread; PostWebMessageAsJson goes out on the event stream
// /__webview/events to the page's "message" listeners as event.data. PostFromPage and MessageToPage
// offer the same two directions to code in this process.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 environment, core object and WinForms control with a local HTTP server
    /// instead of a browser. The control creates its CoreWebView2 on the first
    /// EnsureCoreWebView2Async, which starts the listener on a background thread, and Dispose stops
    /// it. Settings, environment options and access kinds are stored or accepted, but nothing reads
    /// them, so unlike in the real runtime they change nothing.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Only the user data folder is used here. The real method also honors
        /// browserExecutableFolder and options, which this stub ignores.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        const string Shim =
            "(function () {\n" +
            "  var listeners = [];\n" +
            "  var events = new EventSource('/__webview/events');\n" +
            "  events.onmessage = function (ev) {\n" +
            "    var data = JSON.parse(ev.data);\n" +
            "    listeners.slice().forEach(function (fn) { try { fn({ data: data }); } catch (e) { console.error(e); } });\n" +
            "  };\n" +
            "  window.chrome = window.chrome || {};\n" +
            "  window.chrome.webview = {\n" +
            "    postMessage: function (obj) { fetch('/__webview/post', { method: 'POST', body: JSON.stringify(obj) }); },\n" +
            "    addEventListener: function (type, fn) { if (type === 'message') listeners.push(fn); },\n" +
            "    removeEventListener: function (type, fn) { listeners = listeners.filter(function (f) { return f !== fn; }); }\n" +
            "  };\n" +
            "})();\n";

        readonly SynchronizationContext _ui;
        readonly HttpListener _http = new HttpListener();
        readonly List<HttpListenerResponse> _streams = new List<HttpListenerResponse>();
        readonly Dictionary<string, string> _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string ServerAddress { get; private set; }   // http://127.0.0.1:<port>/
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event Action<string> MessageToPage;

        internal CoreWebView2(SynchronizationContext ui)
        {
            _ui = ui ?? new SynchronizationContext();
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("IDM_WEBVIEW_PORT"), out port) || port <= 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            ServerAddress = "http://127.0.0.1:" + port + "/";
            _http.Prefixes.Add(ServerAddress);
            _http.Start();
            new Thread(Serve) { IsBackground = true, Name = "webview2-stand-in" }.Start();
        }

        /// <summary>
        /// accessKind is ignored, and Handle serves every request from a single mapped folder (the
        /// last one the dictionary yields) whatever the host. The real mapping resolves each host
        /// name to its own folder and honors the access kind.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _hosts[hostName] = folderPath;
        }

        /// <summary>
        /// Nothing is loaded: the URI is only rewritten and printed, while the real Navigate loads
        /// the page into the control.
        /// </summary>
        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Uri u;
            string local = Uri.TryCreate(uri, UriKind.Absolute, out u) && _hosts.ContainsKey(u.Host) ? ServerAddress + u.PathAndQuery.TrimStart('/') : uri;
            Console.WriteLine("IDM dashboard: " + local);
            Console.Out.Flush();
        }

        // App -> page: reaches every connected page's "message" listeners, as event.data.
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            MessageToPage?.Invoke(webMessageAsJson);
            byte[] frame = Encoding.UTF8.GetBytes("data: " + webMessageAsJson.Replace("\n", "\ndata: ") + "\n\n");
            lock (_streams)
            {
                foreach (var r in _streams.ToArray())
                {
                    try { r.OutputStream.Write(frame, 0, frame.Length); r.OutputStream.Flush(); }
                    catch { _streams.Remove(r); }
                }
            }
        }

        // Page -> app: raised as WebMessageReceived on the UI thread.
        public void PostFromPage(string json)
        {
            _ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null);
        }

        internal void Stop()
        {
            try { _http.Stop(); } catch { }
            lock (_streams) { foreach (var r in _streams) try { r.Abort(); } catch { } _streams.Clear(); }
        }

        void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                if (path == "/__webview/events")
                {
                    res.ContentType = "text/event-stream";
                    res.SendChunked = true;
                    res.Headers["Cache-Control"] = "no-cache";
                    byte[] hello = Encoding.UTF8.GetBytes(": connected\n\n");
                    lock (_streams)
                    {
                        res.OutputStream.Write(hello, 0, hello.Length);
                        res.OutputStream.Flush();
                        _streams.Add(res);
                    }
                    return;
                }
                if (path == "/__webview/post" && req.HttpMethod == "POST")
                {
                    using (var rd = new StreamReader(req.InputStream, Encoding.UTF8)) PostFromPage(rd.ReadToEnd());
                    res.StatusCode = 204;
                    res.Close();
                    return;
                }
                if (path == "/__webview/webview.js") { Send(res, "application/javascript", Encoding.UTF8.GetBytes(Shim)); return; }

                string root = null;
                foreach (var folder in _hosts.Values) root = folder;
                string file = root == null ? null : Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                if (file == null || !file.StartsWith(Path.GetFullPath(root)) || !File.Exists(file))
                {
                    res.StatusCode = 404;
                    res.Close();
                    return;
                }
                byte[] body = File.ReadAllBytes(file);
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext == ".html" || ext == ".htm")
                {
                    string html = Encoding.UTF8.GetString(body);
                    const string tag = "<script src=\"/__webview/webview.js\"></script>";
                    int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                    html = head >= 0 ? html.Insert(head + 6, tag) : tag + html;
                    body = Encoding.UTF8.GetBytes(html);
                }
                Send(res, ContentType(ext), body);
            }
            catch { try { res.Abort(); } catch { } }
        }

        static void Send(HttpListenerResponse res, string type, byte[] body)
        {
            res.ContentType = type;
            res.Headers["Cache-Control"] = "no-store";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            res.Close();
        }

        static string ContentType(string ext)
        {
            switch (ext)
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json";
                case ".png": return "image/png";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // The control: a plain panel that says where the dashboard is served.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            BackColor = Color.FromArgb(11, 14, 20);
            ForeColor = Color.FromArgb(200, 210, 225);
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete. The real
        /// method starts the browser process with that environment and completes later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
                Invalidate();
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = CoreWebView2 == null ? "WebView2 stand-in: starting..." : "WebView2 stand-in: the dashboard is served at " + CoreWebView2.ServerAddress + "renderer/index.html";
            using (var b = new SolidBrush(ForeColor)) e.Graphics.DrawString(text, Font, b, 16, 16);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Stop();
            base.Dispose(disposing);
        }
    }
}

/*
 * Stand-in for the Microsoft.Web.WebView2 package under Mono, with only the members MainForm calls.
 * There is no Edge runtime here, so the page is handed to Debian's Chromium: the core serves it from
 * a loopback HttpListener, raising WebResourceRequested for each request, injects a script that
 * defines window.chrome.webview over that channel, and starts `chromium --app=<page address>`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        /// <summary>
        /// Only stored in this stub and never read, whereas WebView2 paints this colour behind the
        /// page.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This returns an already completed task and starts the loopback server at once. The page
        /// never shows inside this control; it opens in a separate chromium window when Navigate
        /// runs, unlike WebView2, which hosts the browser in the control.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }

    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment {
        internal string Browser, UserDataFolder, Arguments;

        /// <summary>Finds `chromium` in the given folder (or WEBVIEW2_BROWSER_EXECUTABLE_FOLDER), else on PATH.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
                CoreWebView2EnvironmentOptions options) {
            string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            IEnumerable<string> folders = folder != null ? new[] { folder }
                : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            string browser = folders.Select(f => Path.Combine(f, "chromium")).FirstOrDefault(File.Exists);
            if (browser == null) {
                throw new WebView2RuntimeNotFoundException("chromium not found");
            }
            return Task.FromResult(new CoreWebView2Environment {
                Browser = browser,
                UserDataFolder = userDataFolder,
                Arguments = (options != null ? options.AdditionalBrowserArguments : null) + " "
                    + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase,
                string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string body;
        internal CoreWebView2WebMessageReceivedEventArgs(string body) { this.body = body; }

        /// <summary>Throws ArgumentException unless the page posted a string.</summary>
        public string TryGetWebMessageAsString() {
            string text = new JavaScriptSerializer().DeserializeObject(body) as string;
            if (text == null) throw new ArgumentException("The message posted is not a string.");
            return text;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Nothing in this stub reads these flags, so setting them changes nothing, unlike WebView2,
    /// where they switch the matching browser features on or off.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2 {
        // Defines window.chrome.webview on top of the loopback channel below.
        const string Bridge = "<script>(function(){var es=new EventSource('/__webview/events'),post=function(p,b){"
            + "fetch(p,{method:'POST',body:b});};window.chrome=window.chrome||{};window.chrome.webview={"
            + "postMessage:function(m){post('/__webview/message',JSON.stringify(m));},"
            + "addEventListener:function(t,f){if(t==='message')es.addEventListener('message',function(e){f({data:JSON.parse(e.data)});});}};"
            + "window.open=function(u){post('/__webview/open',String(u));return null;};})();</script>";

        readonly Control control;
        readonly HttpListener listener = new HttpListener();
        readonly List<string> filters = new List<string>();
        readonly List<Stream> eventStreams = new List<Stream>();
        readonly List<string> pending = new List<string>();
        readonly string address;
        string origin;
        Process browser;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        internal CoreWebView2(Control control, CoreWebView2Environment environment) {
            this.control = control;
            Environment = environment;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// The context is ignored here. A filter containing '*' matches only as a prefix up to the
        /// first star, and any other filter must equal the address exactly.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) {
            filters.Add(uri);
        }

        /// <summary>
        /// Each call raises NavigationStarting synchronously and then launches a new chromium
        /// process, rather than loading the page into the existing view.
        /// </summary>
        public void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Uri target = new Uri(uri);
            origin = target.GetLeftPart(UriPartial.Authority);
            browser = Process.Start(new ProcessStartInfo(Environment.Browser,
                "--app=" + address + target.PathAndQuery + " \"--user-data-dir=" + Environment.UserDataFolder + "\" "
                + Environment.Arguments) { UseShellExecute = false });
        }

        /// <summary>Sends one server-sent event; held until the page has connected.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson) {
            lock (eventStreams) {
                if (eventStreams.Count == 0) pending.Add(webMessageAsJson);
                else Send(webMessageAsJson);
            }
        }

        void Send(string message) {
            byte[] data = Encoding.UTF8.GetBytes("data: " + message + "\n\n");
            foreach (Stream stream in eventStreams.ToArray()) {
                try {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                } catch (Exception) {
                    eventStreams.Remove(stream);
                }
            }
        }

        internal void Close() {
            try { listener.Close(); } catch (Exception) { }
            try { if (browser != null && !browser.HasExited) browser.Kill(); } catch (Exception) { }
        }

        async Task Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                } catch (Exception) {
                    return;
                }
                try {
                    Handle(context);
                } catch (Exception) {
                    context.Response.Abort();
                }
            }
        }

        void Handle(HttpListenerContext context) {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string path = request.Url.PathAndQuery;
            if (path == "/__webview/events") {
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                lock (eventStreams) {
                    eventStreams.Add(response.OutputStream);
                    response.OutputStream.Write(new byte[] { (byte)'\n' }, 0, 1);
                    response.OutputStream.Flush();
                    pending.ForEach(Send);
                    pending.Clear();
                }
                return;
            }
            if (request.HttpMethod == "POST" && path.StartsWith("/__webview/", StringComparison.Ordinal)) {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                response.StatusCode = 204;
                response.Close();
                if (path == "/__webview/message") {
                    control.BeginInvoke(new Action(() =>
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(body))));
                } else if (path == "/__webview/open") {
                    control.BeginInvoke(new Action(() =>
                        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = body })));
                }
                return;
            }
            CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs {
                Request = new CoreWebView2WebResourceRequest { Uri = origin + path }
            };
            if (filters.Any(f => Matches(f, args.Request.Uri))) {
                // A request that matches no filter, or whose handler sets no Response, gets a 404
                // from Write. WebView2 would instead let such a request load normally from the
                // network.
                control.Invoke(new Action(() => WebResourceRequested?.Invoke(this, args)));
            }
            Write(response, args.Response);
        }

        static bool Matches(string filter, string uri) {
            int star = filter.IndexOf('*');
            return star < 0 ? filter == uri : uri.StartsWith(filter.Substring(0, star), StringComparison.Ordinal);
        }

        static void Write(HttpListenerResponse response, CoreWebView2WebResourceResponse result) {
            if (result == null) {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            response.StatusCode = result.StatusCode;
            response.StatusDescription = result.ReasonPhrase;
            foreach (string line in (result.Headers ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = value;
                else response.AddHeader(name, value);
            }
            MemoryStream content = new MemoryStream();
            if (result.Content != null) using (result.Content) result.Content.CopyTo(content);
            byte[] bytes = content.ToArray();
            // HTML responses get the bridge script spliced in just after <head>, or placed before
            // everything when there is no head. That is the only source of window.chrome.webview
            // here, which WebView2 provides by itself.
            if ((response.ContentType ?? "").StartsWith("text/html", StringComparison.Ordinal)) {
                string html = Encoding.UTF8.GetString(bytes);
                int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                bytes = Encoding.UTF8.GetBytes(head < 0 ? Bridge + html : html.Insert(head + 6, Bridge));
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}

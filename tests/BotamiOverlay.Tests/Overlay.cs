using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BotamiOverlay.Tests {
    /// <summary>
    /// The machine around the form: the service stand-in on a free loopback port (BOTAMI_BASE_URL,
    /// set before MainForm is first touched), a fake `chromium` that records its arguments and a
    /// fake `xdg-open` that logs the address and fetches it as a browser would.
    /// </summary>
    static class Machine {
        public static readonly string Root = NewFolder();
        public static readonly string Bin = Path.Combine(Root, "bin");
        public static readonly string Opened = Path.Combine(Bin, "xdg-open.log");
        public static readonly string ReleaseFile = Path.Combine(Root, "setup.exe");
        public static readonly string ReleaseMark = Path.Combine(Root, "setup-ran");
        public static readonly string BaseUrl;
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// One UI thread for every form of the run: Mono's Windows Forms keeps the first UI
        /// thread's synchronization context for all later ones, so a second UI thread gets no
        /// await continuations.
        /// </summary>
        public static readonly Control Ui = StartUi();

        static Machine() {
            // Each form keeps its own HttpClient open, and one process here runs many forms.
            ServicePointManager.DefaultConnectionLimit = 100;
            Directory.CreateDirectory(Bin);
            Script("chromium", "echo \"$@\" > \"$0.args\"");
            Script("xdg-open", "echo \"$1\" >> \"$0.log\"; [ -n \"$BROWSER_IDLE\" ] || curl -sL \"$1\" > /dev/null");
            Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Bin);
            CompilerResults setup = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = ReleaseFile },
                "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + ReleaseMark + "\", \"ran\"); } }");
            Assert.Empty(setup.Errors);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            // Arguments are made here: the server thread must not touch this class while it initializes.
            string[] args = { "--port", port.ToString(), "--data", data, "--release", "9.9.9=" + ReleaseFile };
            new Thread(() => BotamiServer.Program.Main(args)) { IsBackground = true }.Start();
            BaseUrl = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("BOTAMI_BASE_URL", BaseUrl);
            for (int i = 0; Get(BaseUrl + "/", null).Status != 200; i++) {
                Assert.True(i < 100, "service stand-in did not start");
                Thread.Sleep(100);
            }
        }

        static Control StartUi() {
            Control control = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread thread = new Thread(() => {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return control;
        }

        public static string NewFolder() {
            string path = Path.Combine(Path.GetTempPath(), "botami-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static void Script(string name, string body) {
            string path = Path.Combine(Bin, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
        }

        /// <summary>Status, body and content type of a GET; redirects are not followed.</summary>
        public static (int Status, string Body, string Type) Get(string url, string token) {
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.AllowAutoRedirect = false;
            if (token != null) request.Headers["Authorization"] = "Bearer " + token;
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException e) when (e.Response != null) {
                response = (HttpWebResponse)e.Response;
            } catch (WebException) {
                return (0, null, null);
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                return ((int)response.StatusCode, reader.ReadToEnd(), response.ContentType);
            }
        }

        /// <summary>The addresses the fake xdg-open was given, oldest first.</summary>
        public static string[] OpenedAddresses() {
            return File.Exists(Opened) ? File.ReadAllLines(Opened) : new string[0];
        }

        /// <summary>A token the service accepts, taken from its sign-in redirect.</summary>
        public static string NewToken() {
            HttpWebRequest request = WebRequest.CreateHttp(BaseUrl + "/app/connect?port=1&state=s");
            request.AllowAutoRedirect = false;
            using (WebResponse response = request.GetResponse()) {
                return Regex.Match(response.Headers["Location"], "token=(.+)$").Groups[1].Value;
            }
        }
    }

    /// <summary>The user32 stand-in the form uses, loaded once per process, so its state is shared.</summary>
    static class User32 {
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }

    /// <summary>
    /// MainForm started as Program starts it, on the run's one UI thread, with settings under a fresh
    /// XDG_DATA_HOME; the test acts as its page over the WebView2 stand-in's loopback channel.
    /// </summary>
    sealed class Overlay : IDisposable {
        public readonly string Data;
        public MainForm Form;
        public string Address;
        readonly BlockingCollection<Dictionary<string, object>> inbox = new BlockingCollection<Dictionary<string, object>>();

        public Overlay(Action<AppSettings> seed = null, string data = null, bool page = true) {
            string args = Path.Combine(Machine.Bin, "chromium.args");
            File.Delete(args);
            Data = data ?? Machine.NewFolder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            if (seed != null) {
                AppSettings settings = AppSettings.Load();
                seed(settings);
                settings.Save();
            }
            // Shown as Application.Run(new MainForm()) shows it, on the run's one UI thread.
            Machine.Ui.BeginInvoke(new Action(() => {
                Form = new MainForm();
                Form.Show();
            }));
            if (!page || !Wait(() => File.Exists(args) && File.ReadAllText(args).Contains("--app="))) return;
            Address = new Uri(Regex.Match(File.ReadAllText(args), "--app=(\\S+)").Groups[1].Value).GetLeftPart(UriPartial.Authority);
            new Thread(ReadEvents) { IsBackground = true }.Start();
        }

        public static bool Wait(Func<bool> condition, int seconds = 20) {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(50)) {
                if (DateTime.Now > end) return false;
            }
            return true;
        }

        void ReadEvents() {
            using (WebResponse response = WebRequest.Create(Address + "/__webview/events").GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                for (string line; (line = reader.ReadLine()) != null;) {
                    if (line.StartsWith("data: ")) inbox.Add(Machine.Json.Deserialize<Dictionary<string, object>>(line.Substring(6)));
                }
            }
        }

        /// <summary>Posts as the page does: a string of JSON.</summary>
        public void Send(object message) {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) {
                client.UploadString(Address + "/__webview/message", Machine.Json.Serialize(Machine.Json.Serialize(message)));
            }
        }

        /// <summary>The next host message of one of the types, skipping others; null after the timeout.</summary>
        public Dictionary<string, object> Next(params string[] types) {
            for (DateTime end = DateTime.Now.AddSeconds(20); ;) {
                TimeSpan left = end - DateTime.Now;
                if (left < TimeSpan.Zero || !inbox.TryTake(out Dictionary<string, object> message, left)) return null;
                if (types.Contains((string)message["type"])) return message;
            }
        }

        /// <summary>Messages are handled in order, so an answered `ready` means all before it are done.</summary>
        public void Sync() {
            Send(new { type = "ready" });
            Assert.NotNull(Next("init"));
        }

        public T OnUi<T>(Func<T> action) {
            return (T)Machine.Ui.Invoke(action);
        }

        public Rectangle Bounds { get { return OnUi(() => Form.Bounds); } }

        /// <summary>Read on the UI thread, where every save runs, so never half-written.</summary>
        public AppSettings Saved { get { return OnUi(AppSettings.Load); } }

        /// <summary>Hands WM_HOTKEY to the form's WndProc, as Windows would on the key press.</summary>
        public void Hotkey(int id) {
            OnUi(() => {
                Message message = Message.Create(Form.Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
                typeof(Form).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(Form, new object[] { message });
                return 0;
            });
        }

        public bool Closed { get { return OnUi(() => Form.IsDisposed); } }

        public void Dispose() {
            OnUi(() => {
                if (!Form.IsDisposed) Form.Close();
                // Program's message loop ends with its form, so a debounced save still pending never
                // fires there; here it would write into the next test's XDG_DATA_HOME.
                ((System.Windows.Forms.Timer)typeof(MainForm).GetField("saveTimer", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic).GetValue(Form)).Stop();
                return 0;
            });
        }
    }
}

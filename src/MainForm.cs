/*
 * Hosts a WebView2 page served from embedded resources and acts as its native backend: the page
 * posts JSON messages that OnWebMessage dispatches to API proxying, sign-in, settings, window
 * dragging and resizing, and update install, and results go back through Post as JSON messages.
 * The window has two modes, full and mini, and ApplyModeWindow sets each mode's bounds, size
 * limits, top-most state and click-through. Bounds are saved per mode through a debounced timer.
 * Global hotkeys, the tray menu and minimize requests also switch modes or hide the window.
 * InitWebAsync runs on Load after ApplyModeWindow, and Post does nothing until the WebView2 core
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BotamiOverlay {
    /// <summary>
    /// Borderless form whose whole client area is the WebView2, so moving and edge resizing are
    /// started by the page through "drag" and "resize" messages rather than by a window frame.
    /// </summary>
    public partial class MainForm : Form {
        const string UiHost = "botami.overlay";
        const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        /// <summary>
        /// Used for both the form and the WebView default background in full mode; ApplyModeWindow
        /// restores it when leaving mini mode, which uses black and transparent instead.
        /// </summary>
        static readonly Color FullBack = Color.FromArgb(8, 13, 30); // '#080d1e'
        /// <summary>
        /// Ids passed to RegisterHotKey and matched against the WParam of WM_HOTKEY in WndProc, so
        /// they must stay distinct.
        /// </summary>
        const int HotkeyMode = 1, HotkeyLock = 2, HotkeyHide = 3;
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_MINIMIZE = 0xF020;
        /// <summary>
        /// Default mini size in 96-DPI units; ApplyModeWindow multiplies by DeviceDpi / 96, so at
        /// 144 DPI the default mini window is 390 by 48.
        /// </summary>
        const int MiniHeight = 32, MiniWidth = 260;
        /// <summary>
        /// Trailing slashes are trimmed because every use appends a path beginning with '/', as in
        /// BaseUrl + "/api/app/logout"; BOTAMI_BASE_URL overrides the built-in address.
        /// </summary>
        static readonly string BaseUrl = (Environment.GetEnvironmentVariable("BOTAMI_BASE_URL") ?? "https://boss-timer.example")
            .TrimEnd('/');

        /// <summary>
        /// Loaded once at construction; every change is written back through settings.Save.
        /// </summary>
        readonly AppSettings settings = AppSettings.Load();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Shared by CallApi and Logout; the 15-second timeout makes a hung request throw, which
        /// CallApi reports as status 0.
        /// </summary>
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly WebView2 web;
        readonly NotifyIcon tray;
        /// <summary>
        /// Debounce: QueueSave restarts this timer on each move or size event, so bounds are
        /// recorded and saved only 600 ms after the last one.
        /// </summary>
        readonly System.Windows.Forms.Timer saveTimer = new System.Windows.Forms.Timer { Interval = 600 };
        /// <summary>
        /// Polls the mouse every 15 ms while a page-started edge drag is in progress; ResizeStep
        /// stops it when the left button is released.
        /// </summary>
        readonly System.Windows.Forms.Timer resizeTimer = new System.Windows.Forms.Timer { Interval = 15 };
        ToolStripMenuItem lockMenu;
        /// <summary>
        /// Only "full" or "mini"; SetMode rejects any other value.
        /// </summary>
        string mode = "full";
        /// <summary>
        /// True only if all three hotkey registrations succeeded; reported to the page in the init
        /// message.
        /// </summary>
        bool hotkeysOk;
        /// <summary>
        /// updateStarted keeps BeginUpdateCheck to a single loop; updateInstalling stops that loop
        /// and blocks a second install while one runs.
        /// </summary>
        bool updateStarted, updateInstalling;
        /// <summary>
        /// Last version posted as available, so the 15-second check loop announces each version
        /// once.
        /// </summary>
        string announcedUpdate;
        UpdatePlan pendingUpdate;
        /// <summary>
        /// Set while this code changes bounds itself, so QueueSave ignores the LocationChanged and
        /// SizeChanged events those changes raise.
        /// </summary>
        bool applyingBounds;
        /// <summary>
        /// Source of the newest login attempt; StartLogin compares its own copy to this field to
        /// tell whether it has been superseded.
        /// </summary>
        CancellationTokenSource loginCancel;
        /// <summary>
        /// Edge letters from the page (l, t, r, b, or pairs such as "br"); non-null only while a
        /// drag runs, which also tells SetMiniSize to leave the size alone.
        /// </summary>
        string resizeEdge;
        Rectangle resizeStartBounds;
        Point resizeStartMouse;
        /// <summary>
        /// Last content size from SetMiniSize in device pixels, shadow room included; zero until
        /// the page first reports "mini-size", and while zero ResizeStep resizes edges freely.
        /// </summary>
        int miniNatW, miniNatH;

        public MainForm() {
            Text = "보탐이 오버레이";
            Icon = LoadIcon();
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            BackColor = FullBack;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            // Every request from the shared client carries the product version in its User-Agent.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BotamiOverlay/" + Application.ProductVersion);

            // Its default background starts equal to the form's, so the two match before the page
            // has painted.
            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(web);

            tray = new NotifyIcon {
                Icon = Icon,
                Text = "보탐이 오버레이",
                Visible = true,
                ContextMenuStrip = BuildTrayMenu()
            };
            // Double-clicking the tray icon restores a hidden or minimized window and switches to
            // full mode.
            tray.DoubleClick += (s, e) => { ShowFromTray(); SetMode("full"); };

            // Stopping first makes the timer fire once per burst; RememberBounds stores the
            // current bounds under the active mode before saving.
            saveTimer.Tick += (s, e) => { saveTimer.Stop(); RememberBounds(); settings.Save(); };
            resizeTimer.Tick += (s, e) => ResizeStep();
            LocationChanged += (s, e) => QueueSave();
            SizeChanged += (s, e) => QueueSave();

            // Any saved value other than "mini" falls back to "full".
            mode = settings.Mode == "mini" ? "mini" : "full";
            // The handle exists by Load, so ApplyModeWindow also applies glass and click-through;
            // the WebView is initialized only after the window has its mode bounds.
            Load += async (s, e) => {
                ApplyModeWindow();
                await InitWebAsync();
            };
        }

        /// <summary>
        /// Falls back to the stock application icon when the "app.ico" resource is absent.
        /// </summary>
        static Icon LoadIcon() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) {
                return stream != null ? new Icon(stream) : SystemIcons.Application;
            }
        }

        /// <summary>
        /// Also assigns the lockMenu field; Opening refreshes its check mark from settings, so
        /// changes made by hotkey or page show up the next time the menu opens.
        /// </summary>
        ContextMenuStrip BuildTrayMenu() {
            ContextMenuStrip menu = new ContextMenuStrip {
                Items = {
                    { "전체 목록 열기", null, (s, e) => { ShowFromTray(); SetMode("full"); } },
                    { "게임 위 미니 모드", null, (s, e) => { ShowFromTray(); SetMode("mini"); } }
                }
            };
            lockMenu = new ToolStripMenuItem("미니 모드 잠금 (클릭 통과)", null, (s, e) => SetLocked(!settings.MiniLocked));
            menu.Items.Add(lockMenu);
            menu.Items.Add("숨기기 / 보이기", null, (s, e) => ToggleHidden());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("종료", null, (s, e) => Close());
            menu.Opening += (s, e) => { lockMenu.Checked = settings.MiniLocked; };
            return menu;
        }

        /// <summary>
        /// Creates the WebView2 environment with its user data under AppSettings.Folder and a flag
        /// that lets the page play audio without a prior user gesture.
        /// </summary>
        async Task InitWebAsync() {
            try {
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(AppSettings.Folder, "WebView2"), options);
                await web.EnsureCoreWebView2Async(env);
            } catch (WebView2RuntimeNotFoundException) {
                // Without the runtime the form cannot work: Yes opens WebView2Download in the
                // browser, and the form closes either way; the return keeps the code below from
                // touching a missing core.
                if (MessageBox.Show("화면을 그리는 데 필요한 Microsoft Edge WebView2 런타임이 없습니다.\n지금 설치 페이지를 열까요?",
                        "보탐이 오버레이", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
                    OpenBrowser(WebView2Download);
                }
                Close();
                return;
            }

            CoreWebView2 core = web.CoreWebView2;
            // Only BOTAMI_DEVTOOLS=1 turns on dev tools, default context menus and browser
            // accelerator keys together; otherwise all three stay off.
            bool devtools = Environment.GetEnvironmentVariable("BOTAMI_DEVTOOLS") == "1";
            core.Settings.AreDevToolsEnabled = devtools;
            core.Settings.AreDefaultContextMenusEnabled = devtools;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = devtools;
            core.Settings.IsNonClientRegionSupportEnabled = true;

            // UI files are embedded; nothing is served from disk.
            core.AddWebResourceRequestedFilter("https://" + UiHost + "/*", CoreWebView2WebResourceContext.All);
            // Handlers are attached before Navigate so the very first request is already served
            // from resources.
            core.WebResourceRequested += ServeUi;
            core.WebMessageReceived += OnWebMessage;
            // Pages that ask for a new window get the system browser instead, through
            // OpenBrowser's http/https check.
            core.NewWindowRequested += (s, e) => {
                e.Handled = true;
                OpenBrowser(e.Uri);
            };
            core.NavigationStarting += (s, e) => {
                // Ordinal prefix check against the resource host; any other target is cancelled
                // here and handed to OpenBrowser.
                if (!e.Uri.StartsWith("https://" + UiHost + "/", StringComparison.Ordinal)) {
                    e.Cancel = true;
                    OpenBrowser(e.Uri);
                }
            };
            core.Navigate("https://" + UiHost + "/index.html");
        }

        void ServeUi(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            string path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui." + path);
            CoreWebView2Environment env = web.CoreWebView2.Environment;
            if (stream == null) {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            e.Response = env.CreateWebResourceResponse(stream, 200, "OK",
                "Content-Type: " + ContentType(path) + "\r\nCache-Control: no-store");
        }

        /// <summary>
        /// Chooses the type by extension, case-insensitively, so "app.JS" gets text/javascript;
        /// unknown extensions get application/octet-stream.
        /// </summary>
        static string ContentType(string path) {
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".webp": return "image/webp";
                case ".png": return "image/png";
                case ".svg": return "image/svg+xml";
                case ".wav": return "audio/wav";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// TryGetWebMessageAsString needs the page to post a string of JSON; a posted object, or
        /// text that is not a JSON object, throws and the message is ignored.
        /// </summary>
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            Dictionary<string, object> msg;
            try {
                msg = json.Deserialize<Dictionary<string, object>>(e.TryGetWebMessageAsString());
            } catch (Exception) {
                return;
            }
            // Returns null for a missing key or a null value, and text for anything else, so a
            // numeric id comes back as its string form.
            string Str(string key) {
                object value;
                return msg.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null;
            }

            // Message types not listed below are ignored.
            switch (Str("type")) {
                case "ready":
                    // The init snapshot clamps miniCount to 0 to 8 and sends 5 for a negative
                    // alertMinutes; the version drops build metadata, so "1.4.0+abc" becomes
                    // "1.4.0".
                    Post(new {
                        type = "init",
                        loggedIn = settings.GetToken() != null,
                        mode = mode,
                        version = Application.ProductVersion.Split('+')[0],
                        baseUrl = BaseUrl,
                        hotkeysOk = hotkeysOk,
                        settings = new {
                            guildId = settings.GuildId,
                            opacity = settings.Opacity,
                            sound = settings.Sound,
                            showActor = settings.ShowActor,
                            showLoot = settings.ShowLoot,
                            miniCount = settings.MiniCount < 0 ? 0 : Math.Min(8, settings.MiniCount),
                            alertMinutes = settings.AlertMinutes < 0 ? 5 : settings.AlertMinutes,
                            fullTopMost = settings.FullTopMost,
                            miniLocked = settings.MiniLocked
                        }
                    });
                    BeginUpdateCheck();
                    break;
                case "api":
                    // Missing method defaults to GET and a missing path to empty, which CallApi
                    // answers with status 400.
                    CallApi(Str("id"), Str("method") ?? "GET", Str("path") ?? "", Str("body"));
                    break;
                case "login":
                    StartLogin();
                    break;
                case "login-cancel":
                    if (loginCancel != null) loginCancel.Cancel();
                    break;
                case "logout":
                    Logout();
                    break;
                case "mode":
                    SetMode(Str("mode"));
                    break;
                case "drag":
                    // Releasing capture and sending 0x00A1 (WM_NCLBUTTONDOWN) with HTCAPTION makes
                    // Windows run its own move loop, as if the title bar had been pressed.
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, 0x00A1, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
                    break;
                case "resize":
                    BeginResize(Str("edge"));
                    break;
                case "mini-size":
                    // The page reports its measured content size in CSS pixels.
                    object width, height, dpr;
                    // A report missing width or height is ignored; a missing dpr counts as 1.
                    if (!msg.TryGetValue("width", out width) || !msg.TryGetValue("height", out height)) {
                        break;
                    }
                    double naturalDpr = msg.TryGetValue("dpr", out dpr) ? Convert.ToDouble(dpr) : 1d;
                    SetMiniSize(Convert.ToDouble(width), Convert.ToDouble(height), naturalDpr);
                    break;
                case "setting":
                    ApplySetting(Str("key"), msg.TryGetValue("value", out object value) ? value : null);
                    break;
                case "open":
                    string url = Str("url") ?? "";
                    // Only addresses under BaseUrl plus a slash are opened, so BaseUrl itself
                    // without the slash is rejected.
                    if (!url.StartsWith(BaseUrl + "/", StringComparison.Ordinal)) {
                        break;
                    }
                    OpenBrowser(url);
                    break;
                case "update-install":
                    InstallPendingUpdate();
                    break;
                case "close":
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Runs once per form life: every 15 seconds it asks Updater for a plan and posts
        /// "update-available" only for a version it has not announced yet, replacing pendingUpdate
        /// with the newest plan. Errors are swallowed and the loop goes on until the form is
        /// disposed or an install starts.
        /// </summary>
        async void BeginUpdateCheck() {
            if (updateStarted) {
                return;
            }
            updateStarted = true;
            while (!IsDisposed && !updateInstalling) {
                try {
                    UpdatePlan plan = await Updater.CheckAsync(BaseUrl, Application.ProductVersion.Split('+')[0]);
                    // Re-checked after the await because the form may have closed, or an install
                    // may have begun, while the check ran.
                    if (IsDisposed || updateInstalling) {
                        break;
                    }
                    if (plan != null && plan.Version != announcedUpdate) {
                        announcedUpdate = plan.Version;
                        pendingUpdate = plan;
                        Post(new { type = "update-available", version = plan.Version });
                    }
                } catch (Exception) {
                    // Update checks are opportunistic and must never disturb the overlay.
                }
                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        }

        /// <summary>
        /// Posts "update-installing", then downloads; only a successful download of a plan with
        /// HasSetup leads to Updater.Apply and closing the form. A false result, a plan without
        /// setup, or an exception clears updateInstalling and posts "update-failed" so the page can
        /// offer the button again. If the check loop saw the flag meanwhile, it has exited and is
        /// not restarted.
        /// </summary>
        async void InstallPendingUpdate() {
            if (updateInstalling || pendingUpdate == null) {
                return;
            }
            updateInstalling = true;
            Post(new { type = "update-installing", version = pendingUpdate.Version });
            bool ok = false;
            try {
                ok = await Updater.DownloadAsync(pendingUpdate, BaseUrl, Application.ProductVersion.Split('+')[0]);
                if (!IsDisposed && ok && pendingUpdate.HasSetup) {
                    Updater.Apply(pendingUpdate);
                    Close();
                    return;
                }
            } catch (Exception) {
                ok = false;
            }
            updateInstalling = false;
            if (!IsDisposed) {
                Post(new { type = "update-failed", message = "업데이트를 받지 못했습니다. 다시 눌러 주세요." });
            }
        }

        /// <summary>
        /// Messages are dropped silently until the core exists; anonymous objects serialize to JSON
        /// objects named after their properties.
        /// </summary>
        void Post(object payload) {
            if (web.CoreWebView2 != null) {
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(payload));
            }
        }

        /// <summary>
        /// Proxies a page request to BaseUrl, echoing the page's id so it can match replies. Paths
        /// outside "/api/app/" get 400 without any network call. Any exception, including a timeout
        /// or an invalid method string such as "", yields status 0 with a null body; HTTP error
        /// statuses still return their body.
        /// </summary>
        async void CallApi(string id, string method, string path, string body) {
            if (!path.StartsWith("/api/app/", StringComparison.Ordinal)) {
                Post(new { type = "api", id, status = 400, body = (string)null });
                return;
            }
            string text = null;
            int status;
            try {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), BaseUrl + path)) {
                    string token = settings.GetToken();
                    if (token != null) {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }
                    if (body != null) {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    }
                    using (HttpResponseMessage response = await http.SendAsync(request)) {
                        status = (int)response.StatusCode;
                        text = await response.Content.ReadAsStringAsync();
                    }
                }
            } catch (Exception) {
                status = 0; // network failure
            }
            Post(new { type = "api", id, status, body = text });
        }

        async void StartLogin() {
            if (loginCancel != null) {
                loginCancel.Cancel();
            }
            // The attempt keeps its own reference while the field can be replaced by a newer
            // attempt or read by "login-cancel".
            CancellationTokenSource cancel = loginCancel = new CancellationTokenSource();
            string token = null;
            try {
                token = await LoginServer.RunAsync(BaseUrl, cancel.Token);
            } catch (Exception) {
                // fall through to the failure response below
            }
            if (cancel != loginCancel) {
                return; // a newer login attempt superseded this one
            }
            // A null token covers both a failed attempt and a thrown exception; cancelled tells
            // the page whether "login-cancel" or a later StartLogin caused it.
            if (token == null) {
                Post(new { type = "login-fail", cancelled = cancel.IsCancellationRequested });
                return;
            }
            // The token is saved before the window is shown and activated, so "login-ok" always
            // follows a stored token.
            settings.SetToken(token);
            settings.Save();
            ShowFromTray();
            Activate();
            Post(new { type = "login-ok" });
        }

        /// <summary>
        /// Clears and saves the token before any network call, so signing out locally never depends
        /// on the server; with no stored token nothing is sent.
        /// </summary>
        async void Logout() {
            string token = settings.GetToken();
            settings.SetToken(null);
            settings.Save();
            if (token == null) {
                return;
            }
            try {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/app/logout")) {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (await http.SendAsync(request)) {
                        // revoking the session is best effort; the token is already forgotten locally
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Each key is converted and clamped into its range: opacity 0.35 to 1 (0.2 becomes 0.35),
        /// miniCount 0 to 8, alertMinutes 0 to 30. Unknown keys return without saving.
        /// </summary>
        void ApplySetting(string key, object value) {
            switch (key) {
                case "guildId": settings.GuildId = Convert.ToString(value); break;
                case "opacity": settings.Opacity = Math.Max(0.35, Math.Min(1.0, Convert.ToDouble(value))); break;
                case "sound": settings.Sound = Convert.ToBoolean(value); break;
                case "showActor": settings.ShowActor = Convert.ToBoolean(value); break;
                case "showLoot": settings.ShowLoot = Convert.ToBoolean(value); break;
                case "miniCount": settings.MiniCount = Math.Max(0, Math.Min(8, Convert.ToInt32(value))); break;
                case "alertMinutes": settings.AlertMinutes = Math.Max(0, Math.Min(30, Convert.ToInt32(value))); break;
                case "fullTopMost":
                    settings.FullTopMost = Convert.ToBoolean(value);
                    if (mode == "full") TopMost = settings.FullTopMost; // mini stays always-on-top
                    break;
                case "miniLocked":
                    SetLocked(Convert.ToBoolean(value));
                    return; // SetLocked persists and notifies
                default: return;
            }
            settings.Save();
        }

        /// <summary>
        /// Ignores invalid and unchanged modes, so no "mode" message is posted then. RememberBounds
        /// runs before mode changes so the current bounds are stored under the mode being left, and
        /// ApplyModeWindow then loads the new mode's bounds.
        /// </summary>
        void SetMode(string next) {
            if (next != "mini" && next != "full") return;
            if (next == mode) return;
            RememberBounds();
            mode = next;
            settings.Mode = mode;
            ApplyModeWindow();
            settings.Save();
            Post(new { type = "mode", mode });
        }

        /// <summary>
        /// Sizes scale with DeviceDpi / 96; at 120 DPI (1.25) the mini minimum is 200 by 45 and its
        /// default 325 by 40, centred horizontally 10 pixels below the working-area top, while the
        /// full minimum is 575 by 400 and its default 900 by 800, centred. Saved bounds win when
        /// ValidBounds accepts them.
        /// </summary>
        void ApplyModeWindow() {
            float scale = DeviceDpi / 96f;
            applyingBounds = true;
            try {
                if (mode == "mini") {
                    MinimumSize = new Size((int)(160 * scale), (int)(36 * scale));
                    MaximumSize = new Size(1073741823, 1073741823);
                    Rectangle work = Screen.PrimaryScreen.WorkingArea;
                    Rectangle defaultMini = new Rectangle(work.Left + (work.Width - (int)(MiniWidth * scale)) / 2,
                        work.Top + (int)(8 * scale), (int)(MiniWidth * scale), (int)Math.Round(MiniHeight * scale));
                    Bounds = ValidBounds(settings.MiniBounds, defaultMini);
                    TopMost = true;
                    BackColor = Color.Black;
                    web.DefaultBackgroundColor = Color.Transparent;
                } else {
                    BackColor = FullBack;
                    web.DefaultBackgroundColor = FullBack;
                    MaximumSize = Size.Empty;
                    MinimumSize = new Size((int)(460 * scale), (int)(320 * scale));
                    Rectangle work = Screen.PrimaryScreen.WorkingArea;
                    int width = (int)(720 * scale), height = (int)(640 * scale);
                    Rectangle defaultFull = new Rectangle(work.Left + (work.Width - width) / 2,
                        work.Top + (work.Height - height) / 2, width, height);
                    Bounds = ValidBounds(settings.FullBounds, defaultFull);
                    TopMost = settings.FullTopMost;
                }
            } finally {
                applyingBounds = false;
            }
            // Before the handle exists OnHandleCreated applies the same glass and click-through
            // state.
            if (IsHandleCreated) {
                Native.SetGlass(Handle, mode == "mini");
                Native.SetClickThrough(Handle, mode == "mini" && settings.MiniLocked);
            }
        }

        // Sizes the mini window from the page's measured content (CSS pixels scaled to
        // device pixels), keeping the scale the user gave it, within 0.85x to 3x.
        void SetMiniSize(double cssWidth, double cssHeight, double dpr) {
            // Ignored outside mini mode and for non-positive sizes.
            if (mode != "mini" || cssWidth <= 0 || cssHeight <= 0) {
                return;
            }
            // Example: cssWidth 300, cssHeight 40, DPI 96, dpr 1.25 gives scale 1.25, so w = 375 +
            // 4 = 379 and h = 50 + 6 = 56. If miniNatW was 379 and Width is 758, ratio is 2 and
            // the target is 758 by 112.
            float scale = Math.Max(DeviceDpi / 96f, (float)(dpr > 0 ? dpr : 1));
            int w = (int)Math.Ceiling(Math.Min(cssWidth, 920) * scale) + 4;   // shadow room
            int h = (int)Math.Ceiling(Math.Min(cssHeight, 720) * scale) + 6;
            if (w < 40 || h < 16) {
                return;
            }
            // The ratio keeps the user's chosen enlargement; before any earlier measurement it
            // compares the current width to the new content width.
            double ratio = miniNatW > 0 ? (double)Width / miniNatW : (w > 0 ? (double)Width / w : 1);
            if (double.IsNaN(ratio) || double.IsInfinity(ratio)) {
                ratio = 1d;
            }
            ratio = Math.Max(0.85, Math.Min(3d, ratio));
            miniNatW = w;
            miniNatH = h;
            if (!string.IsNullOrEmpty(resizeEdge)) {
                return;    // a user drag is driving the size on a timer; don't fight it
            }
            int targetW = (int)Math.Round(w * ratio), targetH = (int)Math.Round(h * ratio);
            Size minSize = new Size((int)Math.Round(w * 0.85), (int)Math.Round(h * 0.85));
            Size maxSize = new Size((int)Math.Round(w * 3.0), (int)Math.Round(h * 3.0));
            if (Math.Abs(Width - targetW) <= 2 && Math.Abs(Height - targetH) <= 2
                && MinimumSize == minSize && MaximumSize == maxSize) {
                return;
            }
            applyingBounds = true;
            try {
                // Dropping the minimum to 1 by 1 first means the new maximum never meets a larger
                // old minimum, which Windows Forms would otherwise adjust; limits become 0.85x and
                // 3x of content.
                MinimumSize = new Size(1, 1);
                MaximumSize = maxSize;
                MinimumSize = minSize;
                // Sizes within 2 pixels of the target are left alone.
                if (Math.Abs(Width - targetW) > 2 || Math.Abs(Height - targetH) > 2) {
                    Size = new Size(targetW, targetH);
                }
            } finally {
                applyingBounds = false;
            }
            QueueSave();
        }

        /// <summary>
        /// Accepts saved bounds only with four values, width at least 40 and height at least 16,
        /// and a top grip strip (inset 10 pixels, at most 30 tall) touching some screen's working
        /// area. Saved {5000, 100, 300, 40} on a single 1920-wide screen misses, so the fallback is
        /// used.
        /// </summary>
        static Rectangle ValidBounds(int[] saved, Rectangle fallback) {
            if (saved == null || saved.Length != 4 || saved[2] < 40 || saved[3] < 16) {
                return fallback;
            }
            Rectangle rect = new Rectangle(saved[0], saved[1], saved[2], saved[3]);
            Rectangle grip = new Rectangle(rect.X + 10, rect.Y, Math.Max(20, rect.Width - 20),
                Math.Min(rect.Height, 30));
            bool visible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(grip));
            return visible ? rect : fallback;
        }

        void RememberBounds() {
            // Minimized or maximized bounds are never stored.
            if (WindowState != FormWindowState.Normal) {
                return;
            }
            int[] value = new[] { Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height };
            if (mode == "mini") {
                settings.MiniBounds = value;
            } else {
                settings.FullBounds = value;
            }
        }

        void QueueSave() {
            if (applyingBounds) {
                return;
            }
            saveTimer.Stop();
            saveTimer.Start();
        }

        /// <summary>
        /// Persists the flag in any mode, but click-through applies only while in mini mode; a lock
        /// set in full mode takes effect at the next ApplyModeWindow. The balloon appears only when
        /// locking in mini mode.
        /// </summary>
        void SetLocked(bool locked) {
            settings.MiniLocked = locked;
            settings.Save();
            if (IsHandleCreated) {
                Native.SetClickThrough(Handle, mode == "mini" && locked);
            }
            Post(new { type = "lock", locked });
            if (locked && mode == "mini") {
                tray.ShowBalloonTip(2500, "보탐이 오버레이", "미니 모드가 잠겼습니다. 풀려면 Ctrl+Shift+L 또는 트레이 메뉴를 쓰세요.",
                    ToolTipIcon.Info);
            }
        }

        void ToggleHidden() {
            if (Visible) {
                Hide();
            } else {
                ShowFromTray();
            }
        }

        void ShowFromTray() {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Records the starting bounds and cursor; ResizeStep computes each tick from these, not
        /// from the previous tick.
        /// </summary>
        void BeginResize(string edge) {
            if (string.IsNullOrEmpty(edge)) {
                return;
            }
            resizeEdge = edge;
            resizeStartBounds = Bounds;
            resizeStartMouse = Cursor.Position;
            resizeTimer.Start();
        }

        void ResizeStep() {
            // Releasing the left button ends the drag and queues a save of the final bounds.
            if ((Control.MouseButtons & MouseButtons.Left) == 0) {
                resizeTimer.Stop();
                resizeEdge = null;
                QueueSave();
                return;
            }
            Point p = Cursor.Position;
            int dx = p.X - resizeStartMouse.X, dy = p.Y - resizeStartMouse.Y;
            Rectangle r = resizeStartBounds;

            // Example: content 379 by 56, edge "br", dx 379, dy 10 gives scales 2.0 and about
            // 1.18; the larger wins, so the window becomes 758 by 112 anchored at its top-left.
            // With edge "l" and dx -100, scale 479/379 gives 479 by 71 with the right side kept
            // fixed.
            if (mode == "mini" && miniNatW > 0 && miniNatH > 0) {
                // Uniform scale about the opposite corner, clamped to 0.85x-3x of the
                // content size. Diagonals take the larger of the two scales; edges
                // scale from their single axis.
                bool hasLeft = resizeEdge.IndexOf('l') >= 0;
                bool hasTop = resizeEdge.IndexOf('t') >= 0;
                int width = r.Width + (hasLeft ? -dx : 0) + (resizeEdge.IndexOf('r') >= 0 ? dx : 0);
                int height = r.Height + (hasTop ? -dy : 0) + (resizeEdge.IndexOf('b') >= 0 ? dy : 0);
                double fromWidth = (double)width / miniNatW;
                double fromHeight = (double)height / miniNatH;
                double scale = hasLeft || resizeEdge.IndexOf('r') >= 0
                    ? (hasTop || resizeEdge.IndexOf('b') >= 0 ? Math.Max(fromWidth, fromHeight) : fromWidth)
                    : fromHeight;
                if (double.IsNaN(scale) || double.IsInfinity(scale)) {
                    scale = 1d;
                }
                scale = Math.Max(0.85, Math.Min(3d, scale));
                int w = (int)Math.Round(miniNatW * scale), h = (int)Math.Round(miniNatH * scale);
                int left = hasLeft ? r.Right - w : r.Left;
                int top = hasTop ? r.Bottom - h : r.Top;
                Bounds = new Rectangle(left, top, w, h);
                return;
            }

            // Full mode, or mini before any measurement: each named edge moves on its own and
            // stops at the minimum size from the opposite edge; no maximum applies.
            int l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
            if (resizeEdge.Contains('l')) l = Math.Min(r.Left + dx, r.Right - MinimumSize.Width);
            if (resizeEdge.Contains('r')) rt = Math.Max(r.Right + dx, r.Left + MinimumSize.Width);
            if (resizeEdge.Contains('t')) t = Math.Min(r.Top + dy, r.Bottom - MinimumSize.Height);
            if (resizeEdge.Contains('b')) b = Math.Max(r.Bottom + dy, r.Top + MinimumSize.Height);
            Bounds = Rectangle.FromLTRB(l, t, rt, b);
        }

        /// <summary>
        /// Only absolute http or https addresses are passed to the shell; anything else is dropped.
        /// </summary>
        static void OpenBrowser(string url) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) {
                return;
            }
            try {
                Shell.Open(url);
            } catch (Exception) {
                // no usable browser
            }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Ctrl+Shift+B, L and H with no auto-repeat; the single & makes all three
            // registrations run even when one fails.
            const uint noRepeat = 0x4000; // MOD_NOREPEAT
            hotkeysOk = Native.RegisterHotKey(Handle, HotkeyMode, Native.MOD_CONTROL | Native.MOD_SHIFT | noRepeat, 0x42 /* B */)
                      & Native.RegisterHotKey(Handle, HotkeyLock, Native.MOD_CONTROL | Native.MOD_SHIFT | noRepeat, 0x4C /* L */)
                      & Native.RegisterHotKey(Handle, HotkeyHide, Native.MOD_CONTROL | Native.MOD_SHIFT | noRepeat, 0x48 /* H */);
            Native.SetGlass(Handle, mode == "mini");
            Native.SetClickThrough(Handle, mode == "mini" && settings.MiniLocked);
        }

        protected override void WndProc(ref Message m) {
            // Hotkey messages are consumed here and never reach base handling.
            if (m.Msg == Native.WM_HOTKEY) {
                switch (m.WParam.ToInt32()) {
                    case HotkeyMode: ShowFromTray(); SetMode(mode == "mini" ? "full" : "mini"); break;
                    case HotkeyLock: SetLocked(!settings.MiniLocked); break;
                    case HotkeyHide: ToggleHidden(); break;
                }
                return;
            }
            // The low four bits of WParam are masked off before comparing to SC_MINIMIZE; a
            // minimize in mini mode proceeds normally.
            if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == SC_MINIMIZE) {
                if (mode == "full") {
                    SetMode("mini"); // Win+M / taskbar minimize switch to the mini window
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Catches minimizing that did not arrive as a system command. The deferred call restores
        /// Normal before SetMode, so RememberBounds, which needs Normal state, records the
        /// full-mode bounds.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            // Minimizing the full window switches to mini mode instead.
            if (WindowState == FormWindowState.Minimized && mode == "full") {
                BeginInvoke(new Action(() => { WindowState = FormWindowState.Normal; SetMode("mini"); }));
            }
            base.OnResize(e);
        }

        /// <summary>
        /// Saves bounds, cancels any login wait, unregisters the hotkeys and hides the tray icon
        /// before disposing it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            RememberBounds();
            settings.Save();
            if (loginCancel != null) loginCancel.Cancel();
            Native.UnregisterHotKey(Handle, HotkeyMode);
            Native.UnregisterHotKey(Handle, HotkeyLock);
            Native.UnregisterHotKey(Handle, HotkeyHide);
            tray.Visible = false;
            tray.Dispose();
            base.OnFormClosing(e);
        }
    }
}

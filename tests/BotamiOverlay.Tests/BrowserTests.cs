/*
 * Drives the overlay through the Overlay and Machine helpers to check browser sign-in and which
 * addresses get passed to the browser. Sign-in must open the service's connect address. A callback
 * with the wrong state must be refused without ending the wait. Only the service's own addresses
 * may be opened. Each test deletes the Machine.Opened file before counting entries from
 * OpenedAddresses.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BotamiOverlay.Tests {
    public class BrowserTests {
        [Fact]
        public void SignInThroughTheBrowserAndAWrongStateKeepsWaiting() {
            File.Delete(Machine.Opened);
            using (Overlay overlay = new Overlay()) {
                overlay.Send(new { type = "login" });
                Assert.NotNull(overlay.Next("login-ok"));
                // The port must be digits and the state exactly 32 word or dash characters.
                Assert.Matches("^" + Regex.Escape(Machine.BaseUrl) + "/app/connect\\?port=\\d+&state=[\\w-]{32}$", Machine.OpenedAddresses()[0]);
                overlay.Send(new { type = "api", id = 1, method = "GET", path = "/api/app/guilds" });
                Assert.Equal(200, overlay.Next("api")["status"]);

                // Environment variables are process-wide, so the finally clears this one even when
                // an assertion throws.
                Environment.SetEnvironmentVariable("BROWSER_IDLE", "1");
                try {
                    overlay.Send(new { type = "login" });
                    Assert.True(Overlay.Wait(() => Machine.OpenedAddresses().Length == 2));
                    string port = Regex.Match(Machine.OpenedAddresses()[1], "port=(\\d+)").Groups[1].Value;
                    // A connection that sends nothing (a browser preconnect) must not hold up the next one.
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", int.Parse(port))) {
                        // The wrong state must get 404 while the silent socket is still open. The
                        // cancel that follows must then still report cancelled, which shows the
                        // wait survived the bad callback.
                        Assert.Equal(404, Machine.Get("http://127.0.0.1:" + port + "/callback?state=wrong&token=t", null).Status);
                    }
                    overlay.Send(new { type = "login-cancel" });
                    Assert.Equal(true, overlay.Next("login-ok", "login-fail")["cancelled"]);
                } finally {
                    Environment.SetEnvironmentVariable("BROWSER_IDLE", null);
                }
            }
        }

        [Fact]
        public void OnlyServiceAddressesOpenInTheBrowser() {
            File.Delete(Machine.Opened);
            Environment.SetEnvironmentVariable("BROWSER_IDLE", "1");
            try {
                using (Overlay overlay = new Overlay()) {
                    // Of the three open requests, only the base address with a trailing slash is
                    // expected in the list. The foreign host and the bare base without a slash
                    // must not be opened.
                    overlay.Send(new { type = "open", url = "https://example.org/" });
                    overlay.Send(new { type = "open", url = Machine.BaseUrl });
                    overlay.Send(new { type = "open", url = Machine.BaseUrl + "/" });
                    // UploadString posts to the channel that the page's window.open uses, so
                    // new-window requests are held to the same rule.
                    new WebClient().UploadString(overlay.Address + "/__webview/open", Machine.BaseUrl + "/guide");
                    Assert.True(Overlay.Wait(() => Machine.OpenedAddresses().Length == 2));
                    overlay.Sync();
                    // Sync and a short pause give any late third open time to appear before the
                    // exact list is compared.
                    Thread.Sleep(300);
                    Assert.Equal(new[] { Machine.BaseUrl + "/", Machine.BaseUrl + "/guide" }, Machine.OpenedAddresses());
                }
            } finally {
                Environment.SetEnvironmentVariable("BROWSER_IDLE", null);
            }
        }
    }
}

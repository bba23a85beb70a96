/*
 * Checks the page's service calls as they pass through the form: API requests sent with the saved
 * token, logout, and the update check and install against the release the service was started
 * with. Api sends one request with a fixed id and returns the matching reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BotamiOverlay.Tests {
    public class ServiceTests {
        /// <summary>
        /// The id is compared as the string "7", so the reply carries it as text.
        /// </summary>
        static Dictionary<string, object> Api(Overlay overlay, string method, string path) {
            overlay.Send(new { type = "api", id = 7, method, path });
            Dictionary<string, object> reply = overlay.Next("api");
            Assert.Equal("7", reply["id"]);
            return reply;
        }

        [Fact]
        public void ApiCallsCarryTheTokenAndStayUnderApiApp() {
            using (Overlay overlay = new Overlay()) {
                // Without a saved token, the service answers 401.
                Assert.Equal(401, Api(overlay, "GET", "/api/app/guilds")["status"]);
            }
            using (Overlay overlay = new Overlay(s => s.SetToken(Machine.NewToken()))) {
                Dictionary<string, object> guilds = Api(overlay, "GET", "/api/app/guilds");
                Assert.Equal(200, guilds["status"]);
                Assert.Contains("붉은달", (string)guilds["body"]);

                Dictionary<string, object> timers = Api(overlay, "GET", "/api/app/guilds/1001/timers");
                object[] list = (object[])Machine.Json.DeserializeObject((string)timers["body"]);
                long[] nextAt = list.Cast<Dictionary<string, object>>().Select(t => Convert.ToInt64(t["nextAt"])).ToArray();
                // Timers must arrive sorted by nextAt, ascending.
                Assert.Equal(nextAt.OrderBy(n => n), nextAt);
                Assert.Equal("이궁수", ((Dictionary<string, object>)list[0])["actor"]);

                // A path outside /api/app gets status 400.
                Assert.Equal(400, Api(overlay, "GET", "/app/connect?port=1&state=x")["status"]);
                // An empty method gives status 0.
                Assert.Equal(0, Api(overlay, "", "/api/app/guilds")["status"]);
            }
        }

        [Fact]
        public void LogoutForgetsTheTokenAtOnceAndRevokesIt() {
            string token = Machine.NewToken();
            using (Overlay overlay = new Overlay(s => s.SetToken(token))) {
                overlay.Send(new { type = "logout" });
                // This is sent without Sync because messages are handled in order, so the init
                // reply already reflects the logout.
                overlay.Send(new { type = "ready" });
                Assert.Equal(false, overlay.Next("init")["loggedIn"]);
                Assert.Null(overlay.Saved.GetToken());
                // Revocation on the service can lag the local forget, so the old token is polled
                // until it gets 401.
                Assert.True(Overlay.Wait(() => Machine.Get(Machine.BaseUrl + "/api/app/guilds", token).Status == 401, 5));
            }
        }

        [Fact]
        public void UpdateIsAnnouncedOnceCheckedThenStartedAndTheFormCloses() {
            // Removing the mark first means that its later presence proves the setup program ran.
            File.Delete(Machine.ReleaseMark);
            byte[] setup = File.ReadAllBytes(Machine.ReleaseFile);
            using (Overlay overlay = new Overlay()) {
                overlay.Send(new { type = "ready" });
                Assert.Equal("9.9.9", overlay.Next("update-available")["version"]);
                // Corrupting the release makes this install fail, and the finally block restores
                // the bytes.
                File.WriteAllBytes(Machine.ReleaseFile, new byte[] { 1, 2, 3 });
                try {
                    overlay.Send(new { type = "update-install" });
                    Assert.Equal("9.9.9", overlay.Next("update-installing")["version"]);
                    Assert.NotNull(overlay.Next("update-failed"));
                } finally {
                    File.WriteAllBytes(Machine.ReleaseFile, setup);
                }
                // A failed install leaves no downloaded setup.exe in the update folder.
                Assert.False(File.Exists(Path.Combine(overlay.Data, "BotamiOverlay", "update", "setup.exe")));
                Thread.Sleep(16000);    // one more check round
                overlay.Send(new { type = "ready" });
                // init arrives before any update-available, so the version is not announced again.
                Assert.Equal("init", overlay.Next("update-available", "init")["type"]);

                overlay.Send(new { type = "update-install" });
                // With the good file restored, installing closes the form and runs setup, which
                // writes the mark.
                Assert.True(Overlay.Wait(() => overlay.Closed));
                Assert.True(Overlay.Wait(() => File.Exists(Machine.ReleaseMark)));
            }
        }
    }
}

/*
 * Starts the form with seeded settings and checks the window, the page files it serves, and the
 * init reply to the page's ready message.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace BotamiOverlay.Tests {
    public class WindowTests {
        [Fact]
        public void StartsInSavedModeAndBoundsAndServesThePage() {
            using (Overlay overlay = new Overlay(s => { s.Mode = "mini"; s.MiniBounds = new[] { 100, 50, 300, 60 }; })) {
                // The seeded mini bounds become the form's bounds unchanged.
                Assert.Equal(new Rectangle(100, 50, 300, 60), overlay.Bounds);
                Assert.True(overlay.OnUi(() => overlay.Form.TopMost));
                var index = Machine.Get(overlay.Address + "/index.html", null);
                Assert.Equal((200, "text/html; charset=utf-8"), (index.Status, index.Type));
                foreach (var file in new[] { ("app.css", "text/css; charset=utf-8"), ("app.js", "text/javascript; charset=utf-8"), ("alert.wav", "audio/wav") }) {
                    // Each file must be referenced by its quoted name in index.html and served
                    // with its own content type.
                    Assert.Contains("\"" + file.Item1 + "\"", index.Body);
                    var served = Machine.Get(overlay.Address + "/" + file.Item1, null);
                    Assert.Equal((200, file.Item2), (served.Status, served.Type));
                }
                // Unknown files give 404.
                Assert.Equal(404, Machine.Get(overlay.Address + "/missing.js", null).Status);
            }
        }

        [Fact]
        public void ReadyGetsInitWithClampedSettings() {
            using (Overlay overlay = new Overlay(s => { s.MiniCount = 12; s.AlertMinutes = -1; s.Opacity = 0.5; })) {
                overlay.Send(new { type = "ready" });
                Dictionary<string, object> init = overlay.Next("init");
                Dictionary<string, object> settings = (Dictionary<string, object>)init["settings"];
                // A count of 12 mini timers is clamped to 8, and an alert lead of -1 minutes
                // becomes 5.
                Assert.Equal(8, settings["miniCount"]);
                Assert.Equal(5, settings["alertMinutes"]);
                // JavaScriptSerializer reads non-integer numbers as decimal, hence 0.5m.
                Assert.Equal(0.5m, settings["opacity"]);
                Assert.Equal(true, init["hotkeysOk"]);
                Assert.Equal(false, init["loggedIn"]);
                // No mode was seeded, so the default full is reported.
                Assert.Equal("full", init["mode"]);
                Assert.Equal("1.0.0", init["version"]);
                // baseUrl is the address that Machine put in BOTAMI_BASE_URL.
                Assert.Equal(Machine.BaseUrl, init["baseUrl"]);
            }
        }
    }
}

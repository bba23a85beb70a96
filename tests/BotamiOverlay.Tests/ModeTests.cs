/*
 * Checks the form's window behaviour through Overlay. This covers clamping and saving a setting
 * across a restart, switching between full and mini mode with separate saved bounds, and the
 * hotkeys that the tests expect to switch mode (1), lock (2) and hide (3). It also covers sizing
 * the mini window to its content, the fallback for off-screen bounds, hotkey release on close, and
 * the prompt shown when no browser runtime is found. Persisted values are read back through
 * Overlay.Saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BotamiOverlay.Tests {
    public class ModeTests {
        [Fact]
        public void SettingIsClampedSavedAndSentAfterRestart() {
            string data;
            using (Overlay overlay = new Overlay()) {
                // The data is kept so the second Overlay starts from the same settings, which
                // amounts to a restart.
                data = overlay.Data;
                // The value 0.2 lies below the range the test expects, so it must be raised and
                // saved as 0.35.
                overlay.Send(new { type = "setting", key = "opacity", value = 0.2 });
                overlay.Sync();
                Assert.Equal(0.35, overlay.Saved.Opacity);
                string file = Path.Combine(AppSettings.Folder, "settings.json");
                string saved = overlay.OnUi(() => File.ReadAllText(file));
                // An unknown key must leave the settings file byte-for-byte unchanged.
                overlay.Send(new { type = "setting", key = "colour", value = "red" });
                overlay.Sync();
                Assert.Equal(saved, overlay.OnUi(() => File.ReadAllText(file)));
            }
            using (Overlay overlay = new Overlay(data: data)) {
                overlay.Send(new { type = "ready" });
                Assert.Equal(0.35m, ((Dictionary<string, object>)overlay.Next("init")["settings"])["opacity"]);
            }
        }

        [Fact]
        public void ModeSwitchKeepsBoundsPerModeAndIgnoresSameOrInvalidMode() {
            // Only the mini bounds are preset. The full bounds are whatever the form starts with,
            // and they are captured as full.
            using (Overlay overlay = new Overlay(s => s.MiniBounds = new[] { 100, 50, 300, 60 })) {
                Rectangle full = overlay.Bounds;
                overlay.Send(new { type = "mode", mode = "mini" });
                Assert.Equal("mini", overlay.Next("mode")["mode"]);
                Assert.Equal(new Rectangle(100, 50, 300, 60), overlay.Bounds);
                Assert.True(overlay.OnUi(() => overlay.Form.TopMost));
                // Switching away from full must save the full rectangle.
                Assert.Equal(new[] { full.X, full.Y, full.Width, full.Height }, overlay.Saved.FullBounds);

                overlay.Hotkey(1);
                Assert.Equal("full", overlay.Next("mode")["mode"]);
                Assert.Equal(full, overlay.Bounds);

                overlay.Send(new { type = "mode", mode = "full" });
                overlay.Send(new { type = "mode", mode = "tiny" });
                overlay.Send(new { type = "ready" });
                // Neither a repeat of the current mode nor the unknown "tiny" may produce a mode
                // message. So the first of mode or init to arrive must be the init answering
                // ready.
                Assert.Equal("init", overlay.Next("mode", "init")["type"]);
            }
        }

        [Fact]
        public void LockHotkeySavesAndMakesOnlyMiniClickThrough() {
            using (Overlay overlay = new Overlay()) {
                // The mask 0x80020 keeps the layered (0x80000) and transparent (0x20) bits of the
                // extended style.
                Func<int> exStyle = () => overlay.OnUi(() => User32.GetWindowLong(overlay.Form.Handle, -20)) & 0x80020;
                overlay.Hotkey(2);
                Assert.Equal(true, overlay.Next("lock")["locked"]);
                Assert.True(overlay.Saved.MiniLocked);
                // While locked in full mode neither bit may be set. Only after switching to mini
                // must both be set.
                Assert.Equal(0, exStyle());
                overlay.Send(new { type = "mode", mode = "mini" });
                overlay.Next("mode");
                Assert.Equal(0x80020, exStyle());
            }
        }

        [Fact]
        public void HideHotkeyHidesThenShows() {
            using (Overlay overlay = new Overlay()) {
                overlay.Hotkey(3);
                Assert.False(overlay.OnUi(() => overlay.Form.Visible));
                overlay.Hotkey(3);
                Assert.True(overlay.OnUi(() => overlay.Form.Visible));
            }
        }

        [Fact]
        public void MiniSizeFitsContentKeepingTheUserScale() {
            // 300 x 40 CSS pixels at dpr 1.25 is 379 x 56 with shadow room; the window is twice as wide.
            using (Overlay overlay = new Overlay(s => { s.Mode = "mini"; s.MiniBounds = new[] { 100, 50, 758, 100 }; })) {
                overlay.Send(new { type = "mini-size", width = 300, height = 40, dpr = 1.25 });
                overlay.Sync();
                // The content box is 379 x 56. The window keeps its twofold scale, giving 758 x
                // 112, and the maximum is three times the content: 1137 x 168.
                Assert.Equal(new Size(758, 112), overlay.Bounds.Size);
                Assert.Equal(new Size(322, 48), overlay.OnUi(() => overlay.Form.MinimumSize));
                Assert.Equal(new Size(1137, 168), overlay.OnUi(() => overlay.Form.MaximumSize));
            }
        }

        [Fact]
        public void BoundsAreSavedAfterMovingAndOffScreenBoundsFallBack() {
            using (Overlay overlay = new Overlay(s => s.FullBounds = new[] { 5000, 100, 800, 700 })) {
                Rectangle work = overlay.OnUi(() => Screen.PrimaryScreen.WorkingArea);
                // The test expects an x of 5000 to lie off every screen and fall back to 720 x
                // 640, centred in the working area. For a 1920 x 1040 area at the origin, that is
                // (600, 200).
                Assert.Equal(new Rectangle(work.Left + (work.Width - 720) / 2, work.Top + (work.Height - 640) / 2, 720, 640), overlay.Bounds);
                overlay.OnUi(() => overlay.Form.Location = new Point(30, 40));
                // Saving after a move is not immediate, so the test polls before checking the
                // saved rectangle.
                Assert.True(Overlay.Wait(() => overlay.Saved.FullBounds?[0] == 30, 5));
                Assert.Equal(new[] { 30, 40, 720, 640 }, overlay.Saved.FullBounds);
            }
        }

        [Fact]
        public void CloseSavesBoundsAndReleasesHotkeys() {
            using (Overlay overlay = new Overlay()) {
                overlay.OnUi(() => overlay.Form.Location = new Point(70, 80));
                overlay.Send(new { type = "close" });
                Assert.True(Overlay.Wait(() => overlay.Closed));
                Assert.Equal(new[] { 70, 80 }, overlay.Saved.FullBounds.Take(2));
                // Modifiers 0x6 are Ctrl+Shift and 0x42 is the B key. Registering succeeds only if
                // no window still holds that combination, and it is unregistered at once so later
                // tests find it free.
                Assert.True(User32.RegisterHotKey(IntPtr.Zero, 9, 0x6, 0x42));
                User32.UnregisterHotKey(IntPtr.Zero, 9);
            }
        }

        [Fact]
        public void MissingRuntimeOffersTheDownloadThenCloses() {
            // When CreateAsync gets no folder argument, the stub searches only this fresh folder.
            // Finding no chromium there, it throws the runtime-not-found exception.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Machine.NewFolder());
            Environment.SetEnvironmentVariable("BROWSER_IDLE", "1");
            File.Delete(Machine.Opened);
            try {
                using (Overlay overlay = new Overlay(page: false)) {
                    Form box = null;
                    // The first open form other than the overlay is taken to be the prompt.
                    // Answering Yes must close the overlay and open the runtime download address.
                    Assert.True(Overlay.Wait(() => overlay.Form != null && overlay.Form.IsHandleCreated
                        && (box = overlay.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != overlay.Form))) != null));
                    overlay.OnUi(() => box.DialogResult = DialogResult.Yes);
                    Assert.True(Overlay.Wait(() => overlay.Closed));
                    Assert.True(Overlay.Wait(() => Machine.OpenedAddresses().Contains("https://go.microsoft.com/fwlink/p/?LinkId=2124703")));
                }
            } finally {
                // The variable is restored to Machine.Bin rather than cleared, so later tests can
                // find the browser again.
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Machine.Bin);
                Environment.SetEnvironmentVariable("BROWSER_IDLE", null);
            }
        }
    }
}

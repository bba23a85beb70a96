/*
 * Drives real mouse input with xdotool while the page asks the form for an edge resize, then
 * checks the window bounds as the pointer moves. Each test seeds saved bounds, presses the button,
 * sends the resize message and calls Sync so the form has taken it before the pointer moves. The
 * button is released in a finally block so a failed assert does not leave it held for later tests.
 */
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace BotamiOverlay.Tests {
    public class MoveTests {
        static void Mouse(string args) {
            Process.Start("xdotool", args).WaitForExit();
        }

        [Fact]
        public void EdgeResizeFollowsTheMouseDownToTheMinimum() {
            using (Overlay overlay = new Overlay(s => s.FullBounds = new[] { 100, 100, 720, 640 })) {
                Mouse("mousemove 800 700 mousedown 1");
                try {
                    overlay.Send(new { type = "resize", edge = "br" });
                    overlay.Sync();
                    // Moving 50 right and 60 down from the press grows 720x640 to 770x700.
                    Mouse("mousemove 850 760");
                    Assert.True(Overlay.Wait(() => overlay.Bounds == new Rectangle(100, 100, 770, 700), 5), overlay.Bounds.ToString());
                    // Dragging far up-left would shrink past zero, but the size stops at 460x320.
                    Mouse("mousemove 100 100");
                    Assert.True(Overlay.Wait(() => overlay.Bounds == new Rectangle(100, 100, 460, 320), 5), overlay.Bounds.ToString());
                } finally {
                    Mouse("mouseup 1");
                }
                // After release, the width saved to settings is the clamped 460.
                Assert.True(Overlay.Wait(() => overlay.Saved.FullBounds?[2] == 460, 5));
            }
        }

        [Fact]
        public void MiniResizeScalesUniformlyUpToThreeTimesTheContent() {
            using (Overlay overlay = new Overlay(s => { s.Mode = "mini"; s.MiniBounds = new[] { 100, 100, 379, 56 }; })) {
                overlay.Send(new { type = "mini-size", width = 300, height = 40, dpr = 1.25 });
                Mouse("mousemove 470 150 mousedown 1");
                try {
                    overlay.Send(new { type = "resize", edge = "r" });
                    overlay.Sync();
                    // Moving 379 pixels right doubles the width from 379 to 758, and the height
                    // follows from 56 to 112 in the same ratio.
                    Mouse("mousemove 849 150");
                    Assert.True(Overlay.Wait(() => overlay.Bounds == new Rectangle(100, 100, 758, 112), 5), overlay.Bounds.ToString());
                    // Further right, the size stops at 1137x168, three times the starting size.
                    Mouse("mousemove 1500 150");
                    Assert.True(Overlay.Wait(() => overlay.Bounds == new Rectangle(100, 100, 1137, 168), 5), overlay.Bounds.ToString());
                } finally {
                    Mouse("mouseup 1");
                }
            }
        }
    }
}

/*
 * Stand-in for Control.DeviceDpi, which Mono's Windows Forms lacks; built only off Windows. The
 * form's Graphics gives the screen's DPI instead.
 */
using System.Drawing;

namespace BotamiOverlay {
    public partial class MainForm {
        new int DeviceDpi {
            get {
                using (Graphics graphics = CreateGraphics()) {
                    return (int)graphics.DpiX;
                }
            }
        }
    }
}

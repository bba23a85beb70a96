using System;
using System.Diagnostics;

namespace BotamiOverlay {
    static class Shell {
        /// <summary>
        /// Opens an address in the system browser: through the shell on Windows, with xdg-open
        /// elsewhere, since Mono's shell execute opens nothing there.
        /// </summary>
        public static void Open(string url) {
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
                : new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }
}

/*
 * The Win32 calls MainForm makes: global hotkeys, the system move loop, DWM glass and the
 * click-through extended styles.
 */
using System;
using System.Runtime.InteropServices;

namespace BotamiOverlay {
    static class Native {
        public const int WM_HOTKEY = 0x0312, HTCAPTION = 2;
        public const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4;
        const int GWL_EXSTYLE = -20, WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, LWA_ALPHA = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        struct Margins { public int Left, Right, Top, Bottom; }

        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint key, byte alpha, uint flags);
        [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref Margins margins);

        /// <summary>Margins of -1 spread the DWM frame over the whole client area; 0 removes it.</summary>
        public static void SetGlass(IntPtr hWnd, bool on) {
            int m = on ? -1 : 0;
            Margins margins = new Margins { Left = m, Right = m, Top = m, Bottom = m };
            DwmExtendFrameIntoClientArea(hWnd, ref margins);
        }

        /// <summary>A layered, transparent window lets clicks through; it is kept fully opaque.</summary>
        public static void SetClickThrough(IntPtr hWnd, bool on) {
            int style = GetWindowLong(hWnd, GWL_EXSTYLE);
            style = on ? style | WS_EX_LAYERED | WS_EX_TRANSPARENT : style & ~(WS_EX_LAYERED | WS_EX_TRANSPARENT);
            SetWindowLong(hWnd, GWL_EXSTYLE, style);
            if (on) SetLayeredWindowAttributes(hWnd, 0, 255, LWA_ALPHA);
        }
    }
}

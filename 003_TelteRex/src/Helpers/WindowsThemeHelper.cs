using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelteRex.Helpers
{
    /// <summary>Switches a window's Windows title bar between the light and dark system look.</summary>
    public static class WindowsThemeHelper
    {
        // Windows 10 20H1 and later read attribute 20; earlier Windows 10 builds read 19.
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeBefore20H1 = 19;

        public static void SetTitleBarTheme(Window window, bool isDarkMode)
        {
            // A window without a native handle yet has no title bar to change.
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;
            int value = isDarkMode ? 1 : 0;
            try
            {
                if (DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int)) != 0)
                    DwmSetWindowAttribute(handle, DwmUseImmersiveDarkModeBefore20H1, ref value, sizeof(int));
            }
            catch (DllNotFoundException)
            {
                // Without the desktop window manager the title bar keeps its system look.
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    }
}

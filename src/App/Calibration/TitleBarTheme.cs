/*
 * Gives WPF windows a dark title bar through the Desktop Window Manager. If a window has no native
 * handle yet, the work waits for SourceInitialized. Once a handle exists, immersive dark mode is
 * switched on and the caption is set to a fixed colour.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace App.Calibration
{
    public static class TitleBarTheme
    {
        private const int DwmwaUseImmersiveDarkModeLegacy = 19;

        private const int DwmwaUseImmersiveDarkMode = 20;

        private const int DwmwaCaptionColor = 35;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        public static void ApplyDarkTitleBar(Window window)
        {
            if (window == null)
                return;

            var interop = new WindowInteropHelper(window);
            if (interop.Handle != IntPtr.Zero)
            {
                ApplyToHandle(interop.Handle);
                return;
            }

            // Before the native window exists, Handle is zero, as when this is called ahead of
            // InitializeComponent, so the helper is read again once SourceInitialized has created
            // it.
            window.SourceInitialized += (_, _) => ApplyToHandle(interop.Handle);
        }

        private static void ApplyToHandle(nint hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return;

            try
            {
                int enabled = 1;
                // A nonzero HRESULT from attribute 20 means the system rejected it, so the older
                // attribute 19 is tried with the same value.
                if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, 4) != 0)
                    DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref enabled, 4);

                int captionColor = 0x1B1716;
                DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref captionColor, 4);
            }
            catch
            {
            }
        }
    }
}

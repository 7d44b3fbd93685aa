using System;
using System.Runtime.InteropServices;
using App2;

namespace App.Calibration
{
    /// <summary>
    /// Physical panel description. The defaults equal the fallback DisplayMetrics uses when GDI
    /// reports no usable size.
    /// </summary>
    public class ScreenInfo
    {
        // Panel width in millimetres
        public double WidthMm { get; set; } = 345;
        // Panel height in millimetres
        public double HeightMm { get; set; } = 194;
        // Diagonal in inches
        public double DiagonalInches { get; set; } = 15.6;
        // Native pixel dimensions
        public int PixelWidth  { get; set; } = 1920;
        public int PixelHeight { get; set; } = 1080;
        // Logical DPI of the panel
        public int Dpi { get; set; } = 96;

        /// <summary>
        /// Built from string-table fragments. The numeric format strings for DiagonalInches and the
        /// millimetre values come from the table too.
        /// </summary>
        public string Summary => $"{DiagonalInches.ToString(StringTable.GetString14())}{StringTable.GetString209()}{WidthMm.ToString(StringTable.GetString57())}{StringTable.GetString210()}{HeightMm.ToString(StringTable.GetString57())}{StringTable.GetString211()}{PixelWidth}{StringTable.GetString212()}{PixelHeight}{StringTable.GetString67()}";
    }

    /// <summary>
    /// Reads the whole-screen device context once per process and keeps the result.
    /// </summary>
    public static class DisplayMetrics
    {
        /// <summary>
        /// Set on the first call, by a successful read or by the fallback, and never refreshed.
        /// Later display changes are not picked up.
        /// </summary>
        private static ScreenInfo? cached;

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        private const int HorzSize = 4;   // HORZSIZE
        private const int VertSize = 6;   // VERTSIZE
        private const int HorzRes = 8;    // HORZRES
        private const int VertRes = 10;   // VERTRES
        private const int LogPixelsX = 88; // LOGPIXELSX

        public static ScreenInfo ReadScreenInfo()
        {
            // The fallback is cached as well, so a failed first read is never retried.
            if (cached != null) return cached;

            try
            {
                var hdc = GetDC(IntPtr.Zero);
                if (hdc != IntPtr.Zero)
                {
                    // HORZSIZE and VERTSIZE are millimetres, HORZRES and VERTRES are pixels, and
                    // LOGPIXELSX is logical DPI.
                    int width  = GetDeviceCaps(hdc, HorzSize);
                    int height = GetDeviceCaps(hdc, VertSize);
                    int px     = GetDeviceCaps(hdc, HorzRes);
                    int py     = GetDeviceCaps(hdc, VertRes);
                    int dpi    = GetDeviceCaps(hdc, LogPixelsX);
                    // Released before the size check, so the DC is freed whether the measured or
                    // the default panel is used.
                    ReleaseDC(IntPtr.Zero, hdc);

                    // Sizes of 50 mm or less count as unreported and fall through to the default
                    // 15.6" panel.
                    if (width > 50 && height > 50)
                    {
                        // Diagonal in inches from millimetres. For 345 x 194: sqrt(119025 + 37636)
                        // = 395.8 mm, and 395.8 / 25.4 = 15.6.
                        double diag = Math.Sqrt(width * width + height * height) / 25.4;
                        // A zero or negative DPI reading is replaced with 96.
                        cached = new ScreenInfo { WidthMm=width, HeightMm=height, DiagonalInches=Math.Round(diag, 1),
                                          PixelWidth=px, PixelHeight=py, Dpi=dpi > 0 ? dpi : 96 };
                        return cached;
                    }
                }
            }
            catch { /* gdi unavailable, fall back */ }

            // sensible fallback: 15.6" 16:9 panel
            cached = new ScreenInfo { WidthMm = 345, HeightMm = 194, DiagonalInches = 15.6, PixelWidth = 1920, PixelHeight = 1080, Dpi = 96 };
            return cached;
        }

        /// <summary>
        /// Convert the viewing distance + the panel geometry into
        /// sensible default angular limits, so they adapt to the panel size.
        ///
        /// outer = half-width angle plus the margin, clamped to 18..38.
        /// inner = negative of the full-height angle plus the margin and 10, clamped to 22..40.
        /// side  = symmetric cone from the margin plus 4, clamped to 12..20.
        /// </summary>
        public static (double outer, double inner, double side) ComputeViewingAngles(double widthMm, double heightMm, double distanceMm, double margin = 14.0)
        {
            // Clamped to 400..4500 mm first, so a zero or negative distance cannot push the angles
            // to 90°.
            double distMm = Math.Clamp(distanceMm, 400, 4500);

            double aDown = Math.Atan2(widthMm / 2.0, distMm)  * 180.0 / Math.PI; // ~ half-width angle
            double aUp   = Math.Atan2(heightMm,   distMm)     * 180.0 / Math.PI; // ~ full-height angle

            // Example with 345 x 194 mm at 600 mm and margin 14: atan(172.5/600) = 16.0°, so outer
            // = 30.0.
            double outer  = Math.Clamp(Math.Round(aDown + margin,       1), 18, 38);
            // Same example: atan(194/600) = 17.9°, and 17.9 + 24 = 41.9 clamps to 40, giving -40.
            // The sign is applied after clamping, so inner always lies in -40..-22.
            double inner  = -Math.Clamp(Math.Round(aUp + margin + 10.0, 1), 22, 40);
            // Independent of panel and distance. With the default margin of 14 this is always 18.
            double side   = Math.Clamp(Math.Round(margin + 4.0,        1), 12, 20);

            return (outer, inner, side);
        }
    }
}

// Stand-in for the OpenCvSharp4.WpfExtensions package, which no registry here serves:
// a small working replacement of the one member this program calls.
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        /// <summary>
        /// Copies the pixels of an 8-bit Mat with 1, 3 or 4 channels (Gray8, Bgr24, Bgra32) into a BitmapSource.
        /// </summary>
        public static BitmapSource ToBitmapSource(Mat src)
        {
            if (src == null || src.Empty())
                throw new ArgumentException("The Mat is empty.", nameof(src));
            if (src.Depth() != MatType.CV_8U)
                throw new ArgumentException("Only 8-bit Mats are supported.", nameof(src));

            PixelFormat format = src.Channels() switch
            {
                1 => PixelFormats.Gray8,
                3 => PixelFormats.Bgr24,
                4 => PixelFormats.Bgra32,
                _ => throw new ArgumentException("Only 1, 3 or 4 channels are supported.", nameof(src))
            };

            int rowBytes = src.Cols * src.Channels();
            var pixels = new byte[rowBytes * src.Rows];
            for (int y = 0; y < src.Rows; y++)
                Marshal.Copy(src.Ptr(y), pixels, y * rowBytes, rowBytes);

            return BitmapSource.Create(src.Cols, src.Rows, 96, 96, format, null, pixels, rowBytes);
        }
    }
}

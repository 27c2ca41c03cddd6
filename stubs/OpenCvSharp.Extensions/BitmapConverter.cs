// Stand-in for the OpenCvSharp4.Extensions package (not served here; written from BelreVex's
// callers, not the maker's code): Bitmap <-> Mat by copying 8-bit BGR pixel rows with OpenCvSharp.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>Gives a CV_8UC3 BGR Mat; bitmaps of other pixel formats are drawn into a 24-bit copy first.</summary>
        public static Mat ToMat(Bitmap src)
        {
            if (src == null) throw new ArgumentNullException("src");
            int w = src.Width, h = src.Height;
            Bitmap bmp = src;
            if (src.PixelFormat != PixelFormat.Format24bppRgb)
            {
                bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, new Rectangle(0, 0, w, h));
            }
            var mat = new Mat(h, w, MatType.CV_8UC3);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[w * 3];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, mat.Ptr(y), row.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
                if (!ReferenceEquals(bmp, src)) bmp.Dispose();
            }
            return mat;
        }

        /// <summary>Gives a 24-bit Bitmap; gray or BGRA Mats are converted to BGR, other depths scaled to 8 bit.</summary>
        public static Bitmap ToBitmap(Mat src)
        {
            if (src == null) throw new ArgumentNullException("src");
            Mat bgr = src;
            if (bgr.Depth() != MatType.CV_8U)
            {
                var tmp = new Mat();
                bgr.ConvertTo(tmp, MatType.CV_8U);
                bgr = tmp;
            }
            if (bgr.Channels() != 3)
            {
                var tmp = new Mat();
                Cv2.CvtColor(bgr, tmp, bgr.Channels() == 1 ? ColorConversionCodes.GRAY2BGR : ColorConversionCodes.BGRA2BGR);
                if (!ReferenceEquals(bgr, src)) bgr.Dispose();
                bgr = tmp;
            }
            try
            {
                int w = bgr.Cols, h = bgr.Rows;
                var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var row = new byte[w * 3];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(bgr.Ptr(y), row, 0, row.Length);
                        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                    }
                }
                finally { bmp.UnlockBits(data); }
                return bmp;
            }
            finally
            {
                if (!ReferenceEquals(bgr, src)) bgr.Dispose();
            }
        }
    }
}

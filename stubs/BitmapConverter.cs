// Stand-in for OpenCvSharp4.Extensions, which no registry here serves: BitmapConverter.ToMat and the
// Mat.ToBitmap extension, copying the pixels of 8-bit 3- and 4-channel images row by row.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        // 24 bpp gives CV_8UC3; every other format is read as 32 bpp ARGB and gives CV_8UC4.
        public static Mat ToMat(this Bitmap src)
        {
            bool threeChannels = src.PixelFormat == PixelFormat.Format24bppRgb;
            Mat mat = new Mat(src.Height, src.Width, threeChannels ? MatType.CV_8UC3 : MatType.CV_8UC4);
            Copy(src, threeChannels ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb, ImageLockMode.ReadOnly, mat, true);
            return mat;
        }

        public static Bitmap ToBitmap(this Mat src)
        {
            PixelFormat format;
            if (src.Type() == MatType.CV_8UC3) format = PixelFormat.Format24bppRgb;
            else if (src.Type() == MatType.CV_8UC4) format = PixelFormat.Format32bppArgb;
            else throw new NotSupportedException("ToBitmap supports 8-bit 3- and 4-channel images, not " + src.Type());

            Bitmap bitmap = new Bitmap(src.Width, src.Height, format);
            Copy(bitmap, format, ImageLockMode.WriteOnly, src, false);
            return bitmap;
        }

        static void Copy(Bitmap bitmap, PixelFormat format, ImageLockMode mode, Mat mat, bool toMat)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, format);
            try
            {
                int rowBytes = bitmap.Width * (format == PixelFormat.Format24bppRgb ? 3 : 4);
                byte[] row = new byte[rowBytes];
                long step = mat.Step();
                for (int y = 0; y < bitmap.Height; y++)
                {
                    IntPtr bitmapRow = data.Scan0 + y * data.Stride;
                    IntPtr matRow = new IntPtr(mat.Data.ToInt64() + y * step);
                    Marshal.Copy(toMat ? bitmapRow : matRow, row, 0, rowBytes);
                    Marshal.Copy(row, 0, toMat ? matRow : bitmapRow, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}

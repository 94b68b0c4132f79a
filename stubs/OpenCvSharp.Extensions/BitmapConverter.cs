// Stand-in for OpenCvSharp.Extensions' BitmapConverter (the package OpenCvSharp4.Extensions is not
// served): Bitmap to Mat and back for the pixel formats that the library's files meet.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>8 bpp indexed to CV_8UC1, 24 bpp to CV_8UC3, 32 bpp to CV_8UC4.</summary>
        public static Mat ToMat(this Bitmap bitmap)
        {
            MatType type;
            switch (bitmap.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed: type = MatType.CV_8UC1; break;
                case PixelFormat.Format24bppRgb: type = MatType.CV_8UC3; break;
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppPArgb: type = MatType.CV_8UC4; break;
                // Format1bppIndexed throws here, while OpenCvSharp's converter turns it into
                // CV_8UC1.
                default: throw new NotSupportedException("Bitmaps of " + bitmap.PixelFormat + " are not supported.");
            }
            var mat = new Mat(bitmap.Height, bitmap.Width, type);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                long rowBytes = bitmap.Width * mat.ElemSize();
                for (int y = 0; y < bitmap.Height; y++)
                    unsafe { Buffer.MemoryCopy((byte*)data.Scan0 + (long)y * data.Stride, (void*)mat.Ptr(y), rowBytes, rowBytes); }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return mat;
        }

        /// <summary>CV_8UC1 to 8 bpp indexed with a gray palette, CV_8UC3 to 24 bpp.</summary>
        public static Bitmap ToBitmap(this Mat mat)
        {
            PixelFormat format;
            if (mat.Type() == MatType.CV_8UC1) format = PixelFormat.Format8bppIndexed;
            else if (mat.Type() == MatType.CV_8UC3) format = PixelFormat.Format24bppRgb;
            else throw new NotSupportedException("Mats of " + mat.Type() + " are not supported.");
            int width = mat.Width, height = mat.Height;
            var bitmap = new Bitmap(width, height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            try
            {
                long rowBytes = width * mat.ElemSize();
                for (int y = 0; y < height; y++)
                    unsafe { Buffer.MemoryCopy((void*)mat.Ptr(y), (byte*)data.Scan0 + (long)y * data.Stride, data.Stride, rowBytes); }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}

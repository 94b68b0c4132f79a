/*
 * Builds small synthetic RawImages for the tests and reads or writes their pixels as doubles,
 * whatever the encoding. Texture adds up Gaussian spots in a double buffer and then maps the sum
 * to 8-bit values. Make calls Set once per pixel. Set and Get choose float, 16-bit or byte access
 * from the image descriptor. Sharpness reads every pixel through Get, so each read opens and
 * disposes its own access object.
 */
using System;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Tests
{
    /// <summary>Synthetic test images.</summary>
    static class Synthetic
    {
        /// <summary>An 8-bit texture of random soft spots, its content moved right by dx and down by dy.</summary>
        public static RawImage Texture(int width, int height, double dx, double dy, int seed = 1)
        {
            // The spot count depends only on width and height, so the same seed yields the same
            // random sequence and spots. Two calls that differ only in dx and dy therefore give
            // the same texture shifted.
            var random = new Random(seed);
            // One spot per 40 pixels: 64x64 gives 4096/40 = 102. Below 40 pixels there are no
            // spots, and every pixel stays at 128.
            int spots = width * height / 40;
            var spotX = new double[spots];
            var spotY = new double[spots];
            var spotValue = new double[spots];
            for (int i = 0; i < spots; i++)
            {
                // Spots are spread 10 pixels beyond each edge, so the borders also get content
                // from spots outside the frame.
                spotX[i] = random.NextDouble() * (width + 20) - 10 + dx;
                spotY[i] = random.NextDouble() * (height + 20) - 10 + dy;
                // Spot amplitudes lie in [-1, 1), so spots can darken as well as brighten.
                spotValue[i] = random.NextDouble() * 2 - 1;
            }
            var sum = new double[height, width];
            // Each spot only touches a 13x13 window around its truncated centre, clipped to the
            // image. With sigma 2, the Gaussian at distance 6 is exp(-36/8), about 0.011, so what
            // is cut off is small.
            for (int i = 0; i < spots; i++)
                for (int y = Math.Max(0, (int)spotY[i] - 6); y < Math.Min(height, (int)spotY[i] + 7); y++)
                    for (int x = Math.Max(0, (int)spotX[i] - 6); x < Math.Min(width, (int)spotX[i] + 7); x++)
                    {
                        double u = x - spotX[i], v = y - spotY[i];
                        // The denominator is 2*sigma^2 = 8, and a pixel exactly at a spot centre
                        // receives the spot's full value.
                        sum[y, x] += spotValue[i] * Math.Exp(-(u * u + v * v) / (2 * 2.0 * 2.0));
                    }
            var image = new RawImage(width, height, RawImage.Encoding.Uint, 8);
            // Pixels are 128 + 60*sum, rounded and clamped to [0, 255]; for example, a sum of 0.5
            // gives 158, and a sum of -3 clamps to 0.
            using (var pixels = image.GetWriteAccess<byte>())
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y, x] = (byte)Math.Max(0, Math.Min(255, Math.Round(128 + 60 * sum[y, x])));
            return image;
        }
    
        /// <summary>An image whose pixel (x, y) holds value(x, y), rounded and clipped for integer encodings.</summary>
        public static RawImage Make(int width, int height, Func<int, int, double> value, int bits = 8, RawImage.Encoding encoding = RawImage.Encoding.Uint)
        {
            var image = new RawImage(width, height, encoding, bits);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Set(image, x, y, value(x, y));
            return image;
        }

        /// <summary>
        /// Integer encodings are rounded and clamped to [0, 2^bits - 1] (255 for 8 bits, 65535 for
        /// 16). Float values are stored unclipped. Any non-float image whose bit depth is not 16 is
        /// written as bytes.
        /// </summary>
        public static void Set(RawImage image, int x, int y, double value)
        {
            double max = Math.Pow(2, image.Descriptor.Bits) - 1;
            if (image.Descriptor.Encoding == RawImage.Encoding.Float)
                using (var pixels = image.GetWriteAccess<float>()) pixels[y, x] = (float)value;
            else if (image.Descriptor.Bits == 16)
                using (var pixels = image.GetWriteAccess<ushort>()) pixels[y, x] = (ushort)Math.Max(0, Math.Min(max, Math.Round(value)));
            else
                using (var pixels = image.GetWriteAccess<byte>()) pixels[y, x] = (byte)Math.Max(0, Math.Min(max, Math.Round(value)));
        }

        /// <summary>
        /// Mirrors Set's dispatch and returns raw stored units, not values normalised to a range.
        /// </summary>
        public static double Get(RawImage image, int x, int y)
        {
            if (image.Descriptor.Encoding == RawImage.Encoding.Float)
                using (var pixels = image.GetReadAccess<float>()) return pixels[y, x];
            if (image.Descriptor.Bits == 16)
                using (var pixels = image.GetReadAccess<ushort>()) return pixels[y, x];
            using (var pixels = image.GetReadAccess<byte>()) return pixels[y, x];
        }

        /// <summary>The mean absolute difference of horizontal and vertical neighbours: larger for sharper images.</summary>
        public static double Sharpness(RawImage image)
        {
            double sum = 0;
            // Starting at 1 gives every visited pixel a left and an upper neighbour. The sum is
            // divided by width*height rather than the number of pairs counted, and a uniform image
            // scores 0.
            for (int y = 1; y < image.Size.Height; y++)
                for (int x = 1; x < image.Size.Width; x++)
                    sum += Math.Abs(Get(image, x, y) - Get(image, x - 1, y)) + Math.Abs(Get(image, x, y) - Get(image, x, y - 1));
            return sum / (image.Size.Width * image.Size.Height);
        }
    }
}

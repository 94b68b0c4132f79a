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
            var random = new Random(seed);
            int spots = width * height / 40;
            var spotX = new double[spots];
            var spotY = new double[spots];
            var spotValue = new double[spots];
            for (int i = 0; i < spots; i++)
            {
                spotX[i] = random.NextDouble() * (width + 20) - 10 + dx;
                spotY[i] = random.NextDouble() * (height + 20) - 10 + dy;
                spotValue[i] = random.NextDouble() * 2 - 1;
            }
            var sum = new double[height, width];
            for (int i = 0; i < spots; i++)
                for (int y = Math.Max(0, (int)spotY[i] - 6); y < Math.Min(height, (int)spotY[i] + 7); y++)
                    for (int x = Math.Max(0, (int)spotX[i] - 6); x < Math.Min(width, (int)spotX[i] + 7); x++)
                    {
                        double u = x - spotX[i], v = y - spotY[i];
                        sum[y, x] += spotValue[i] * Math.Exp(-(u * u + v * v) / (2 * 2.0 * 2.0));
                    }
            var image = new RawImage(width, height, RawImage.Encoding.Uint, 8);
            using (var pixels = image.GetWriteAccess<byte>())
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y, x] = (byte)Math.Max(0, Math.Min(255, Math.Round(128 + 60 * sum[y, x])));
            return image;
        }
    }
}

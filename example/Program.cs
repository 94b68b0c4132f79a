/*
 * Builds two 256 by 256 8-bit textures from the same seeded spots, the second with every spot
 * moved by (4.5, -2.25). It then has the shift measurer from ImgProc compare them, and prints the
 * known shift beside the measured one and the measurer's confidence. Both images are disposed when
 * the using block ends.
 */
using System;
using Rendario.ImageProcessing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Example
{
    /// <summary>
    /// Makes a textured image and a copy moved by a known amount, measures the shift between them
    /// and prints it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            const double dx = 4.5, dy = -2.25;
            using (RawImage template = Texture(256, 256, 0, 0))
            using (RawImage moved = Texture(256, 256, dx, dy))
            {
                IImageShiftMeasurement measurer = ImgProc.GetIRawImageProcessing().FeatureAlignment.GetImageShiftMeasurer();
                System.Windows.Point shift = measurer.MeasureImageAlignment(moved, template);
                Console.WriteLine($"Content moved by ({dx}, {dy}) pixels.");
                Console.WriteLine($"Measured shift to line it up again: ({shift.X:F2}, {shift.Y:F2}), confidence {measurer.Confidence:F2}.");
            }
        }

        /// <summary>An 8-bit texture of soft spots, moved right by dx and down by dy.</summary>
        private static RawImage Texture(int width, int height, double dx, double dy)
        {
            // A fixed seed gives each call the same spots in the same order, so the two textures
            // differ only by the shift added to every centre.
            var random = new Random(1);
            var sum = new double[height, width];
            // One spot per 40 pixels, by integer division: 65536 / 40 gives 1638 spots for 256 by
            // 256.
            for (int i = 0; i < width * height / 40; i++)
            {
                double sx = random.NextDouble() * (width + 20) - 10 + dx, sy = random.NextDouble() * (height + 20) - 10 + dy;
                double value = random.NextDouble() * 2 - 1;
                // Each spot is summed only within 6 pixels of its centre's integer part, clipped
                // to the image. exp(-r²/8) is about 0.011 at r = 6, so the cut loses little.
                for (int y = Math.Max(0, (int)sy - 6); y < Math.Min(height, (int)sy + 7); y++)
                    for (int x = Math.Max(0, (int)sx - 6); x < Math.Min(width, (int)sx + 7); x++)
                        sum[y, x] += value * Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / 8.0);
            }
            var image = new RawImage(width, height, RawImage.Encoding.Uint, 8);
            // Sums are mapped around 128 with gain 60 and clamped to 0..255. For example, a sum of
            // 2.5 gives 278, which is stored as 255.
            using (var pixels = image.GetWriteAccess<byte>())
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y, x] = (byte)Math.Max(0, Math.Min(255, Math.Round(128 + 60 * sum[y, x])));
            return image;
        }
    }
}

/*
 * Tests the motion-difference, gradient-trend, Sobel/Scharr and norm operations of the
 * IRawImageProcessing interface. Inputs are built with Synthetic.Make and checked pixel by pixel
 * with Synthetic.Get.
 */
using System;
using System.IO;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class TransformAndMotionTests
    {
        /// <summary>
        /// Calls ImgProc.GetIRawImageProcessing on every use rather than caching the result.
        /// </summary>
        private static IRawImageProcessing Processing => ImgProc.GetIRawImageProcessing();

        [Fact]
        public void DifferenceImageIsCleanedIntoAClosedMask()
        {
            // A bright square with a one-pixel hole moves into an empty scene.
            using (RawImage minuend = Synthetic.Make(64, 64, (x, y) => x >= 20 && x < 40 && y >= 20 && y < 40 && !(x == 30 && y == 30) ? 230 : 30))
            using (RawImage subtrahend = Synthetic.Make(64, 64, (x, y) => 30))
            using (RawImage difference = Processing.MotionDetection.CreateDifferenceImage(minuend, subtrahend))
            {
                // Inside the square the difference is 230 - 30 = 200.
                Assert.Equal(200, Synthetic.Get(difference, 25, 25));
                // The hole pixel matches the background, so its difference is 30 - 30 = 0.
                Assert.Equal(0, Synthetic.Get(difference, 30, 30));
                Assert.Equal(0, Synthetic.Get(difference, 5, 5));
                // With argument 1, cleaning is expected to give a 0/1 mask. The hole is filled,
                // while pixels two columns left of the square and far-away background stay 0.
                using (RawImage cleaned = Processing.MotionDetection.CleanDifferenceImage(difference, 1))
                {
                    Assert.Equal(1, Synthetic.Get(cleaned, 25, 25));
                    Assert.Equal(1, Synthetic.Get(cleaned, 30, 30));
                    Assert.Equal(0, Synthetic.Get(cleaned, 18, 30));
                    Assert.Equal(0, Synthetic.Get(cleaned, 5, 5));
                }
            }
        }

        [Theory]
        [InlineData(8)]
        [InlineData(16)]
        public void GradientTrendCorrectionRemovesARamp(int bits)
        {
            // 257 scales 8-bit values to 16-bit, since 255 * 257 = 65535.
            double unit = bits == 8 ? 1 : 257;
            // The ramp runs from 60 to 187 across the 128 columns, in units of the chosen depth.
            using (RawImage ramp = Synthetic.Make(128, 128, (x, y) => (60 + x) * unit, bits))
            using (RawImage corrected = Processing.RawImageTransform.GradientTrendCorrection(ramp))
            {
                // A removed trend is expected to leave both sample points at mid-scale (127 or
                // 32767), within 3 units.
                double middle = bits == 8 ? 127 : 0x7FFF;
                Assert.Equal(middle, Synthetic.Get(corrected, 40, 64), 3 * unit);
                Assert.Equal(middle, Synthetic.Get(corrected, 90, 64), 3 * unit);
            }
        }

        [Fact]
        public void GradientTrendCorrectionSavesTheTrendAsBmpOnly()
        {
            // A GUID makes the temp file name unique, so parallel runs do not collide.
            string path = Path.Combine(Path.GetTempPath(), "trend-" + Guid.NewGuid() + ".bmp");
            using (RawImage ramp = Synthetic.Make(64, 64, (x, y) => 60 + x))
            using (RawImage floatImage = Synthetic.Make(64, 64, (x, y) => x / 64.0, 32, RawImage.Encoding.Float))
            {
                // The third argument is a file path, and the test expects a 64-pixel-wide BMP to
                // be written there.
                Processing.RawImageTransform.GradientTrendCorrection(ramp, 5, path).Dispose();
                using (var saved = new System.Drawing.Bitmap(path))
                    Assert.Equal(64, saved.Width);
                File.Delete(path);
                // A .png path is expected to raise ArgumentException, and a float image
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentException>(() => Processing.RawImageTransform.GradientTrendCorrection(ramp, 5, Path.ChangeExtension(path, ".png")));
                Assert.Throws<ArgumentOutOfRangeException>(() => Processing.RawImageTransform.GradientTrendCorrection(floatImage));
            }
        }

        [Theory]
        [InlineData(3)]
        [InlineData(5)]
        [InlineData(7)]
        [InlineData(-1)]
        public void SobelAndScharrFindAVerticalEdge(int kernelSize)
        {
            IRawImageTransform transform = Processing.RawImageTransform;
            // There is a vertical step from 50 to 90 between columns 15 and 16.
            using (RawImage edge = Synthetic.Make(32, 32, (x, y) => x < 16 ? 50 : 90))
            using (RawImage vertical = kernelSize == -1 ? transform.Scharr(edge, true, false) : transform.Sobel(edge, true, false, kernelSize))
            using (RawImage horizontal = transform.Sobel(edge, false, true, 3))
            using (RawImage shifted = transform.Sobel(edge, true, false, 3, true))
            {
                // On the step the x-derivative is expected above 10. In flat areas the
                // x-derivative, and the y-derivative even at the step, are expected to be 0. With
                // the last flag set, flat areas sit near 127. Asking for no direction is expected
                // to return the same instance, and the even kernel size 4 is expected to throw.
                Assert.True(Synthetic.Get(vertical, 16, 10) > 10);
                Assert.Equal(0, Synthetic.Get(vertical, 5, 10));
                Assert.Equal(0, Synthetic.Get(horizontal, 16, 10));
                Assert.Equal(127, Synthetic.Get(shifted, 5, 10), 1.0);
                Assert.Same(edge, transform.Sobel(edge, false, false, 3));
                Assert.Throws<ArgumentException>(() => transform.Sobel(edge, true, true, 4));
            }
        }

        [Fact]
        public void SqrtOfSumOfSqrPixelsIsTheImagesNorm()
        {
            // A 10x10 image of 3s gives sqrt(100 * 9) = 30, checked to 6 decimals.
            using (RawImage image = Synthetic.Make(10, 10, (x, y) => 3))
                Assert.Equal(30, Processing.RawImageTransform.SqrtOfSumOfSqrPixels(image), 6);
        }
    }
}

/*
 * Tests the filters, statistics, calibrations and RawImage-to-OpenCV conversion exposed through
 * IRawImageProcessing, using seeded synthetic textures and closed-form test images whose expected
 * values can be worked out by hand. Blurred is a local helper that applies an OpenCV Gaussian blur
 * with separate x and y sigmas by converting to a Mat and back. Most tests build their inputs, run
 * one operation and compare it with a number derived from the construction, such as a peak
 * position, a mean over known pixels or a byte-for-byte round trip. Every image and Mat is
 * disposed through using blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.DataTypes;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.ImageProcessing.RawImageImplementation;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class FiltersAndStatisticsTests
    {
        /// <summary>
        /// A fresh lookup on each access; the tests do not keep the interface in a field.
        /// </summary>
        private static IRawImageProcessing Processing => ImgProc.GetIRawImageProcessing();

        private static RawImage Blurred(RawImage image, double sigmaX, double sigmaY)
        {
            using (var mat = RawImageConverter.ToMat(image))
            using (var blurred = new OpenCvSharp.Mat())
            {
                // A kernel size of (0, 0) lets OpenCV derive the kernel size from the two sigmas,
                // so anisotropic blurs need no explicit size.
                OpenCvSharp.Cv2.GaussianBlur(mat, blurred, new OpenCvSharp.Size(0, 0), sigmaX, sigmaY);
                return RawImageConverter.ToRawImage(blurred);
            }
        }

        [Fact]
        public void StigmationCriterionChangesSignWithTheDirectionOfTheBlur()
        {
            ICalibrations calibrations = Processing.Calibrations;
            using (RawImage texture = Synthetic.Texture(160, 160, 0, 0))
            using (RawImage blurredInX = Blurred(texture, 3, 0.5))
            using (RawImage blurredInY = Blurred(texture, 0.5, 3))
            using (RawImage filterX = calibrations.CreateSectorFilter(128, new Angle(0)))
            using (RawImage filterY = calibrations.CreateSectorFilter(128, new Angle(Math.PI / 4)))
            {
                // A 128 sector filter is 65 wide (128 / 2 + 1) by 128 high, the half-spectrum
                // layout of a real Fourier transform.
                Assert.Equal(new Size(65, 128), filterX.Size);
                // A 128 square centred in the 160 texture, leaving a 16 pixel margin on every
                // side.
                var roi = new Rectangle(16, 16, 128, 128);
                System.Windows.Point xy = calibrations.StigmationCriterion(blurredInX, blurredInY, filterX, filterY, FFT_Window.Hann, roi);
                System.Windows.Point yx = calibrations.StigmationCriterion(blurredInY, blurredInX, filterX, filterY, FFT_Window.Hann, roi);
                Assert.True(xy.X > 0);
                Assert.True(yx.X < 0);
                // Swapping the two inputs flips only the sign of X, so the criterion is
                // antisymmetric in its image order.
                Assert.Equal(xy.X, -yx.X, 1e-6);
                using (RawImage cutX = Processing.Conversions.Copy(blurredInX, roi))
                using (RawImage cutY = Processing.Conversions.Copy(blurredInY, roi))
                {
                    // The overload without window and region, given images already cut to the
                    // region, must give the same X as the windowed call.
                    System.Windows.Point both = calibrations.StigmationCriterion(cutX, cutY, filterX, filterY);
                    Assert.Equal(xy.X, both.X, 1e-6);
                    // An axis without a filter stays 0; the other keeps its value.
                    System.Windows.Point yOnly = calibrations.StigmationCriterion(cutX, cutY, null, filterY);
                    Assert.Equal(0, yOnly.X);
                    Assert.NotEqual(0, both.Y);
                    // Dropping the X filter must not change the Y result, so the two axes are
                    // computed independently.
                    Assert.Equal(both.Y, yOnly.Y, 1e-9);
                }
            }
        }

        [Fact]
        public void CrossCorrelateAndFilterPeaksAtTheOffset()
        {
            using (var ripl = new RIPL())
            using (RawImage texture = Synthetic.Texture(64, 64, 0, 0))
            using (RawImage movedTexture = Synthetic.Texture(64, 64, 5, 3))
            using (RawImage reference = ripl.Conversions.Recode(texture, 32, RawImage.Encoding.Float))
            using (RawImage moved = ripl.Conversions.Recode(movedTexture, 32, RawImage.Encoding.Float))
            using (RawImage correlation = Processing.Filters.CrossCorrelateAndFilter(moved, reference))
            using (RawImage centred = Processing.Filters.CrossCorrelateAndFilter(moved, reference, CorrelateOptions.Center0))
            using (RawImage self = Processing.Filters.CrossCorrelateAndFilter(moved, reference, CorrelateOptions.SelfCorrelation | CorrelateOptions.Center0))
            {
                Assert.Equal(new Size(64, 64), correlation.Size);
                // Zero shift sits at (0, 0), or with Center0 in the middle.
                Assert.Equal(new Point(5, 3), ripl.Statistics.MaximumPosition(correlation));
                // Center0 moves zero shift by half the 64 pixel size, so the (5, 3) peak lands at
                // (37, 35).
                Assert.Equal(new Point(37, 35), ripl.Statistics.MaximumPosition(centred));
                // Self correlation is the plain one, not the mutual one.
                Assert.Equal(1.0, ripl.Statistics.QualityOfMatch(self, centred), 1e-9);
            }
        }

        [Fact]
        public void DeblurringSharpensABlurredImage()
        {
            IFilters filters = Processing.Filters;
            using (RawImage texture = Synthetic.Texture(96, 96, 0, 0))
            using (RawImage blurred = Blurred(texture, 2, 2))
            using (RawImage compensated = filters.CompensateSpotSizeBlur(blurred, 4.71, 1.0))
            using (var ripl = new RIPL())
            using (RawImage floatBlurred = ripl.Conversions.Recode(blurred, 32, RawImage.Encoding.Float))
            using (RawImage deblurred = new RawImage(blurred.Size, RawImage.Encoding.Float, 32))
            using (RawImage wiener = new RawImage(blurred.Size, RawImage.Encoding.Float, 32))
            using (RawImage kernel = filters.Gauss(new System.Windows.Size(2, 2), blurred.Size))
            {
                Assert.Equal(8, compensated.Descriptor.Bits);
                // Each deblurring method must raise the sharpness measure by at least 30 percent
                // over its own input.
                Assert.True(Synthetic.Sharpness(compensated) > 1.3 * Synthetic.Sharpness(blurred));

                filters.Deblur(floatBlurred, 2, 30, deblurred);
                filters.WienerFilter(floatBlurred, kernel, 30, wiener);
                Assert.True(Synthetic.Sharpness(deblurred) > 1.3 * Synthetic.Sharpness(floatBlurred));
                Assert.True(Synthetic.Sharpness(wiener) > 1.3 * Synthetic.Sharpness(floatBlurred));
            }
        }

        [Fact]
        public void GaussKernelIsCentredAndSumsToOne()
        {
            using (RawImage kernel = Processing.Filters.Gauss(new System.Windows.Size(3, 1.5), new Size(32, 20)))
            using (var ripl = new RIPL())
            {
                // The mean times the 640 pixels is the sum, which must be one.
                Assert.Equal(1.0, ripl.Statistics.Mean(kernel) * 32 * 20, 1e-4);
                // (15, 9) and (16, 10) are mirror images about (15.5, 9.5), so equal values place
                // the peak between pixels at ((32 - 1) / 2, (20 - 1) / 2).
                Assert.Equal(Synthetic.Get(kernel, 15, 9), Synthetic.Get(kernel, 16, 10), 1e-7);
                Assert.True(Synthetic.Get(kernel, 16, 10) > Synthetic.Get(kernel, 19, 10));
                // Three pixels along x (sigma 3) must fall off less than three pixels along y
                // (sigma 1.5), which checks that each sigma acts on its own axis.
                Assert.True(Synthetic.Get(kernel, 19, 10) > Synthetic.Get(kernel, 16, 13));
            }
        }

        [Fact]
        public void GradientMagnitudeAndOrientationOfARamp()
        {
            // A plane with slope 1 in x and 2 in y, so the gradient is (1, 2) at every interior
            // pixel.
            using (RawImage plane = Synthetic.Make(16, 16, (x, y) => x + 2 * y, 32, RawImage.Encoding.Float))
            using (RawImage magnitude = new RawImage(plane.Size, RawImage.Encoding.Float, 32))
            using (RawImage orientation = new RawImage(plane.Size, RawImage.Encoding.Float, 32))
            {
                Processing.Filters.ComputeGradientMagnitudeAndOrientation(plane, magnitude, orientation);
                // Orientation is atan2 of the y change over the x change.
                Assert.Equal(Math.Atan2(2, 1), Synthetic.Get(orientation, 5, 7), 1e-6);
                // The expected magnitude is 1.0, not √5, so the output is scaled; the corner pixel
                // must stay near zero.
                Assert.Equal(1.0, Synthetic.Get(magnitude, 5, 7), 1e-6);
                Assert.True(Synthetic.Get(magnitude, 0, 0) < 0.1);
            }
        }

        [Fact]
        public void FindPeaksReturnsThePeaksHighestFirst()
        {
            var centres = new[] { new Point(10, 12), new Point(40, 30), new Point(25, 50) };
            // Each hill is exp(-r² / 8); the heights make the expected order (40, 30), then (25,
            // 50), then (10, 12).
            var heights = new[] { 0.5, 1.0, 0.8 };
            using (RawImage image = Synthetic.Make(64, 64, (x, y) =>
            {
                double value = 0;
                for (int i = 0; i < 3; i++)
                    value += heights[i] * Math.Exp(-(Math.Pow(x - centres[i].X, 2) + Math.Pow(y - centres[i].Y, 2)) / 8.0);
                return value;
            }, 32, RawImage.Encoding.Float))
            {
                List<Peak> peaks = Processing.Statistics.FindPeaks(image, 3, new Size(9, 9));
                Assert.Equal(new PointF(40, 30), peaks[0].Position);
                Assert.Equal(new PointF(25, 50), peaks[1].Position);
                Assert.Equal(new PointF(10, 12), peaks[2].Position);
                // The hills are far enough apart that the tallest keeps a value of about 1.0 at
                // its centre.
                Assert.Equal(1.0, peaks[0].Value, 1e-3);
            }
            // Without a peak size, the flood fill alone erases the first hill.
            using (RawImage image = Synthetic.Make(50, 40, (x, y) =>
                10 * Math.Exp(-(Math.Pow(x - 15, 2) + Math.Pow(y - 20, 2)) / 18.0) + 6 * Math.Exp(-(Math.Pow(x - 36, 2) + Math.Pow(y - 10, 2)) / 18.0), 32, RawImage.Encoding.Float))
            {
                List<Peak> peaks = Processing.Statistics.FindPeaks(image, 2, Size.Empty);
                Assert.Equal(new PointF(15, 20), peaks[0].Position);
                Assert.Equal(new PointF(36, 10), peaks[1].Position);
            }
        }

        [Fact]
        public void MaskedStatisticsLeaveTheZoneOut()
        {
            // A 3 by 4 block of 9 at x 2 to 4 and y 3 to 6; the other 88 pixels are 1.
            using (RawImage image = Synthetic.Make(10, 10, (x, y) => x >= 2 && x < 5 && y >= 3 && y < 7 ? 9 : 1, 32, RawImage.Encoding.Float))
            {
                var zone = new Rectangle(2, 3, 3, 4);
                Assert.Equal(1.0, Processing.Statistics.MeanExcept(image, zone), 1e-9);
                Assert.Equal(1.0, Processing.Statistics.MaxExcept(image, zone), 1e-9);
                // Leaving out a corner that misses the block still sees the 9s.
                Assert.Equal(9.0, Processing.Statistics.MaxExcept(image, new Rectangle(0, 0, 2, 2)), 1e-9);
                // An empty rectangle excludes nothing: (12 × 9 + 88) / 100 = 1.96.
                Assert.Equal((12 * 9 + 88) / 100.0, Processing.Statistics.MeanExcept(image, Rectangle.Empty), 1e-9);
            }
        }

        [Fact]
        public void MultiGaussianFitMatchesASpotOfATriedSize()
        {
            using (RawImage spot = Processing.Filters.Gauss(new System.Windows.Size(1.5, 1.5), new Size(15, 15)))
            using (RawImage flat = Synthetic.Make(15, 15, (x, y) => (x * 7 + y * 3) % 5, 32, RawImage.Encoding.Float))
            {
                // A Gaussian spot of sigma 1.5 gives a fit score of 1.0, while the periodic
                // non-spot pattern stays below 0.5.
                Assert.Equal(1.0, Processing.Statistics.MultiGaussianFit(spot, 2.5, 5), 1e-4);
                Assert.True(Processing.Statistics.MultiGaussianFit(flat, 2.5, 5) < 0.5);
            }
        }

        [Theory]
        [InlineData(RawImage.Encoding.Uint, 8)]
        [InlineData(RawImage.Encoding.Uint, 16)]
        [InlineData(RawImage.Encoding.Int, 16)]
        [InlineData(RawImage.Encoding.Float, 32)]
        [InlineData(RawImage.Encoding.RGB, 24)]
        public void RawImageConverterRoundTrips(RawImage.Encoding encoding, int bits)
        {
            using (RawImage image = new RawImage(7, 5, encoding, bits))
            {
                // Seeding with the bit depth gives each case its own fixed bytes.
                var random = new Random(bits);
                unsafe
                {
                    using (var access = image.GetWriteAccess<byte>())
                    {
                        byte* bytes = (byte*)access.Ptr();
                        // StrideY times the 5 rows covers every byte of the buffer, including any
                        // row padding.
                        for (int i = 0; i < image.Descriptor.StrideY * 5; i++)
                            bytes[i] = (byte)random.Next(256);
                    }
                }
                using (OpenCvSharp.Mat mat = image.ToMat())
                using (RawImage back = mat.ToRawImage())
                {
                    Assert.Equal(image.Size, new Size(mat.Width, mat.Height));
                    // The encoding must survive the round trip, not only the bytes.
                    Assert.Equal(encoding, back.Descriptor.Encoding);
                    unsafe
                    {
                        using (var a = image.GetReadAccess<byte>())
                        using (var b = back.GetReadAccess<byte>())
                            for (int i = 0; i < image.Descriptor.StrideY * 5; i++)
                                Assert.Equal(((byte*)a.Ptr())[i], ((byte*)b.Ptr())[i]);
                    }
                }
            }
        }

        [Fact]
        public void RawImageConverterRefusesOtherEncodings()
        {
            using (RawImage complex = new RawImage(4, 4, RawImage.Encoding.Complex, 64))
            using (RawImage wide = new RawImage(4, 4, RawImage.Encoding.Uint, 32))
            using (var twoChannels = new OpenCvSharp.Mat(4, 4, OpenCvSharp.MatType.CV_8UC2))
            {
                // Complex, 32-bit unsigned and two-channel data have no supported mapping and must
                // throw rather than convert.
                Assert.Throws<NotSupportedException>(() => complex.ToMat());
                Assert.Throws<NotSupportedException>(() => wide.ToMat());
                Assert.Throws<NotSupportedException>(() => twoChannels.ToRawImage());
            }
        }
    }
}

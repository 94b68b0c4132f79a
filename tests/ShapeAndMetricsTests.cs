/*
 * Tests shape detection and image-resolution metrics on synthetic images. Ring draws a bright
 * annulus of radius 27 to 33 around a chosen centre in a 200 by 200 image, which the detectors
 * treat as one shape whose hull area and position can be bounded. The metric test compares a sharp
 * and a blurred texture that share one metadata object fixing the pixel size.
 */
using System;
using System.Drawing;
using Rendario.Common.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class ShapeAndMetricsTests
    {
        private static IRawImageProcessing Processing => ImgProc.GetIRawImageProcessing();

        private static RawImage Ring(int centreX, int centreY) =>
            Synthetic.Make(200, 200, (x, y) => Math.Abs(Math.Sqrt((x - centreX) * (x - centreX) + (y - centreY) * (y - centreY)) - 30) < 3 ? 220 : 30);

        [Fact]
        public void ShapeDetectorMeasuresARingsHullAndItsDebugBitmaps()
        {
            ISampleOnProbeDetection detection = Processing.SampleOnProbeDetection;
            using (RawImage ring = Ring(100, 100))
            {
                var roi = new Rectangle(10, 20, 180, 170);
                double area = detection.Run(ring, 500, roi, new Point(0, 0), true);
                // The hull covers at least the outer circle, π × 33², and the upper bound, π ×
                // 45², leaves room for dilation.
                Assert.InRange(area, Math.PI * 33 * 33, Math.PI * 45 * 45);
                Assert.Equal(roi.Size, detection.SourceBitmap.Size);
                Assert.Equal(roi.Size, detection.ThresholdBitmap.Size);
                Assert.Equal(roi.Size, detection.DilationBitmap.Size);
                Assert.Equal(roi.Size, detection.ContourBitmap.Size);
                // Without saveDebugImages only the contour drawing is kept.
                Assert.Equal(area, detection.Run(ring, 500, roi, new Point(0, 0)));
                Assert.Null(detection.SourceBitmap);
                Assert.Null(detection.ThresholdBitmap);
                Assert.Null(detection.DilationBitmap);
                Assert.Equal(roi.Size, detection.ContourBitmap.Size);
                // A check point inside the hull marks it as a false positive.
                Assert.Equal(0, Processing.ShapeDetector.Run(ring, 500, new Rectangle(0, 0, 200, 200), new Point(100, 100)));
                // Raising the second argument from 500 to 1e6, above the ring's hull area, also
                // gives 0.
                Assert.Equal(0, Processing.ShapeDetector.Run(ring, 1e6, new Rectangle(0, 0, 200, 200), new Point(0, 0)));
            }
            // A 10 by 10 square must give area 100.
            Assert.Equal(100, Processing.ShapeDetector.ContourArea(new[] { new PointF(0, 0), new PointF(10, 0), new PointF(10, 10), new PointF(0, 10) }), 6);
        }

        [Theory]
        [InlineData(100, 0, true)]
        [InlineData(100, 20, true)]
        [InlineData(125, 0, false)]
        [InlineData(125, 20, false)]
        public void RunIsShapeInCenterComparesTheHullWithTheImageCentre(int ringX, int roiCorner, bool inCentre)
        {
            // The comparison is with the image centre (100, 100), not the region centre: with
            // corner 20 the region centre is 110, so a ring at 125 would be 15 off and pass, yet
            // it is 25 off the image centre and fails the 20 tolerance.
            using (RawImage ring = Ring(ringX, 100))
                Assert.Equal(inCentre, Processing.ShapeDetector.RunIsShapeInCenter(ring, 500, new Rectangle(roiCorner, roiCorner, 200 - roiCorner, 200 - roiCorner), new Point(0, 0), 20));
        }

        [Fact]
        public void ImageResolutionGrowsWithBlurAndScalesWithThePixelSize()
        {
            var metadata = new ImageMetadata();
            // 2 nm square pixels, shared by every image in the test so that only sharpness
            // differs.
            metadata.BinaryResult.PixelSize = new Point<Length>(new Length(2e-9), new Length(2e-9));
            using (var ripl = new RIPL())
            using (RawImage sharp = Synthetic.Texture(128, 128, 0, 0))
            using (RawImage blurred = ripl.Filters.Gauss(sharp, 2.0))
            {
                IImageMetrics metrics = Processing.ImageMetrics;
                double sharpWidth = metrics.CalcImageResInPixels(new MicroscopeImageQuantified(sharp, metadata));
                double blurredWidth = metrics.CalcImageResInPixels(new MicroscopeImageQuantified(blurred, metadata));
                Assert.InRange(sharpWidth, 3, 10);
                // Blurring with sigma 2 must widen the measured resolution by more than 20
                // percent.
                Assert.True(blurredWidth > 1.2 * sharpWidth);
                // The result in metres is the pixel result times the 2e-9 pixel size.
                Assert.Equal(blurredWidth * 2e-9, (double)metrics.CalcImageResInMeters(new MicroscopeImageQuantified(blurred, metadata)), 15);
            }
        }
    }
}

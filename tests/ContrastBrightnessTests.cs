using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class ContrastBrightnessTests
    {
        private static IContrastBrightness ContrastBrightness => ImgProc.GetIRawImageProcessing().ContrastBrightness;

        [Theory]
        [InlineData(8)]
        [InlineData(16)]
        public void StretchHistogramSpreadsANarrowRangeOverTheGrayLevels(int bits)
        {
            double unit = bits == 8 ? 1 : 257;
            using (RawImage image = Synthetic.Make(51, 20, (x, y) => (100 + x) * unit, bits))
            using (RawImage stretched = ContrastBrightness.StretchHistogram(image, 0.01, 0.99, 0, 255))
            {
                double top = bits == 8 ? 255 : 65535;
                Assert.Equal(top, Synthetic.Get(stretched, 50, 0));
                Assert.True(Synthetic.Get(stretched, 0, 0) < 0.05 * top);
                Assert.InRange(Synthetic.Get(stretched, 25, 0), 0.45 * top, 0.6 * top);
                Assert.Equal(100 * unit, Synthetic.Get(image, 0, 0));
            }
        }

        [Fact]
        public void HistogramMapAndMatchingBringTheImageToTheMastersHistogram()
        {
            using (RawImage dark = Synthetic.Make(64, 64, (x, y) => x + 1))
            using (RawImage bright = Synthetic.Make(64, 64, (x, y) => 128 + 2 * y))
            {
                int[] histogram = ContrastBrightness.Histogram(dark);
                Assert.Equal(256, histogram.Length);
                Assert.Equal(64, histogram[10]);
                Assert.Equal(0, histogram[65]);

                int[] master = ContrastBrightness.Histogram(bright);
                int[] map = ContrastBrightness.MapHistogram(dark, master);
                Assert.Equal(128, map[1]);
                Assert.Equal(254, map[64]);

                using (RawImage mapped = ContrastBrightness.ApplyHistogramMap(dark, map))
                using (RawImage byImage = ContrastBrightness.MatchHistogram(dark, bright))
                using (RawImage byHistogram = ContrastBrightness.MatchHistogram(dark, master))
                {
                    Assert.Equal(master, ContrastBrightness.Histogram(mapped));
                    Assert.Equal(master, ContrastBrightness.Histogram(byImage));
                    Assert.Equal(master, ContrastBrightness.Histogram(byHistogram));
                }
            }
        }

        [Fact]
        public void MapHistogramOfAnotherLengthLeavesTheImageUnchanged()
        {
            using (RawImage image = Synthetic.Make(64, 64, (x, y) => 3 * x))
            {
                var master = new int[65536];
                master[1000] = 4096;
                Assert.Equal(Enumerable.Range(0, 65536), ContrastBrightness.MapHistogram(image, master));
                using (RawImage matched = ContrastBrightness.MatchHistogram(image, master))
                    Assert.Equal(ContrastBrightness.Histogram(image), ContrastBrightness.Histogram(matched));
            }
        }

        [Fact]
        public void NormalizeMinMaxStretchesTheLimitsOntoTheFullRange()
        {
            using (RawImage ramp = Synthetic.Make(256, 4, (x, y) => x))
            using (RawImage normalized = ContrastBrightness.NormalizeMinMax(ramp, 64, 192, 255))
            {
                Assert.Equal(0, Synthetic.Get(normalized, 64, 0), 0);
                Assert.Equal(128, Synthetic.Get(normalized, 128, 0), 0);
                Assert.Equal(255, Synthetic.Get(normalized, 192, 0), 0);
                Assert.Equal(0, Synthetic.Get(normalized, 10, 0));
                Assert.Equal(255, Synthetic.Get(normalized, 250, 0));
            }
        }

        [Theory]
        [InlineData(-5, 999)]
        [InlineData(200, 200)]
        [InlineData(150, 100)]
        public void NormalizeMinMaxFallsBackToTheFullRangeForLimitsOutOfOrderOrRange(int lower, int upper)
        {
            using (RawImage ramp = Synthetic.Make(256, 4, (x, y) => x))
            using (RawImage normalized = ContrastBrightness.NormalizeMinMax(ramp, lower, upper, 255))
                for (int x = 0; x < 256; x += 17)
                    Assert.Equal(x, Synthetic.Get(normalized, x, 1));
        }

        [Fact]
        public void CountsThePixelsInRangeInsideThePolygon()
        {
            using (RawImage image = Synthetic.Make(100, 100, (x, y) => x < 40 ? 50 : 200))
            {
                var square = new List<Point> { new Point(20, 20), new Point(60, 20), new Point(60, 60), new Point(20, 60) };
                Assert.Equal(21 * 41, ContrastBrightness.GetPolygonHistogramPixelCountInRange(image, square, 150, 256, 256));
                Assert.Equal(41 * 41, ContrastBrightness.GetPolygonHistogramPixelCountInRange(image, square, 0, 256, 256));
                Assert.Equal(0, ContrastBrightness.GetPolygonHistogramPixelCountInRange(image, square, 60, 150, 256));
            }
        }
    }
}

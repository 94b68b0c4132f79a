/*
 * Checks the contrast and brightness operations from ImgProc.GetIRawImageProcessing on small
 * synthetic images whose pixel values follow a formula of x and y, so each expected number can be
 * worked out by hand. The histogram tests build on one another: a histogram counts levels, a
 * master histogram and an image give a level lookup table, and that table is applied directly or
 * through MatchHistogram, from either a master image or a master histogram. Stretching, min-max
 * normalization and the polygon pixel count are checked at chosen pixels of ramps.
 */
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
        /// <summary>
        /// The property calls the factory on every access, so no state is kept in the test class
        /// between tests.
        /// </summary>
        private static IContrastBrightness ContrastBrightness => ImgProc.GetIRawImageProcessing().ContrastBrightness;

        /// <summary>
        /// Runs once for 8-bit and once for 16-bit images. The unit factor 257 scales only the
        /// target gray levels (255 becomes 65535), while the ramp's raw values 100..199 are the
        /// same at both depths, which is why the final input check expects 100 in either case.
        /// </summary>
        [Theory]
        [InlineData(8)]
        [InlineData(16)]
        public void StretchHistogramMapsTheTailLevelsOntoTheGivenGrayLevels(int bits)
        {
            double unit = bits == 8 ? 1 : 257;
            using (RawImage image = Synthetic.Make(100, 10, (x, y) => 100 + x, bits))
            using (RawImage stretched = ContrastBrightness.StretchHistogram(image, 0.05, 0.95, 20 * unit, 230 * unit))
            {
                // 5 % of the pixels lie below 103 and 5 % above 194.
                Assert.Equal(20 * unit, Synthetic.Get(stretched, 0, 0));
                // Column 3 holds level 103, the low limit of the stretch, so it lands exactly on
                // the lower target, and column 0 below it is clamped to the same value.
                Assert.Equal(20 * unit, Synthetic.Get(stretched, 3, 0));
                // In between the mapping is linear: level 150 lies 47 of the 91 levels above 103,
                // so 20 + 210 * 47 / 91 ≈ 128.46, allowed to be off by half a target step.
                Assert.Equal((20 + 210 * 47 / 91.0) * unit, Synthetic.Get(stretched, 50, 0), 0.5 * unit);
                Assert.Equal(230 * unit, Synthetic.Get(stretched, 94, 0));
                Assert.Equal(230 * unit, Synthetic.Get(stretched, 99, 0));
                // The source keeps its values because StretchHistogram returns a new image.
                Assert.Equal(100, Synthetic.Get(image, 0, 0));
            }
            // A single level leaves no range to stretch: the image stays as it is.
            using (RawImage uniform = Synthetic.Make(10, 10, (x, y) => 100 * unit, bits))
            using (RawImage unchanged = ContrastBrightness.StretchHistogram(uniform, 0.01, 0.99, 0, 255 * unit))
                Assert.Equal(100 * unit, Synthetic.Get(unchanged, 5, 5));
        }

        /// <summary>
        /// dark puts levels 1..64 one per column, 64 pixels each, and bright puts the even levels
        /// 128..254 one per row. Both spread 4096 pixels evenly over 64 levels, so level k of dark
        /// (cumulative k/64) meets master level 128 + 2(k − 1): level 1 goes to 128 and level 64 to
        /// 254.
        /// </summary>
        [Fact]
        public void HistogramMapAndMatchingBringTheImageToTheMastersHistogram()
        {
            using (RawImage dark = Synthetic.Make(64, 64, (x, y) => x + 1))
            using (RawImage bright = Synthetic.Make(64, 64, (x, y) => 128 + 2 * y))
            {
                int[] histogram = ContrastBrightness.Histogram(dark);
                Assert.Equal(256, histogram.Length);
                Assert.Equal(64, histogram[10]);
                // Level 65 lies just past the top of the ramp, so its bin stays empty.
                Assert.Equal(0, histogram[65]);

                int[] master = ContrastBrightness.Histogram(bright);
                int[] map = ContrastBrightness.MapHistogram(dark, master);
                Assert.Equal(128, map[1]);
                Assert.Equal(254, map[64]);

                using (RawImage mapped = ContrastBrightness.ApplyHistogramMap(dark, map))
                using (RawImage byImage = ContrastBrightness.MatchHistogram(dark, bright))
                using (RawImage byHistogram = ContrastBrightness.MatchHistogram(dark, master))
                {
                    // The map pairs the two sets of 64 levels one to one, so each result's
                    // histogram equals the master's bin for bin, whichever route produced it.
                    Assert.Equal(master, ContrastBrightness.Histogram(mapped));
                    Assert.Equal(master, ContrastBrightness.Histogram(byImage));
                    Assert.Equal(master, ContrastBrightness.Histogram(byHistogram));
                }
            }
        }

        /// <summary>
        /// bands gives levels 0..3 a quarter of the 16 pixels each, and the master puts a quarter
        /// at each of 100, 120, 200 and 250, so the cumulative fractions pair up one to one.
        /// </summary>
        [Fact]
        public void MapHistogramSendsEachLevelToTheLowestMasterLevelReachingItsFraction()
        {
            var master = new int[256];
            master[100] = master[120] = master[200] = master[250] = 4;
            using (RawImage bands = Synthetic.Make(4, 4, (x, y) => x))
            {
                int[] map = ContrastBrightness.MapHistogram(bands, master);
                Assert.Equal(new[] { 100, 120, 200, 250 }, map.Take(4));
                // Levels that are absent from the image still get entries, and this loop checks
                // that the table does not fall anywhere from 0 to 255.
                for (int level = 1; level < 256; level++)
                    Assert.True(map[level] >= map[level - 1]);
            }
            master = new int[256];
            master[100] = master[200] = 8;
            // Level 10 covers the first column, a quarter of the pixels. Against the master's
            // halves at 100 and 200, level 100 is the lowest whose cumulative fraction (0.5)
            // reaches 0.25, while level 11, at 1, needs 200.
            using (RawImage quarterAndRest = Synthetic.Make(4, 4, (x, y) => x == 0 ? 10 : 11))
            {
                int[] map = ContrastBrightness.MapHistogram(quarterAndRest, master);
                Assert.Equal(100, map[10]);
                Assert.Equal(200, map[11]);
            }
            // Thirds against sevenths: the sums round, and the top level still meets the master's.
            master = new int[256];
            for (int i = 0; i < 7; i++)
                master[100 + 10 * i] = 5;
            // Each column is a third of the image. Against master steps of 1/7 at 100..160, 1/3 is
            // first reached at 3/7 (level 120), 2/3 at 5/7 (level 140) and 1 at 7/7 (level 160).
            using (RawImage thirds = Synthetic.Make(3, 5, (x, y) => x))
                Assert.Equal(new[] { 120, 140, 160 }, ContrastBrightness.MapHistogram(thirds, master).Take(3));
            // One level against a uniform master: all of the image lies at or below it.
            using (RawImage single = Synthetic.Make(4, 4, (x, y) => 100))
                Assert.Equal(255, ContrastBrightness.MapHistogram(single, Enumerable.Repeat(1, 256).ToArray())[100]);
        }

        /// <summary>
        /// An 8-bit image meets a master of 65536 bins. MapHistogram then gives the identity table
        /// of the master's length, and MatchHistogram gives an image whose histogram equals the
        /// input's.
        /// </summary>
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

        /// <summary>
        /// The ramp runs 30..170 along x, and levels 50..150 spread onto 0..255. Level 75 gives 25
        /// / 100 * 255 = 63.75, expected as 64; level 100 gives 127.5, expected as 128; level 125
        /// gives 191.25, expected as 191.
        /// </summary>
        [Fact]
        public void NormalizeMinMaxStretchesTheLimitsOntoTheFullRange()
        {
            using (RawImage ramp = Synthetic.Make(141, 4, (x, y) => 30 + x))
            using (RawImage normalized = ContrastBrightness.NormalizeMinMax(ramp, 50, 150, 255))
            {
                Assert.Equal(0, Synthetic.Get(normalized, 20, 0));
                Assert.Equal(64, Synthetic.Get(normalized, 45, 0));
                Assert.Equal(128, Synthetic.Get(normalized, 70, 0));
                Assert.Equal(191, Synthetic.Get(normalized, 95, 0));
                Assert.Equal(255, Synthetic.Get(normalized, 120, 0));
                // Levels outside the limits are clamped: 30 goes to 0 and 170 to 255.
                Assert.Equal(0, Synthetic.Get(normalized, 0, 0));
                Assert.Equal(255, Synthetic.Get(normalized, 140, 0));
            }
        }

        /// <summary>
        /// Limits below 0 or above 255, equal limits and reversed limits all leave a 0..255 ramp
        /// unchanged, checked on every 17th column of row 1, from 0 up to 255.
        /// </summary>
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

        /// <summary>
        /// The square's edges at 20 and 60 both count, giving 41 by 41 pixels. Columns 40..60 hold
        /// level 200, which is 21 of the 41 columns, and columns 20..39 hold 50. The range 60..150
        /// contains neither level, so the count is zero.
        /// </summary>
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

/*
 * Tests pattern matching, shift measurement and drift-corrected averaging from the feature
 * alignment interface, using synthetic textures that are cut, pasted, shifted or rotated by known
 * amounts, so the expected positions and angles follow from the setup. Pattern-matching tests
 * build a matcher through the Matcher helper, adjust its MatchStrategy, call Execute, and then
 * read the status, the match list and the cut-out MatchImage. A QualityOfMatch of 1 against the
 * pattern shows that this cut-out equals the pattern. The shift tests compare measured offsets
 * with the ones given to Synthetic.Texture, and the drift tests compare averaged images with the
 * first frame.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class FeatureAlignmentTests
    {
        private static IFeatureAlignment FeatureAlignment => ImgProc.GetIRawImageProcessing().FeatureAlignment;

        /// <summary>
        /// Input, pattern and acceptance are set here; the callers adjust the strategy on the
        /// returned matcher before calling Execute.
        /// </summary>
        private static IImagePatternMatch Matcher(RawImage input, RawImage pattern, Acceptance acceptance)
        {
            IImagePatternMatch matcher = FeatureAlignment.GetPatternMatcher();
            matcher.InputImage = input;
            matcher.PatternImage = pattern;
            matcher.Acceptance = acceptance;
            return matcher;
        }

        /// <summary>
        /// The rotation is cast through Quantity to a double in radians and converted to degrees.
        /// </summary>
        private static double Degrees(IMatch match) => (double)(Quantity)match.Rotation * 180 / Math.PI;

        /// <summary>
        /// The 40 by 40 pattern is cut from the master at (60, 80), so its centre, (80, 100), is
        /// the expected Position. The cases combine edge detection, filtering with deviation 3, and
        /// a bound rectangle spanning 30..150 by 50..150, which contains the pattern.
        /// </summary>
        [Theory]
        [InlineData(false, PatternMatchFilters.None, false)]
        [InlineData(true, PatternMatchFilters.None, false)]
        [InlineData(false, PatternMatchFilters.Gaussian, true)]
        [InlineData(true, PatternMatchFilters.Median, true)]
        public void ExecuteFindsAPatternAtItsPlace(bool edgeDetect, PatternMatchFilters filter, bool bounded)
        {
            using (var ripl = new RIPL())
            using (RawImage master = Synthetic.Texture(200, 160, 0, 0))
            using (RawImage pattern = ripl.Conversions.Copy(master, new Rectangle(60, 80, 40, 40)))
            {
                IImagePatternMatch matcher = Matcher(master, pattern, new AcceptByThreshold { Threshold = 0.8, MaxNumberOfMatches = 1 });
                matcher.MatchStrategy.EdgeDetect = edgeDetect;
                matcher.MatchStrategy.FilterToApply = filter;
                matcher.MatchStrategy.FilterDeviation = 3;
                matcher.MatchStrategy.Bounded = bounded;
                matcher.MatchStrategy.BoundRect = new Rectangle(30, 50, 120, 100);

                IImageMatchResults results = matcher.Execute();

                Assert.Equal(SuccesStatus.Found, results.ImageMatchStatus);
                // A threshold of 0.8 with one match allowed leaves exactly one result.
                var match = (IMatch)Assert.Single(results.ResultCollection);
                Assert.Equal(new PointF(80, 100), match.Position);
                Assert.True(match.Score > 0.9);
                Assert.NotNull(match.CorrelationImage);
                // The deterioration cut-out is the pattern's place in the input.
                Assert.Equal(1.0, ripl.Statistics.QualityOfMatch(pattern, results.MatchImage), 1e-6);
            }
        }

        /// <summary>
        /// Three copies of the 30 by 30 pattern are pasted into a different texture, so each centre
        /// lies 15 pixels right and down from its place.
        /// </summary>
        [Fact]
        public void AcceptanceByThresholdOrNumberSettlesTheStatus()
        {
            using (var ripl = new RIPL())
            using (RawImage master = Synthetic.Texture(240, 160, 0, 0, 5))
            using (RawImage pattern = Synthetic.Texture(30, 30, 0, 0, 9))
            {
                var places = new[] { new Point(20, 20), new Point(150, 40), new Point(90, 110) };
                foreach (Point place in places)
                    ripl.Conversions.Paste(master, pattern, place);
                var centres = places.Select(p => new PointF(p.X + 15, p.Y + 15)).OrderBy(p => p.X).ToArray();

                // No score can reach 1.01, so nothing is found and the list is empty.
                IImageMatchResults none = Matcher(master, pattern, new AcceptByThreshold { Threshold = 1.01, MaxNumberOfMatches = 3 }).Execute();
                Assert.Equal(SuccesStatus.NotFound, none.ImageMatchStatus);
                Assert.Empty(none.ResultCollection);

                // All three copies pass 0.9, but only two are allowed: the status reports too
                // many, and two matches are kept.
                IImageMatchResults tooMany = Matcher(master, pattern, new AcceptByThreshold { Threshold = 0.9, MaxNumberOfMatches = 2 }).Execute();
                Assert.Equal(SuccesStatus.TooManyFound, tooMany.ImageMatchStatus);
                Assert.Equal(2, tooMany.ResultCollection.Count);

                IImageMatchResults all = Matcher(master, pattern, new AcceptByThreshold { Threshold = 0.9, MaxNumberOfMatches = 3 }).Execute();
                Assert.Equal(SuccesStatus.Found, all.ImageMatchStatus);
                // Exact copies score 1, which the default deterioration threshold still cuts out.
                Assert.Equal(1.0, ripl.Statistics.QualityOfMatch(pattern, all.MatchImage), 1e-9);

                // Accepting by count returns all three matches. Positions are sorted by X before
                // the comparison, so the order of the results does not matter.
                IImageMatchResults byNumber = Matcher(master, pattern, new AcceptByTotalNumberOfMatches { TotalNumberOfMatches = 3 }).Execute();
                Assert.Equal(SuccesStatus.Found, byNumber.ImageMatchStatus);
                Assert.Equal(centres, byNumber.ResultCollection.Cast<IMatch>().Select(m => m.Position).OrderBy(p => p.X));
            }
        }

        /// <summary>
        /// Adding null with NotFound records the status but no match. Once Found is set, a later
        /// Failed does not replace it, while both matches are kept.
        /// </summary>
        [Fact]
        public void ImageMatchResultsKeepFoundOnceSet()
        {
            var results = new Rendario.ImageProcessing.RawImageImplementation.ImageMatchResults();
            results.Add(null, SuccesStatus.NotFound);
            Assert.Equal(SuccesStatus.NotFound, results.ImageMatchStatus);
            Assert.Empty(results.ResultCollection);
            results.Add(new Match(), SuccesStatus.Found);
            results.Add(new Match(), SuccesStatus.Failed);
            Assert.Equal(SuccesStatus.Found, results.ImageMatchStatus);
            Assert.Equal(2, results.ResultCollection.Count);
        }

        /// <summary>
        /// The pattern is rotated by 4 degrees and pasted at (left, 50). The expected centre (left
        /// + 20, 70) takes the rotated image to be 40 by 40 as well, so left 160 puts its right
        /// side on the master's edge at 200. With a nominal start of 5 degrees, the match still
        /// lands within 0.6 of 4 degrees.
        /// </summary>
        [Theory]
        [InlineData(false, 0, 70, 1.0, true, true)]
        [InlineData(true, 0, 70, 1.0, true, true)]
        [InlineData(false, 5, 70, 1.0, true, true)]
        [InlineData(true, 0, 160, 1.0, false, false)]
        [InlineData(false, 0, 160, 0.0, true, false)]
        public void ExecuteFindsARotatedPattern(bool fastPass, double nominalDegrees, int left, double deteriorationThreshold, bool refinedFirst, bool cutOut)
        {
            using (var ripl = new RIPL())
            using (RawImage pattern = Synthetic.Texture(40, 40, 0, 0, 7))
            using (RawImage rotated = ripl.Geometric.Rotate(pattern, 4 * Math.PI / 180))
            using (RawImage master = Synthetic.Texture(200, 160, 0, 0, 3))
            {
                ripl.Conversions.Paste(master, rotated, new Point(left, 50));
                IImagePatternMatch matcher = Matcher(master, pattern, new AcceptByThreshold { Threshold = 0.3, MaxNumberOfMatches = 1 });
                matcher.MatchStrategy.EnableRotationCorrection = true;
                matcher.MatchStrategy.EnableFastRotationCorrection = fastPass;
                matcher.MatchStrategy.NominalRotation = nominalDegrees * Math.PI / 180;
                matcher.MatchStrategy.DeteriorationThreshold = deteriorationThreshold;

                IImageMatchResults results = matcher.Execute();

                Assert.Equal(SuccesStatus.Found, results.ImageMatchStatus);
                // The best match is picked by score because at the edge the first entry can be the
                // unrotated placeholder.
                var best = results.ResultCollection.Cast<IMatch>().OrderByDescending(m => m.Score).First();
                Assert.Equal(4, Degrees(best), 0.6);
                Assert.Equal(new PointF(left + 20, 70), best.Position);
                // The refined match comes first. At the image edge the rotated cut-out does not
                // fit, so a placeholder without rotation stands there and MatchImage stays null;
                // a score above the threshold asks for no cut-out, and the refined match stays.
                Assert.Equal(refinedFirst ? 4 : 0, Degrees((IMatch)results.ResultCollection[0]), 0.6);
                Assert.Equal(cutOut, results.MatchImage != null);
            }
        }

        /// <summary>
        /// One case matches histograms without blur and the other blurs by 1.5 without matching
        /// histograms; both must give the same offsets.
        /// </summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(1.5, false)]
        public void MeasureImageAlignmentInEachForm(double blur, bool matchHistograms)
        {
            using (RawImage template = Synthetic.Texture(160, 140, 0, 0))
            using (RawImage moved = Synthetic.Texture(160, 140, 3, -2))
            {
                IImageShiftMeasurement measurer = FeatureAlignment.GetImageShiftMeasurer();
                measurer.GaussianBlur = blur;
                measurer.MatchHistograms = matchHistograms;
                double tolerance = 0.25;

                // moved is the texture offset by (3, −2), and the measured alignment is the
                // opposite, (−3, 2), within a quarter pixel.
                System.Windows.Point whole = measurer.MeasureImageAlignment(moved, template);
                Assert.Equal(-3, whole.X, tolerance);
                Assert.Equal(2, whole.Y, tolerance);
                // A shifted pair gives a confidence between 0.2 and 0.99, while an image measured
                // against itself gives 1 to four decimals.
                Assert.InRange(measurer.Confidence, 0.2f, 0.99f);

                System.Windows.Point inRectangle = measurer.MeasureImageAlignment(moved, template, new Rectangle(10, 20, 128, 100));
                Assert.Equal(-3, inRectangle.X, tolerance);
                Assert.Equal(2, inRectangle.Y, tolerance);

                System.Windows.Point withParameters = measurer.MeasureImageAlignment(new MeasureImageAlignmentParameters
                {
                    InputImage = moved, TemplateImage = template, SearchRectangle = new Rectangle(20, 10, 120, 120), WindowWeight = 0.8, WindowRadius = 0.5
                });
                Assert.Equal(-3, withParameters.X, tolerance);
                Assert.Equal(2, withParameters.Y, tolerance);

                measurer.MeasureImageAlignment(template, template);
                Assert.Equal(1f, measurer.Confidence, 4);
                // Parameters that lack a template image throw ArgumentException.
                Assert.Throws<ArgumentException>(() => measurer.MeasureImageAlignment(new MeasureImageAlignmentParameters { InputImage = moved }));
            }
        }

        /// <summary>
        /// The first texture seeds both correctors, one working on the whole image and one on a 96
        /// by 96 rectangle. The plain running average of the float frames uses Integrate with count
        /// i + 2, because the first frame counts as frame 1; it blurs the texture, while the
        /// drift-corrected averages stay close to the first frame.
        /// </summary>
        [Fact]
        public void DriftCorrectedImagingAveragesFramesLinedUpWithTheFirst()
        {
            using (var ripl = new RIPL())
            using (RawImage first = Synthetic.Texture(128, 128, 0, 0))
            using (RawImage firstAsFloat = ripl.Conversions.Recode(first, 32, RawImage.Encoding.Float))
            using (RawImage plainAverage = firstAsFloat.Clone())
            using (IDriftCorrectedImaging whole = FeatureAlignment.GetDriftCorrectedImaging(first))
            using (IDriftCorrectedImaging reduced = FeatureAlignment.GetDriftCorrectedImaging(first, new Rectangle(16, 16, 96, 96)))
            {
                var shifts = new[] { new PointF(2, 1), new PointF(-3, 2), new PointF(1, -2) };
                for (int i = 0; i < shifts.Length; i++)
                    using (RawImage frame = Synthetic.Texture(128, 128, shifts[i].X, shifts[i].Y))
                    {
                        whole.AddImage(frame);
                        reduced.AddImage(frame);
                        ImgProc.GetIRawImageProcessing().Conversions.Integrate(plainAverage, ripl.Conversions.Recode(frame, 32, RawImage.Encoding.Float), i + 2);
                    }

                // The comparison skips an 8-pixel border, which is wider than the largest shift of
                // 3 pixels.
                var inner = new Rectangle(8, 8, 112, 112);
                double Likeness(RawImage image) => ripl.Statistics.QualityOfMatch(ripl.Conversions.Copy(image, inner), ripl.Conversions.Copy(firstAsFloat, inner));
                Assert.Equal(RawImage.Encoding.Float, whole.DCImage.Descriptor.Encoding);
                Assert.True(Likeness(plainAverage) < 0.97);
                Assert.True(Likeness(whole.DCImage) > 0.995);
                Assert.True(Likeness(reduced.DCImage) > 0.995);
            }
        }

        /// <summary>
        /// brighter holds the first frame plus 20 levels. A cap of 2 keeps the weight of the second
        /// added frame at 1/2, so the mean rises by 10 and then by another 5, while 0 gives it 1/3,
        /// adding 10/3 instead. The first frame's mean is divided by 255 to put it on the scale of
        /// the float DCImage.
        /// </summary>
        [Fact]
        public void DriftCorrectedImagingCapsTheNumberOfFramesAveraged()
        {
            using (var ripl = new RIPL())
            using (RawImage first = Synthetic.Texture(128, 128, 0, 0))
            using (RawImage brighter = first.Clone())
            using (IDriftCorrectedImaging capped = FeatureAlignment.GetDriftCorrectedImaging(first, Rectangle.Empty, 2))
            using (IDriftCorrectedImaging uncapped = FeatureAlignment.GetDriftCorrectedImaging(first, Rectangle.Empty, 0))
            {
                // Add writes first + 20 into brighter and leaves first unchanged.
                ripl.Basic.Add(first, 20, brighter);
                for (int i = 0; i < 2; i++)
                {
                    capped.AddImage(brighter);
                    uncapped.AddImage(brighter);
                }
                double firstMean = ripl.Statistics.Mean(first) / 255;
                // Weights 1/2, 1/2 give +15 levels; 1/2, 1/3 give +13.3.
                Assert.Equal(15 / 255.0, ripl.Statistics.Mean(capped.DCImage) - firstMean, 0.3 / 255);
                Assert.Equal(40 / 3.0 / 255, ripl.Statistics.Mean(uncapped.DCImage) - firstMean, 0.3 / 255);
            }
        }
    }
}

/*
 * Tests the fiducial finder and the histogram-of-gradients matcher on synthetic scenes.
 * SceneWithCross builds a seeded, repeatable 512 by 400 image with a bright cross and attaches the
 * pixel size, tilt, beam and instrument metadata that Find reads. AssertFoundTheCross checks both
 * the pixel hit and its conversion to a stage-relative position. The failure test changes one
 * input at a time (no texture, no metadata, tiny pixels) and expects a result object with a
 * message rather than an exception.
 */
using System;
using System.Drawing;
using Rendario.Common.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.RawImageImplementation;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class FiducialAndHogTests
    {
        private const double FlatPixelSize = 0.0000000732422;

        /// <summary>A textured 8-bit scene with a bright cross (96 long, 24 wide) centred at (300, 200).</summary>
        private static MicroscopeImageQuantified SceneWithCross(bool textured = true)
        {
            // The fixed seed makes the spot layout, and so every expected location, the same on
            // each run.
            var random = new Random(4);
            var spots = new bool[400, 512];
            // Spot corners stop at 503 and 391, so each 8 by 8 spot stays inside the 512 by 400
            // array.
            for (int i = 0; textured && i < 1100; i++)
            {
                int sx = random.Next(504), sy = random.Next(392);
                for (int y = sy; y < sy + 8; y++)
                    for (int x = sx; x < sx + 8; x++)
                        spots[y, x] = true;
            }
            RawImage image = Synthetic.Make(512, 400, (x, y) =>
            {
                // Deterministic noise in the range -12 to 12, so the texture needs no extra random
                // calls and repeats exactly.
                double noise = textured ? (x * 7919 + y * 104729) % 25 - 12 : 0;
                // The bars span x 252 to 347 by y 188 to 211 and the reverse, so the cross centre
                // falls between pixels at (299.5, 199.5).
                bool cross = Math.Abs(x - 299.5) < 48 && Math.Abs(y - 199.5) < 12 || Math.Abs(y - 199.5) < 48 && Math.Abs(x - 299.5) < 12;
                // Levels are 200 on the cross, 90 on spots and 50 elsewhere; with textured false
                // the scene is a flat 50 with the cross.
                return (cross ? 200 : spots[y, x] ? 90 : 50) + noise;
            });
            var metadata = new ImageMetadata();
            // The metadata parts Find relies on; dropping them is what the failure test uses to
            // trigger the missing-metadata message.
            metadata.BinaryResult.PixelSize = new Point<Length>(new Length(FlatPixelSize), new Length(FlatPixelSize));
            metadata.StageSettings.StagePosition.Tilt = new StageTilt(new Angle(0));
            metadata.Acquisition = new Acquisition { BeamType = BeamType.Electron };
            metadata.Instrument = new Instrument { InstrumentClass = "SEM" };
            return new MicroscopeImageQuantified(image, metadata);
        }

        private static void AssertFoundTheCross(FiducialFinderResults result)
        {
            Assert.True(result.IsSuccessful, result.FailureMessage);
            // A hit within 3 pixels of (300, 200) counts as finding the cross.
            Assert.InRange(result.PixelLocation.X, 297, 303);
            Assert.InRange(result.PixelLocation.Y, 197, 203);
            // The feature X is measured from the image centre column 256 (half of 512) and scaled
            // by the pixel size, e.g. a hit at x 300 gives 44 pixels.
            Assert.Equal((result.PixelLocation.X - 256) * FlatPixelSize, (double)result.FeaturePosition.X, 12);
            // Y is measured from centre row 200 (half of 400) with the sign flipped, so rows above
            // the centre give positive positions.
            Assert.Equal((200 - result.PixelLocation.Y) * FlatPixelSize, (double)result.FeaturePosition.Y, 12);
        }

        [Fact]
        public void FindLocatesTheAlignmentPatternWithTheBuiltInTemplates()
        {
            MicroscopeImageQuantified scene = SceneWithCross();
            AssertFoundTheCross(ImgProc.GetIRawImageProcessing().FiducialFinder.Find(scene, FiducialType.AlignmentPattern));
        }

        [Fact]
        public void FindLocatesTheAlignmentPatternWithAGivenTemplate()
        {
            MicroscopeImageQuantified scene = SceneWithCross();
            // Loads a template image embedded as a manifest resource in the assembly that holds
            // FiducialFinder and passes it in directly instead of using the built-in set.
            using (var template = new Bitmap(typeof(FiducialFinder).Assembly.GetManifestResourceStream("Common.ImageProcessing.FiducialTemplates.Template_Flat_1.tif")))
                AssertFoundTheCross(new FiducialFinder().Find(scene, template, FiducialType.AlignmentPattern));
        }

        [Fact]
        public void FindReportsFailuresInsteadOfThrowing()
        {
            // Without texture the scene is rejected as not a fiducial image even though the cross
            // is present.
            MicroscopeImageQuantified plain = SceneWithCross(textured: false);
            FiducialFinderResults result = ImgProc.GetIRawImageProcessing().FiducialFinder.Find(plain, FiducialType.AlignmentPattern);
            Assert.False(result.IsSuccessful);
            Assert.Equal("The original image is not a valid Fiducial image.", result.FailureMessage);

            // Same pixels but empty metadata, which must fail before any matching.
            var withoutMetadata = new MicroscopeImageQuantified(plain.Image, new ImageMetadata());
            result = ImgProc.GetIRawImageProcessing().FiducialFinder.Find(withoutMetadata, FiducialType.AlignmentPattern);
            Assert.False(result.IsSuccessful);
            Assert.StartsWith("There is not metadata for this image.", result.FailureMessage);

            // Pixels 300 times finer than the templates' shrink the image below a pixel of template.
            MicroscopeImageQuantified fine = SceneWithCross();
            fine.Metadata.BinaryResult.PixelSize = new Point<Length>(new Length(FlatPixelSize / 300), new Length(FlatPixelSize / 300));
            result = ImgProc.GetIRawImageProcessing().FiducialFinder.Find(fine, FiducialType.AlignmentPattern);
            Assert.False(result.IsSuccessful);
            // The OpenCV error is caught inside Find and its text is carried into the failure
            // message.
            Assert.Contains("OpenCVException", result.FailureMessage);
        }

        /// <summary>
        /// For SEM an electron beam counts as tilted only with non-zero alpha and an ion beam only
        /// with zero alpha; the listed non-SEM case gives false.
        /// </summary>
        [Theory]
        [InlineData(BeamType.Electron, 0.0, "SEM", false)]
        [InlineData(BeamType.Electron, 0.5, "SEM", true)]
        [InlineData(BeamType.Ion, 0.0, "SEM", true)]
        [InlineData(BeamType.Ion, 0.5, "SEM", false)]
        [InlineData(BeamType.Electron, 0.5, "exsolve", false)]
        public void IsImageTiltFollowsBeamAlphaAndInstrument(BeamType beam, double alpha, string instrumentClass, bool tilted)
        {
            Assert.Equal(tilted, new FiducialFinder().IsImageTilt(beam, alpha, instrumentClass));
        }

        [Fact]
        public void HogMatcherFindsThePatternAtItsPlace()
        {
            using (var ripl = new RIPL())
            using (RawImage master = Synthetic.Texture(240, 200, 0, 0, 11))
            using (RawImage pattern = ripl.Conversions.Copy(master, new Rectangle(100, 60, 60, 60)))
            using (var matcher = new HogMatcher())
            {
                // The pattern is cut from (100, 60) with size 60, so its centre is (130, 90);
                // Position is therefore the centre of the match, checked within one pixel.
                var match = matcher.Match(pattern, master)[0];
                Assert.Equal(130, match.Position.X, 1.0);
                Assert.Equal(90, match.Position.Y, 1.0);
                Assert.True(match.Score > 0.3);
            }
        }

        [Fact]
        public void ComputeHogBinsGivesOneImageABinOfBlockHistograms()
        {
            // Vertical stripes: every gradient is horizontal, so all votes land in one orientation bin.
            using (RawImage stripes = Synthetic.Make(32, 24, (x, y) => x % 8 < 4 ? 40 : 200))
            {
                // Four orientation bins over 4 by 4 cells turn the 32 by 24 image into four 8 by 6
                // images, one value per cell.
                RawImage[] bins = new HistogramsOfGradients().ComputeHogBins(stripes, 4, new Size(4, 4), new Size(4, 4));
                Assert.Equal(4, bins.Length);
                Assert.Equal(new Size(8, 6), bins[0].Size);
                double Total(int bin) { double sum = 0; for (int y = 0; y < 6; y++) for (int x = 0; x < 8; x++) sum += Synthetic.Get(bins[bin], x, y); return sum; }
                // All bins together add up to 768, the pixel count, so each pixel contributes a
                // total weight of one.
                Assert.Equal(32 * 24, Total(0) + Total(1) + Total(2) + Total(3), 1e-3);
                // The horizontal gradient may sit on the edge of bin 0, so its votes are allowed
                // to split with either neighbouring bin.
                Assert.True(Total(0) + Total(1) > 0.99 * 32 * 24 || Total(3) + Total(0) > 0.99 * 32 * 24);
            }
        }
    }
}

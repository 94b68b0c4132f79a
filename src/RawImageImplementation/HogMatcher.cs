/*
 * Locates a fiducial pattern in a master image in two stages built on histograms of oriented
 * gradients. Match recodes both images to 32-bit float and blurs them. CorssCorrelateHog then
 * correlates per-bin gradient maps on a coarse block grid and multiplies the bins together, and
 * peaks of that product are found and scored while the correlation image still exists. CorrectPeak
 * maps each peak from grid units to pixels. RefinePeaks re-centres each peak using DoRefineMatch,
 * which correlates each image with its own point-mirrored copy made by Transform on a dense grid.
 * The shared RIPL instance is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.DataTypes;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class HogMatcher : IDisposable
    {
        public string Name => "Hog Matcher";
        public HogMatcherConfig MatcherParams { get; set; }
        /// <summary>
        /// Ripl is owned by this instance and disposed in Dispose; Proc is not disposed there.
        /// </summary>
        protected RIPL Ripl = new RIPL();
        protected IRawImageProcessing Proc = new RawImageImplementation();

        /// <summary>
        /// Uses a config with its initializer values: 16 coarse bins on 4x4 blocks stepped by 4,
        /// and 8 fine bins on 4x4 blocks stepped by 1.
        /// </summary>
        public HogMatcher() : this(new HogMatcherConfig())
        {
        }

        public HogMatcher(HogMatcherConfig hogParams) 
        {
            MatcherParams = hogParams;
        }

        public void Dispose()
        {
            Ripl.Dispose();
        }

        /// <summary>
        /// Selects how CorssCorrelateHog combines per-bin correlation maps: Match uses Multiply for
        /// the coarse search and DoRefineMatch uses Add.
        /// </summary>
        enum HogAccumulationOptions
        {
            Add,
            Multiply
        }

        /// <summary>
        /// Returns one Match per peak that FindPeaks yields for numberOfMatches, in peak order;
        /// Score comes from the coarse correlation map and Position from the refined peak.
        /// </summary>
        public List<Match> Match(RawImage theFiducialImage, RawImage theMasterImage, int numberOfMatches = 1)
        {
            var theImageMatchResult = new List<Match>(numberOfMatches);

            using (var masterGray = Ripl.Conversions.Recode(theMasterImage, 32, RawImage.Encoding.Float))
            using (var patternGray = Ripl.Conversions.Recode(theFiducialImage, 32, RawImage.Encoding.Float))
            {
                // Both blurs run in place on the recoded images, and RefinePeaks later works on
                // these blurred images rather than on the arguments.
                Ripl.Filters.Gauss(masterGray, MatcherParams.GaussImage, masterGray);
                Ripl.Filters.Gauss(patternGray, MatcherParams.GaussPattern, patternGray);
                
                List<Peak> localMaximums;
                List<double> scores;
                
                using (var corrImage = CorssCorrelateHog(masterGray, patternGray, MatcherParams.RoughBins,
                           MatcherParams.RoughBlockSize, MatcherParams.RoughBlockStep, MatcherParams.Progresive,
                           MatcherParams.IneverseFilter, CorrelateOptions.MutualCorrelation | CorrelateOptions.Center0,
                           HogAccumulationOptions.Multiply))
                {
                    // The peak window scales with the correlation image (see ComputePeakSize).
                    // Scores must be taken here because corrImage is disposed when this block
                    // ends.
                    localMaximums = Proc.Statistics.FindPeaks(corrImage, numberOfMatches, ComputePeakSize(corrImage.Size));
                    scores = ComputeScores(localMaximums, corrImage);
                }

                // Peaks are still in coarse block-grid units; CorrectPeaks converts them to master
                // pixel coordinates before refinement.
                CorrectPeaks(localMaximums, MatcherParams.RoughBlockSize,
                    MatcherParams.RoughBlockStep, theFiducialImage.Size);
                

                // RefinePeaks only replaces positions and never removes entries, so localMaximums
                // and scores stay index-aligned for the loop below.
                RefinePeaks(localMaximums, masterGray, patternGray);

                for (var i = 0; i < localMaximums.Count; i++)
                {
                    var peak = localMaximums[i];
                    var score = scores[i];

                    var newMatch = new Match
                    {
                        Position = peak.Position,
                        Score = score
                    };

                    theImageMatchResult.Add(newMatch);
                }

                return theImageMatchResult;
            }
        }

        /// <summary>
        /// Scores are produced in the same order as peaks so Match can pair them by index.
        /// </summary>
        private List<double> ComputeScores(List<Peak> peaks, RawImage corrImage)
        {
            var scores = new List<double>(peaks.Count);
            foreach (var peak in peaks)
                scores.Add(ComputeScore(corrImage, peak));
            return scores;
        }

        /// <summary>
        /// Each entry is replaced by a new Peak that keeps Value and carries only the converted
        /// Position.
        /// </summary>
        private void CorrectPeaks(List<Peak> peaks, Size blockSize, Size blockStep, Size patternSize)
        {
            for (int i = 0; i < peaks.Count; i++)
                peaks[i] = new Peak { Position = CorrectPeak(peaks[i].Position, blockSize, blockStep, patternSize), Value = peaks[i].Value };
        }

        /// <summary>
        /// Returns an odd square edge of about a tenth of the shorter side: for 300x200, 200/20 =
        /// 10, times 2 plus 1 gives 21x21. Integer division makes any side under 20 pixels give
        /// 1x1.
        /// </summary>
        private Size ComputePeakSize(Size imagesize)
        {
            var s = Math.Min(imagesize.Width, imagesize.Height) / 20 * 2 + 1;
            var peak_size = new Size(s, s);
            return peak_size;
        }

        private double ComputeScore(RawImage corrImage, Peak peak)
        {
            var peakSize = ComputePeakSize(corrImage.Size);
            var peakRect = Proc.Geometric.GetCutRectanlge(peak.Position, peakSize);
            var peakValue = peak.Value;
            var neigboursValue = Proc.Statistics.MaxExcept(corrImage, peakRect);
            var backgroundValue = Proc.Statistics.MeanExcept(corrImage, peakRect);
            // Compares the strongest value outside the peak window with the peak, both measured
            // above the mean outside it: peak 1.0, best neighbour 0.4 and background 0.1 give 1 -
            // 0.3/0.9 ≈ 0.67.
            var score = 1 - (neigboursValue - backgroundValue) / (peakValue - backgroundValue);

            // The map is padded by one peak width on every side and the peak shifted by the same
            // amount, so the half-width cut window stays inside the padded image even for a peak
            // on the border.
            var peakPosOffset = (int)peakSize.Width;
            var imageSizeEnlarged = new Size(corrImage.Size.Width + peakPosOffset * 2, corrImage.Size.Height + peakPosOffset * 2);
            var peakPositionEnlarged = new PointF(peak.Position.X + peakPosOffset, peak.Position.Y + peakPosOffset);
            var peakCutRect = Proc.Geometric.GetCutRectanlge(peakPositionEnlarged, peakSize);

            double hotMultGaussian;
            using (var paddedTemplate = Proc.Geometric.TaperToSize(corrImage, 0, imageSizeEnlarged, TaperType.PasteOnly))
            using (var peakImage = Ripl.Conversions.Copy(paddedTemplate, peakCutRect))
                hotMultGaussian = Proc.Statistics.MultiGaussianFit(peakImage, 2.5, 3);

            // The MultiGaussianFit value scales the ratio, and Math.Min caps the final score at 1.
            score = Math.Min(score * hotMultGaussian, 1);
            return score;
        }

        /// <summary>
        /// Returns a new 32-bit float image that is the input turned by 180 degrees: element (x, y)
        /// takes (h-1-x, w-1-y), so for w=3, h=2 element [0,0] takes [1,2]. The caller disposes the
        /// result.
        /// </summary>
        private RawImage Transform(RawImage input)
        {
            var w = input.Size.Width;
            var h = input.Size.Height;
            var output = new RawImage(input.Size, RawImage.Encoding.Float, 32, RawImage.Access.ReadWrite);
            using (var inputRead = input.GetReadAccess<float>())
            using (var outputRead = output.GetWriteAccess<float>())
            {
                for (int x = 0; x < h; x++)
                    for (int y = 0; y < w; y++)
                        outputRead[x, y] = inputRead[h - x - 1, w - y - 1];
            }


            return output;
        }
        
        /// <summary>
        /// Estimates a sub-pixel offset of the cut master against the pattern on the fine block
        /// grid. Each image is correlated with its mirrored copy, bin by bin with the bins summed,
        /// and the two maps are cross-correlated. The Hamming window tapers the edges before the
        /// maximum is located and interpolated.
        /// </summary>
        private PointF DoRefineMatch(RawImage cutMaster, RawImage pattern)
        {
            using (var cutMasterTrasformed = Transform(cutMaster))
            using (var patternTransformed = Transform(pattern))
            using (var hogCutMasterAndMaster = CorssCorrelateHog(cutMaster, cutMasterTrasformed, MatcherParams.FineBins, MatcherParams.FineBlockSize, MatcherParams.FineBlockStep,
                       true, false, CorrelateOptions.MutualCorrelation | CorrelateOptions.Center0, HogAccumulationOptions.Add))
            using (var hogPatternAndPatternTransormed = CorssCorrelateHog(pattern, patternTransformed, MatcherParams.FineBins, MatcherParams.FineBlockSize, MatcherParams.FineBlockStep,
                       true, false, CorrelateOptions.MutualCorrelation | CorrelateOptions.Center0, HogAccumulationOptions.Add))
            using (var corrImage = Ripl.Filters.CrossCorrelate(hogCutMasterAndMaster, hogPatternAndPatternTransormed, CorrelateOptions.Center0))
            {
                Ripl.Filters.HammingWindow(corrImage, corrImage);
                var minPos = Ripl.Statistics.MaximumPosition(corrImage);
                var minPosInterp = Ripl.Statistics.InterpolatePeak(corrImage, minPos, 3.0f);

                // Uses the same grid-to-pixel conversion as CorrectPeak, but adds the half cell.
                // With fine 4x4 blocks stepped by 1 and a 30-pixel-wide pattern there are 27 cells
                // covering 27 pixels; 27 is odd, so +0.5, and the margin is 1.5. A peak at 14
                // gives 14.5 + 1.5 - 15 = 1, which is halved to 0.5.
                var rougResoultionCounts = new Size((pattern.Size.Width - MatcherParams.FineBlockSize.Width) / MatcherParams.FineBlockStep.Width + 1,
                    (pattern.Size.Height - MatcherParams.FineBlockSize.Height) / MatcherParams.FineBlockStep.Height + 1);
                var patternSizeReal = new Size(rougResoultionCounts.Width * MatcherParams.FineBlockStep.Width, rougResoultionCounts.Height * MatcherParams.FineBlockStep.Height);

                if (rougResoultionCounts.Width % 2 == 1)
                    minPosInterp.X += 0.5f;
                if (rougResoultionCounts.Height % 2 == 1)
                    minPosInterp.Y += 0.5f;

                minPosInterp.X = minPosInterp.X * MatcherParams.FineBlockStep.Width + (pattern.Size.Width - patternSizeReal.Width) / 2f;
                minPosInterp.Y = minPosInterp.Y * MatcherParams.FineBlockStep.Height + (pattern.Size.Height - patternSizeReal.Height) / 2f;
                // Subtracting half the pattern size turns the grid position into an offset from
                // the centre, which is halved below and then added by RefineMatch.
                minPosInterp.X = minPosInterp.X - pattern.Size.Width / 2f;
                minPosInterp.Y = minPosInterp.Y - pattern.Size.Height / 2f;

                minPosInterp.X /= 2f;
                minPosInterp.Y /= 2f;

                return minPosInterp;
            }
        }

        /// <summary>
        /// Cuts a pattern-sized window around position and shifts the window centre by the
        /// DoRefineMatch offset. A window that would leave the image returns position unchanged.
        /// The centre comes from the integer rectangle, so it can differ slightly from position
        /// even before the offset.
        /// </summary>
        private PointF RefineMatch(RawImage image, RawImage pattern, PointF position)
        {
            var matchRect = Proc.Geometric.GetCutRectanlge(position, pattern.Size);
            var matchCenter = new PointF((matchRect.Left + matchRect.Right) / 2f, (matchRect.Top + matchRect.Bottom) / 2f);
            
            if (matchRect.Left < 0 || matchRect.Right > image.Size.Width || matchRect.Top < 0 || matchRect.Bottom > image.Size.Height)
                return position;
            
            using (var cut = Ripl.Conversions.Copy(image, matchRect)) 
            {
                var offset = DoRefineMatch(cut, pattern);
                matchCenter.X += offset.X;
                matchCenter.Y += offset.Y;
            }

            return matchCenter;
        }

        /// <summary>
        /// A peak whose refinement throws ArgumentException keeps its corrected coarse position;
        /// any other exception propagates out of Match.
        /// </summary>
        private void RefinePeaks(List<Peak> peaks, RawImage image, RawImage pattern)
        {
            for (int i = peaks.Count - 1; i >= 0; i--)
            {
                var peak = peaks[i];
                try
                {
                    peak.Position = RefineMatch(image, pattern, peak.Position);
                    peaks[i] = peak;
                }
                catch (ArgumentException)
                {
                }
            }
        }

        /// <summary>
        /// Maps a coarse-grid peak to pixels. With 4x4 blocks, step 4 and a 30-pixel width there
        /// are (30-4)/4+1 = 7 cells covering 28 pixels. Since 7 is odd, X drops by 0.5, so X = 10
        /// becomes 9.5*4 + (30-28)/2 = 39.
        /// </summary>
        private PointF CorrectPeak(PointF position, Size blockSize, Size blockStep, Size patternSize)
        {
            var rougResoultionCounts = new Size((patternSize.Width - blockSize.Width) / blockStep.Width + 1, (patternSize.Height - blockSize.Height) / blockStep.Height + 1);
            var patternSizeReal = new Size(rougResoultionCounts.Width * blockStep.Width, rougResoultionCounts.Height * blockStep.Height);

            if (rougResoultionCounts.Width % 2 == 1)
                position.X -= 0.5f;
            if (rougResoultionCounts.Height % 2 == 1)
                position.Y -= 0.5f;

            position.X = position.X * blockStep.Width + (patternSize.Width - patternSizeReal.Width) / 2f;
            position.Y = position.Y * blockStep.Height + (patternSize.Height - patternSizeReal.Height) / 2f;
            return position;
        }

        /// <summary>
        /// Builds one correlation map from HOG bins; the image's bins follow the progresive flag,
        /// while the pattern's bins are always progressive. The loop indexes both arrays up to
        /// bins. The returned map belongs to the caller. Bin images are disposed here in every
        /// case, but the map itself only when an exception escapes.
        /// </summary>
        private RawImage CorssCorrelateHog(RawImage originalImage, RawImage originalPattern, int bins, Size blockSize, Size stepSize, bool progresive, bool inverseFilter, CorrelateOptions correlationOptions, HogAccumulationOptions accumulationOption)
        {
            RawImage[] hogImages = null;
            RawImage[] hogPatterns = null;
            RawImage corrImage = null;
            try
            {
                var hog = new HistogramsOfGradients();
                hogImages = hog.ComputeHogBins(originalImage, bins, blockSize, stepSize, progresive);
                hogPatterns = hog.ComputeHogBins(originalPattern, bins, blockSize, stepSize, true);

                corrImage = new RawImage(hogImages[0].Size, RawImage.Encoding.Float, 32, RawImage.Access.ReadWrite);
                // For Multiply the accumulator starts at 1, so the first product equals the first
                // bin; Add sums into the newly allocated image.
                if (accumulationOption == HogAccumulationOptions.Multiply)
                    Ripl.Basic.SetTo(corrImage, 1.0f);

                for (int i = 0; i < bins; i++)
                {
                    var hogImage = hogImages[i];
                    var hogPattern = hogPatterns[i];

                    RawImage hogCorrImage = null;
                    try
                    {
                        // inverseFilter selects Proc's correlate-and-filter path over the plain
                        // RIPL correlation; DoRefineMatch always passes false.
                        if (inverseFilter)
                            hogCorrImage = Proc.Filters.CrossCorrelateAndFilter(hogImage, hogPattern, correlationOptions);
                        else
                            hogCorrImage = Ripl.Filters.CrossCorrelate(hogImage, hogPattern, correlationOptions);

                        switch (accumulationOption)
                        {
                            case HogAccumulationOptions.Add:
                                Ripl.Basic.Add(corrImage, hogCorrImage, corrImage);
                                break;
                            case HogAccumulationOptions.Multiply:
                                // Before multiplying in, each bin map is blurred with sigma 0.5,
                                // normalized and raised by 1.
                                Ripl.Filters.Gauss(hogCorrImage, 0.5, hogCorrImage);
                                Ripl.Basic.Normalize(hogCorrImage, hogCorrImage);
                                Ripl.Basic.Add(hogCorrImage, 1.0, hogCorrImage);
                                Ripl.Basic.Multiply(corrImage, hogCorrImage, corrImage);
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(accumulationOption), accumulationOption, "Unexpected accumulation option");
                        }

                    }
                    finally
                    {
                        hogCorrImage?.Dispose();
                    }
                }
            }
            catch
            {
                corrImage?.Dispose();
                throw;
            }
            finally
            {
                if (hogImages != null)
                    foreach (var image in hogImages)
                        image.Dispose();

                if (hogPatterns != null)
                    foreach (var hogPattern in hogPatterns)
                        hogPattern.Dispose();
            }
            // The accumulated map is normalized once more after all bins, whichever accumulation
            // was used.
            Ripl.Basic.Normalize(corrImage, corrImage);
            return corrImage;
        }
    }
}

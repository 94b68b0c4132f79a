using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.DataTypes;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// Shared peak, masked-statistics and Gaussian-fit helpers that work on float pixel access to
    /// RawImage.
    /// </summary>
    public class Statistics : IStatistics
    {
        /// <summary>
        /// Algorithm for finding the peaks (spots or islands)
        /// </summary>
        /// <param name="corrImage">The cross-correlation image</param>
        /// <param name="numberOfPeaks">Number of peaks (spots or islands) to find</param>
        /// <returns>List of peak structures</returns>
        public List<Peak> FindPeaks(RawImage corrImage, int numberOfPeaks, Size peakSize)
        {
            // May hold fewer than numberOfPeaks entries, because a search that throws
            // ArgumentException adds nothing.
            List<Peak> peaks = new List<Peak>();

            // Loop over and find the desired number of peaks
            using (RawImage mask = corrImage.Clone(RawImage.Access.Read))
            {
                for (int index = 0; index < numberOfPeaks; index++)
                {
                    try
                    {
                        // Search runs on the mask. Erasing the previous peak first keeps the same
                        // maximum from being found again.
                        Peak p = GetPeak(mask, corrImage);
                        peaks.Add(p);
                        // Must follow Add; the next GetPeak sees this region already lowered to
                        // the mask minimum.
                        RemovePeak(mask, p.Position, peakSize);
                    }
                    // Ignore if there is no peak.
                    catch (System.ArgumentException)
                    { }
                }
            }
            return peaks; 
        }

        /// <summary>
        /// Calculates image mean excluding a given zone.
        /// </summary>
        /// <param name="image">RawImage from which to calculate mean.</param>
        /// <param name="exclusionZone">Rectangle representing a zone to be excluded.</param>
        /// <returns>Mean of raw image not including pixels in zone.</returns>
        public double MeanExcept(RawImage image, Rectangle exclusionZone)
        {
            // Sum in double to limit rounding over many float pixels.
            double imageSum = 0.0;
            double imagePixlCount = 0.0;

            int imageWidth = image.Size.Width;
            int imageHeight = image.Size.Height;

            using (RawImage.ReadAccessor<float> IAcc = image.GetReadAccess<float>())
            {
                for (int iy = 0; iy < imageHeight; iy++)
                {
                    for (int ix = 0; ix < imageWidth; ix++)
                    {
                        // A pixel counts when it lies outside the half-open zone [Left, Right) x
                        // [Top, Bottom).
                        if (ix < exclusionZone.Left || ix >= exclusionZone.Right || iy < exclusionZone.Top || iy >= exclusionZone.Bottom)
                        {
                            imagePixlCount++;
                            imageSum += IAcc[iy, ix];

                        }
                        else
                        {
                            // Jumps over the rest of the zone in this row; the loop increment then
                            // moves ix to exclusionZone.Right.
                            ix = exclusionZone.Right - 1;
                        }
                    }
                }
            }

            // If every pixel is excluded, this is 0/0 and returns NaN.
            return imageSum / imagePixlCount;
        }

        /// <summary>
        /// Gets maximum value of an image excluding pixels that are in a given exclusion zone. 
        /// </summary>
        /// <param name="image">RawImage to calculate max.</param>
        /// <param name="exclusionZone">Rectangle representing a zone to be excluded.</param>
        /// <returns>Max within the given raw image excluding pixels in given rectangle.</returns>
        public double MaxExcept(RawImage image, Rectangle exclusionZone)
        {
            // Stays negative infinity when every pixel is excluded.
            double max = double.NegativeInfinity;

            int imageWidth = image.Size.Width;
            int imageHeight = image.Size.Height;

            // Loop over every pixel in the image, except excluded pixels.
            using (RawImage.ReadAccessor<float> IAcc = image.GetReadAccess<float>())
            {
                for (int iy = 0; iy < imageHeight; iy++)
                {
                    for (int ix = 0; ix < imageWidth; ix++)
                    {
                        if (ix < exclusionZone.Left || ix >= exclusionZone.Right || iy < exclusionZone.Top || iy >= exclusionZone.Bottom)
                        {
                            if (IAcc[iy, ix] > max)
                            {
                                max = IAcc[iy, ix];
                            }
                        }
                        else
                        {
                            // Jumps past the excluded columns of this row, as in MeanExcept.
                            ix = exclusionZone.Right - 1;
                        }                        
                    }
                }
            }

            return max;
        }

        /// <summary>
        /// Test quality of match on multiple gaussian sizes.
        /// </summary>
        /// <param name="image">Image to test</param>
        /// <param name="maxGaussianSize">Maximum Gaussian size.</param>
        /// <param name="steps">Number of equal steps of Gaussian size.</param>
        /// <returns>Max quality of fits.</returns>
        public double MultiGaussianFit(RawImage image, double maxGaussianSize, int steps)
        {
            // Tries Gaussian sizes i * maxGaussianSize / steps for i = 0 .. steps-1, so
            // maxGaussianSize itself is never tried. For example, max 10 with steps 5 tries 0, 2,
            // 4, 6 and 8.
            RawImageImplementation riImg = new RawImageImplementation();

            // Starts at zero, so a result of 0 also covers the case where every step's quality is
            // zero or negative.
            double maxQualityOfFit = 0.0;
            // With steps equal to 0 the loop body never runs and the method returns 0.
            double spotSizeStep = maxGaussianSize / steps;

            // Loop over each step of gauss to match MultiGauss.
            for (int i = 0; i < steps; i++)
            {
                double spotSize = i * spotSizeStep;
                double qualityOfFitForStep;

                using (RIPL riplWrapper = new RIPL())
                using (RawImage gaussImgUsed = riImg.Filters.Gauss(new System.Windows.Size(spotSize, spotSize), image.Size))
                {                    
                    // A new wrapper and a new Gaussian image are created and disposed for every
                    // step.
                    qualityOfFitForStep = riplWrapper.Statistics.QualityOfMatch(image, gaussImgUsed);
                }
                if (qualityOfFitForStep > maxQualityOfFit)
                {      
                    maxQualityOfFit = qualityOfFitForStep;
                }
            }

            return maxQualityOfFit; 
        }

        /// <summary>
        /// Function for getting the highest peak
        /// </summary>
        /// <param name="mask">Holder for the mask</param>
        /// <param name="corrImage">The cross-correlation image</param>
        /// <returns>A Peak structure containing the peak value and position</returns>
        static Peak GetPeak(RawImage mask, RawImage corrImage)
        {
            Point peakPosition;
            double maxValue;
            // Compute the position of the maximum by operating on the mask image
            using (RIPL riplWrapper = new RIPL())
            {
                peakPosition = riplWrapper.Statistics.MaximumPosition(mask);
            }
            // Get the peak value using the peak position
            using (RawImage.ReadAccessor<float> corrReadAcc = corrImage.GetReadAccess<float>())
                maxValue = corrReadAcc[peakPosition];

            return new Peak() { Value = maxValue, Position = peakPosition };
        }

        /// <summary>
        /// Function for removing a peak based on specified peak position
        /// </summary>
        /// <param name="corrImage">The cross-correlation image</param>
        /// <param name="peakPosition">The peak position at which to remove the peak</param>
        static void RemovePeak(RawImage corrImage, PointF peakPosition, Size peakSize)
        {
            int height = corrImage.Size.Height; int width = corrImage.Size.Width;
            float minValue;
            using (RIPL riplWrapper = new RIPL())
            {
                // The minimum is taken once before any writes, and every erased pixel is set to
                // this value.
                minValue = Convert.ToSingle(riplWrapper.Statistics.Minimum(corrImage));
            }
            // The fill compares each neighbour with the value its pixel had before it was erased.
            using (RawImage beforeErasing = corrImage.Clone(RawImage.Access.Read))
            using (RawImage.ReadAccessor<float> beforeErasingAcc = beforeErasing.GetReadAccess<float>())
            using (RawImage.WriteAccessor<float> corrWriteAcc = corrImage.GetWriteAccess<float>())
            {
                // 8 neighborhood search - Replace all surrounding pixels that are above a threshold as well
                Queue<Point> queue = new Queue<Point>();

                // AwayFromZero rounding sends 2.5 to 3 rather than to the even 2.
                var center = new Point((int)Math.Round(peakPosition.X, MidpointRounding.AwayFromZero), (int)Math.Round(peakPosition.Y, MidpointRounding.AwayFromZero));

                // A centre outside the image skips the fill, but the rectangle step below still
                // runs.
                if (0 <= center.X && center.X < width &&
                    0 <= center.Y && center.Y < height)
                {
                    queue.Enqueue(center);
                    // Pixels are set to the minimum as they are enqueued. Later tests require a
                    // value above the minimum, so no pixel is queued twice.
                    corrWriteAcc[center] = minValue;
                }

                while (queue.Count > 0)
                {
                    Point pt = queue.Dequeue();
                    float maxVal = beforeErasingAcc[pt] * 1.01f;

                    Point newpt = new Point(pt.X - 1, pt.Y);

                    if (newpt.X >= 0 && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }

                    newpt = new Point(pt.X, pt.Y - 1);
                    if (newpt.Y >= 0 && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }

                    newpt = new Point(pt.X + 1, pt.Y);
                    if (newpt.X < width && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }

                    newpt = new Point(pt.X, pt.Y + 1);
                    if (newpt.Y < height && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }

                    // diagonal neighbours
                    newpt = new Point(pt.X - 1, pt.Y - 1);
                    if (newpt.X >= 0 && newpt.Y >= 0 && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt);
                        corrWriteAcc[newpt] = minValue;
                    }

                    newpt = new Point(pt.X + 1, pt.Y - 1);
                    if (newpt.X < width && newpt.Y >= 0 && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }

                    newpt = new Point(pt.X + 1, pt.Y + 1);
                    if (newpt.X < width && newpt.Y < height && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }

                    newpt = new Point(pt.X - 1, pt.Y + 1);
                    if (newpt.X >= 0 && newpt.Y < height && corrWriteAcc[newpt] < maxVal && corrWriteAcc[newpt] > minValue)
                    {
                        queue.Enqueue(newpt); corrWriteAcc[newpt] = minValue;
                    }
                }

                // Using rectangle, erase peaks that could now remain due to their distance from the peak (i.e. the NCC net searching can't find the peak even
                // though it's level is higher than average)
                if (!peakSize.IsEmpty)
                {
                    // Convert.ToInt32 rounds halves to even. For example, a peak at X 10.4 with
                    // Width 5 gives 7.9, so X is 8, and columns 8 to 12 are cleared.
                    Rectangle selectionRect = new Rectangle()
                    {
                        X = Convert.ToInt32(peakPosition.X - peakSize.Width / 2.0),
                        Y = Convert.ToInt32(peakPosition.Y - peakSize.Height / 2.0),
                        Width = peakSize.Width,
                        Height = peakSize.Height
                    };

                    for (int y = selectionRect.Top; y < selectionRect.Bottom; y++)
                    {
                        int row = y;
                        // Parts of the rectangle outside the image are skipped one row or column
                        // at a time.
                        if (row < 0 || row >= height) continue;       // Safety Check

                        for (int x = selectionRect.Left; x < selectionRect.Right; x++)
                        {
                            int col = x;
                            if (col < 0 || col >= width)
                                continue;
                            corrWriteAcc[row, col] = minValue;
                        }
                    }
                }
                // Called after all writes and before the accessor is disposed.
                corrWriteAcc.Invalidate();
            }
        }
    }
}

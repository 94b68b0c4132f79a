/*
 * Computes histograms of oriented gradients over a grid of blocks that may overlap. ComputeHogBins
 * recodes the input to float and takes normalized magnitude and orientation from
 * Filters.ComputeGradientMagnitudeAndOrientation. ComputeHistograms fills a [block row, block
 * column, bin] array, and HistogramsToImages turns each bin into an image. Orientations are folded
 * into 0..PI, so opposite gradient directions share a bin.
 */
using System;
using System.Drawing;
using Rendario.Imaging;
using static System.Math;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class HistogramsOfGradients
    {
        /// <summary>
        /// Returns one image per bin, blocksX wide and blocksY high, and the caller disposes them.
        /// threshold is compared with the normalized magnitude.
        /// </summary>
        public RawImage[] ComputeHogBins(RawImage input, int bins, Size blockSize, Size blockStep, bool progresive = false, double threshold = 0.0)
        {
            var instance = new RawImageImplementation();
            using (var ripl = new RIPL())
            using (var floatInput = ripl.Conversions.Recode(input, 32, RawImage.Encoding.Real))
            using (var magnitude = new RawImage(floatInput.Size, RawImage.Encoding.Real, 32))
            using (var orientation = new RawImage(floatInput.Size, RawImage.Encoding.Real, 32))
            {
                instance.Filters.ComputeGradientMagnitudeAndOrientation(floatInput, magnitude, orientation);
                var histograms = ComputeHistograms(magnitude, orientation, bins, blockSize, blockStep, progresive, threshold);
                return HistogramsToImages(histograms);
            }
        }

        /// <summary>
        /// Splits the array along its last dimension: histograms[y, x, b] becomes pixel (y, x) of
        /// image b.
        /// </summary>
        private RawImage[] HistogramsToImages(float[,,] histograms)
        {
            var height = histograms.GetLength(0);
            var width = histograms.GetLength(1);
            var length = histograms.GetLength(2);
            var result = new RawImage[length];

            for (var hist = 0; hist < length; hist++)
            {
                result[hist] = new RawImage(width, height, RawImage.Encoding.Real, 32);
                using (var accessor = result[hist].GetWriteAccess<float>())
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            accessor[y, x] = histograms[y, x, hist];
                        }
                    }
                }
            }
            return result;
        }

        private float[,,] ComputeHistograms(RawImage magnitude, RawImage orientation, int bins, Size blockSize,
            Size blockStep, bool progresive, double threshold)
        {
            // Counts the block positions that fit completely. Example: a 64-wide image with
            // 16-wide blocks and step 8 gives (64 - 16) / 8 + 1 = 7. Leftover pixels at the right
            // or bottom are not covered.
            var blocksX = (magnitude.Size.Width - blockSize.Width) / blockStep.Width + 1;
            var blocksY = (magnitude.Size.Height - blockSize.Height) / blockStep.Height + 1;

            var hist = new float[blocksY, blocksX, bins];
            var binOrientation = (float)(PI / bins);

            using (var rMag = magnitude.GetReadAccess<float>())
            using (var rOri = orientation.GetReadAccess<float>())
            {
                for (var y = 0; y < blocksY; y++)
                {
                    for (var x = 0; x < blocksX; x++)
                    {
                        for (var blX = 0; blX < blockSize.Width; blX++)
                        {
                            for (var blY = 0; blY < blockSize.Height; blY++)
                            {
                                float mag = rMag[y * blockStep.Height + blY, x * blockStep.Width + blX];

                                // A magnitude below threshold adds a total of 1 spread evenly over
                                // all bins, so it counts without favoring a direction.
                                if (mag < threshold)
                                {
                                    // distribute
                                    for (int i = 0; i < bins; i++)
                                        hist[y, x, i] += 1.0f / bins;
                                }
                                else
                                {
                                    float ori = rOri[y * blockStep.Height + blY, x * blockStep.Width + blX];
                                    // Orientation is shifted by one bin width, then folded: values
                                    // above PI lose PI and negative values gain PI. Example with 9
                                    // bins: -PI/2 becomes -7PI/18 and then 11PI/18. That gives pos
                                    // = 5.5, so bins 5 and 6 get 0.5 each.
                                    ori += binOrientation;
                                    if (ori > PI)
                                    {
                                        if (ori > 2 * PI)
                                            ori -= (float)(2 * PI);
                                        else
                                            ori -= (float)PI;
                                    }
                                    else if (ori < 0)
                                    {
                                        ori += (float)PI;
                                    }

                                    var pos = ori / PI * bins;

                                    // Linear split between the two nearest bins; pos 2.3 puts 0.7
                                    // into bin 2 and 0.3 into bin 3, a whole pos all into its own
                                    // bin, and pos == bins (ori == PI) all into bin 0.
                                    var ceil = (float)(Math.Min(Math.Floor(pos), bins - 1) + 1 - pos);
                                    var floor = 1.0f - ceil;

                                    var floorBin = (int)Floor(pos);
                                    if (floorBin == bins)
                                        floorBin = bins - 1; // ori == PI instead of 0
                                    var ceilBin = floorBin + 1;
                                    if (ceilBin == bins)
                                        ceilBin = 0;

                                    //Inverse trilinear intepolation - spreading the value over neighborhood to reduce clipping artifacts
                                    if (progresive)
                                    {
                                        // With progresive set, both shares are weighted by
                                        // magnitude. The else branch gives every pixel above
                                        // threshold a total vote of 1 regardless of strength.
                                        hist[y, x, floorBin] += ceil * mag;
                                        hist[y, x, ceilBin] += floor * mag;
                                    }
                                    else
                                    {
                                        hist[y, x, floorBin] += ceil;
                                        hist[y, x, ceilBin] += floor;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return hist;
        }
    }
}

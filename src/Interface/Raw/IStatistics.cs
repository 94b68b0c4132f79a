using System;
using System.Collections.Generic;
using System.Drawing;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw.DataTypes;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IStatistics
    {
        /// <summary>
        /// Peak.Position comes from integer pixel positions in the shown implementation. An empty
        /// peakSize disables rectangle erasing.
        /// </summary>
        List<Peak> FindPeaks(RawImage corrImage, Int32 numberOfPeaks, Size peakSize);
        /// <summary>
        /// Calculates image mean excluding a given zone.
        /// </summary>
        /// <param name="image">RawImage from which to calculate mean.</param>
        /// <param name="exclusionZone">Rectangle representing a zone to be excluded.</param>
        /// <returns>Mean of raw image not including pixels in zone.</returns>
        double MeanExcept(RawImage image, Rectangle exclusionZone);
        /// <summary>
        /// Gets maximum value of an image excluding pixels that are in a given exclusion zone. 
        /// </summary>
        /// <param name="image">RawImage to calculate max.</param>
        /// <param name="exclusionZone">Rectangle representing a zone to be excluded.</param>
        /// <returns>Max within the given raw image excluding pixels in given rectangle.</returns>
        double MaxExcept(RawImage image, Rectangle exclusionZone);
        /// <summary>
        /// Test quality of match on multiple gaussian sizes.
        /// </summary>
        /// <param name="image">Image to test</param>
        /// <param name="maxGaussianSize">Maximum Gaussian size.</param>
        /// <param name="steps">Number of equal steps of Gaussian size.</param>
        /// <returns>Max quality of fits.</returns>
        double MultiGaussianFit(RawImage image, Double maxGaussianSize, Int32 steps);
    }
}

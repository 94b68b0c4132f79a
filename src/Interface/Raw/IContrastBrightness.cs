using System.Collections.Generic;
using System.Drawing;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Histogram operations. Bin counts follow the image bit depth, giving 2^bits bins.
    /// </summary>
    public interface IContrastBrightness
    {
        /// <summary>
        /// The tail fractions choose the input levels that map to BottomGrayLevel and TopGrayLevel.
        /// </summary>
        RawImage StretchHistogram(RawImage img, double BottomTailFraction, double TopTailFraction, double BottomGrayLevel, double TopGrayLevel);
        RawImage MatchHistogram(RawImage img, RawImage masterImg);
        /// <summary>
        /// Takes a precomputed master histogram instead of a master image.
        /// </summary>
        RawImage MatchHistogram(RawImage img, int[] masterHistogram);
        /// <summary>
        /// Returns a gray-level map that ApplyHistogramMap can apply later, so one map can be
        /// reused across images.
        /// </summary>
        int[] MapHistogram(RawImage img, int[] masterHistogram);
        RawImage ApplyHistogramMap(RawImage img, int[] histogramMap);
        /// <summary>
        /// Returns the per bin histogram pixel counts of the given 
        /// image. The result is a histogram with 2^bit elements.
        /// </summary>
        int[] Histogram(RawImage image);
        /// <summary>
        /// Normalizes the given image based on the lower and upper limit.
        /// The normalized image will have a maximum shade of 2^(bit of 
        /// image) minus one.
        /// </summary>
        /// <param name="image">The image to normalize.</param>
        /// <param name="lowerLimit">The lower limit that shall become 0.</param>
        /// <param name="upperLimit">The upper limit that shall become the maximum shade of the image's bit.</param>
        /// <param name="maxImageBitShade">The max image shade for a specific image bit count.</param>
        RawImage NormalizeMinMax(RawImage image, int lowerLimit, int upperLimit, double maxImageBitShade);
        /// <summary>
        /// Computes and sums the pixel in the given polygon and between the given lower and upper limit.
        /// histogramSize defines the size of the stored histogram.
        /// Examples:
        /// A 8 bit image with histogramSize 256 returns the #pixels with a shade lower than the lower limit.
        /// A 12 bit image with histogramSize 4096 returns the #pixels between the given range.
        /// A 16 bit image with histogramSize 65536 returns the #pixels with a shade greater than the upper limit.
        /// </summary>
        /// <param name="image">The image to calculate the histogram</param>
        /// <param name="polygon">The polygon that specifies the pixel region to compute the histogram.</param>
        /// <param name="lowerLimit">The lower limit to calculate the pixel count.</param>
        /// <param name="upperLimit">The upper limit to calculate the pixel count.</param>
        /// <param name="histogramSize">The size of the histogram</param>
        long GetPolygonHistogramPixelCountInRange(RawImage image, List<Point> polygon, int lowerLimit, int upperLimit, int histogramSize);
    }
}

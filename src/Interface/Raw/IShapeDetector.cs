using System.Drawing;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Run and RunIsShapeInCenter share the same detection parameters.
    /// </summary>
    public interface IShapeDetector
    {
        /// <summary>
        /// These bitmaps expose intermediate images from the last run.
        /// </summary>
        Bitmap ThresholdBitmap { get; }
        Bitmap DilationBitmap { get; }
        Bitmap SourceBitmap { get; }
        Bitmap ContourBitmap { get; }
        /// <summary>
        /// Detects large contours and returns the area of the largest detected contour in pixel.
        /// </summary>
        /// <param name="rawImg">RawImage to be analyzed.</param>
        /// <param name="areaThresh">Area threshould used for finding countours. The points of a cprtain contour have to be smaller than this value.</param>
        /// <param name="roiRect">Rectangle of region of interest used for detection.</param>
        /// <param name="falsePositiveCheckPoint">The position of the point for false positive check.</param>
        /// <param name="saveDebugImages">Set flag if images shall be saved.</param>
        /// <returns>Area of larges contour in pixel.</returns>
        double Run(RawImage rawImg, double areaThresh, Rectangle roiRect, Point falsePositiveCheckPoint, bool saveDebugImages = false);
        /// <summary>
        /// Checks if shape (in our case apertures) is in the center.
        /// This has been implemented for the exclasive use of SmartUniformillumination.
        /// </summary>
        /// <param name="rawImg">RawImage to be analyzed.</param>
        /// <param name="areaThresh">Area threshould used for finding countours. The points of a cprtain contour have to be smaller than this value.</param>
        /// <param name="roiRect">Rectangle of region of interest used for detection.</param>
        /// <param name="falsePositiveCheckPoint">The position of the point for false positive check.</param>
        /// <param name="centerRadius">Displazement radius in pixel. The center apertures are expected to be in this radius.</param>
        /// <param name="saveDebugImages">Set flag if images shall be saved.</param>
        /// <returns>Returns true if the shape is in the center, false if not.</returns>
        bool RunIsShapeInCenter(RawImage rawImg, double areaThresh, Rectangle roiRect, Point falsePositiveCheckPoint, double centerRadius, bool saveDebugImages = false);
        /// <summary>
        /// Calculates the area of a given contour (Point array in pixel domain)
        /// </summary>
        /// <returns>Area of contour in pixel.</returns>
        double ContourArea(PointF[] points);
    }
}

/*
 * Detects sample on a probe within a region of interest. Run returns a number, and the four bitmap
 * properties expose the processing stages as images.
 */
using System.Drawing;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface ISampleOnProbeDetection
    {
        Bitmap ThresholdBitmap { get; }
        Bitmap DilationBitmap { get; }
        Bitmap SourceBitmap { get; }
        Bitmap ContourBitmap { get; }
        double Run(RawImage rawImg, double areaThresh, Rectangle roiRect, Point falsePositiveCheckPoint, bool saveDebugImages = false);
    }
}

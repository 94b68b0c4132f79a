/*
 * Delegates sample-on-probe detection to a single ShapeDetector kept for this object's lifetime,
 * forwarding its arguments unchanged. The four bitmap properties read that detector's results, so
 * they reflect the latest Run on this instance.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using OpenCvSharp;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class SampleOnProbeDetection : ISampleOnProbeDetection
    {
        ShapeDetector mShapeDetector = new ShapeDetector();
        public Bitmap ThresholdBitmap { get => mShapeDetector.ThresholdBitmap; }
        public Bitmap DilationBitmap { get => mShapeDetector.DilationBitmap; }
        public Bitmap SourceBitmap { get => mShapeDetector.SourceBitmap; }
        public Bitmap ContourBitmap { get => mShapeDetector.ContourBitmap; }

        public double Run(RawImage rawImg, double areaThresh, Rectangle roiRect, System.Drawing.Point falsePositiveCheckPoint, bool saveDebugImages = false)
        {
            return mShapeDetector.Run(rawImg, areaThresh, roiRect, falsePositiveCheckPoint, saveDebugImages);
        }
    }
}

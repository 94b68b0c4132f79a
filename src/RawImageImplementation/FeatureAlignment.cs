/*
 * Factory that creates a new drift correction, pattern match or image shift object on every call.
 * The three GetDriftCorrectedImaging overloads differ only in whether a reduced area and a total
 * frame count are passed to the DriftCorrectedImaging constructor.
 */
using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class FeatureAlignment : IFeatureAlignment
    {
        public IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings, uint totalNumberOfFrames)
        {
            return new DriftCorrectedImaging(firstImage, reducedAreaDciSettings, totalNumberOfFrames);
        }
        public IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings)
        {
            return new DriftCorrectedImaging(firstImage, reducedAreaDciSettings);
        }
        public IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage)
        {
            return new DriftCorrectedImaging(firstImage);
        }
        public IImagePatternMatch GetPatternMatcher()
        {
            return new ImagePatternMatch();

        }
        public IImageShiftMeasurement GetImageShiftMeasurer()
        {
            return new ImageShiftMeasurer();
        }
    }
}

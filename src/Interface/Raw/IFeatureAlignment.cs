/*
 * Factory for alignment tools. It creates drift-corrected imaging sessions seeded with a first
 * image, which can be limited to a rectangle and a frame count, and it also creates pattern
 * matchers and image shift measurers.
 */
using Rendario.Imaging;
using System.Drawing;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IFeatureAlignment
    {
        IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage);
        IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings);
        IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings, uint totalNumberOfFrames);
        IImagePatternMatch GetPatternMatcher();
        IImageShiftMeasurement GetImageShiftMeasurer();
    }
}

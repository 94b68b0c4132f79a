/*
 * Filters on RawImage: correlation, blur compensation, Wiener filtering, deblurring, gradients and
 * Gaussian image creation. WienerFilter, Deblur and ComputeGradientMagnitudeAndOrientation return
 * void and write into images the caller passes in.
 */
using System.Drawing;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IFilters
    {
        /// <summary>
        /// Passing CorrelateOptions.None selects the default options, which the enum describes as
        /// mutual correlation.
        /// </summary>
        RawImage CrossCorrelateAndFilter(RawImage input1, RawImage input2, CorrelateOptions options = CorrelateOptions.None);
        RawImage CompensateSpotSizeBlur(RawImage image, double imageSpotSize, double imagePixelSize);
        void WienerFilter(RawImage image, RawImage kernel, double snr, RawImage output);
        void Deblur(RawImage image, double sigma, double snr, RawImage output);
        void ComputeGradientMagnitudeAndOrientation(RawImage input, RawImage magnitude, RawImage orientation);
        /// <summary>
        /// MultiGaussianFit calls this with equal width and height, starting at size zero.
        /// </summary>
        Rendario.Imaging.RawImage Gauss(System.Windows.Size gaussSize, Size imageSize);
    }
}

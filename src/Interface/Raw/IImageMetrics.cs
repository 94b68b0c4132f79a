/*
 * Gives an image's resolution either as a pixel value or as a length.
 */
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IImageMetrics
    {
        double CalcImageResInPixels(IMicroscopeImageQuantified image);
        Length CalcImageResInMeters(IMicroscopeImageQuantified image);
    }
}

/*
 * Finds motion by subtracting two images, then cleaning the difference with a given closing level.
 */
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IMotionDetection
    {
        RawImage CreateDifferenceImage(RawImage minuend, RawImage subtrahend);
        RawImage CleanDifferenceImage(RawImage differenceImage, int closingLevel);
    }

}

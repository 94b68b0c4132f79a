/*
 * Pixel transforms: gradient trend correction, Scharr and Sobel edge filters, and the square root
 * of the summed squared pixels, which is the image's Euclidean norm.
 */
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IRawImageTransform
    {
        RawImage GradientTrendCorrection(RawImage imageToCorrect, double gausSigma = 0.0, string trendImageSavePath = "");       
        RawImage Scharr(RawImage image, bool detectVerticalEdges, bool detectHorizontalEdges, bool shiftAndScale = false);
        RawImage Sobel(RawImage image, bool detectVerticalEdges, bool detectHorizontalEdges, int kernelSize, bool shiftAndScale = false);
        double SqrtOfSumOfSqrPixels(RawImage image);
    }
}

using Rendario.Imaging;
using System.Drawing;

using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Format changes and region copies of raw images.
    /// </summary>
    public interface IConversions
    {
        RawImage Recode(RawImage image, Reformat_Layout layout, int bits, RawImageEncoding encoding);
        /// <summary>
        /// Cast and Copy take the same arguments. Both work only on sourceRect of the source image.
        /// </summary>
        RawImage Cast(RawImage sourceImage, Rectangle sourceRect);
        RawImage Copy(RawImage sourceImage, Rectangle sourceRect);
        /// <summary>
        /// Adds k images. Sum divided by the number of frames.
        /// The input refers to the first image the output.        
        ///                              A
        ///          output = -----------------------
        ///               numberOfFrames + |A + B|
        /// </summary>
        /// <param name="imageA">Image A</param>
        /// <param name="imageB">Image B</param>
        /// <returns> Summed Image</returns>
        RawImage Integrate(RawImage imageA, RawImage imageB, int numberOfFrames);
    }
}

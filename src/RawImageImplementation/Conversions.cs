/*
 * Thin wrappers, each opening a RIPL instance for one call. Recode changes layout, bit depth and
 * encoding; Cast and Copy take a rectangle out of an image; Integrate blends a new frame into a
 * running average.
 */
using System.Windows;
using System.Text;
using Rendario.Imaging;
using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw;
using Enums = Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class Conversions : IConversions
    {
        public RawImage Recode(RawImage image, Enums.Reformat_Layout layout, int bits, Enums.RawImageEncoding encoding)
        {
            using (RIPL ripl = new RIPL())
            using (RIPL.Note note = ripl.Note())
            {
                return ripl.Conversions.Recode(image, layout, bits, encoding);
            }
        }

        public RawImage Cast(RawImage sourceImage, Rectangle sourceRect)
        {
            // The result is allocated at the rectangle's size with the source's encoding and bit
            // depth, and RIPL then fills it.
            RawImage result = new RawImage(sourceRect.Width, sourceRect.Height, sourceImage.Descriptor.Encoding, sourceImage.Descriptor.Bits, RawImage.Access.CopyOut);
            using (RIPL ripl = new RIPL())
                ripl.Conversions.Cast(result, sourceImage, sourceRect);
            return result;
        }

        public RawImage Copy(RawImage sourceImage, Rectangle sourceRect)
        {
            using (RIPL ripl = new RIPL())
                return ripl.Conversions.Copy(sourceImage, sourceRect);
        }
        public RawImage Integrate(RawImage imageA, RawImage imageB, int numberOfFrames)
        {
            // Running-average weights are beta = 1 / numberOfFrames and alpha = 1 - beta; for 4
            // frames that is 0.75 of imageA and 0.25 of imageB. imageA itself is returned, so the
            // result depends on Blend writing into it.
            double alpha = 1.0;
            double beta = 1.0 / numberOfFrames;
            alpha = 1.0 - beta;
            using (RIPL ripl = new RIPL())
                ripl.Basic.Blend(imageA, imageB, new PointF(0.0f, 0.0f), alpha, beta);

            return imageA;
        }

    }
}

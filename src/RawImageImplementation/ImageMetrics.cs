using System;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// The resolution is the full width at half maximum of the central peak of the image's
    /// normalized autocorrelation, so a blurrier image gives a larger figure.
    /// </summary>
    class ImageMetrics : IImageMetrics
    {
        public double CalcImageResInPixels(IMicroscopeImageQuantified image)
        {
            using (RIPL ripl = new RIPL())
            using (RawImage autocorrelation = ripl.Filters.CrossCorrelate(image.Image, image.Image, CorrelateOptions.MutualCorrelation | CorrelateOptions.Center0))
            using (RawImage.ReadAccessor<float> values = autocorrelation.GetReadAccess<float>())
            {
                int width = autocorrelation.Size.Width, height = autocorrelation.Size.Height;
                int cx = width / 2, cy = height / 2;
                double halfMaximum = values[cy, cx] / 2.0;
                double widthX = HalfWidth(x => values[cy, x], cx, 1, width, halfMaximum) + HalfWidth(x => values[cy, x], cx, -1, width, halfMaximum);
                double widthY = HalfWidth(y => values[y, cx], cy, 1, height, halfMaximum) + HalfWidth(y => values[y, cx], cy, -1, height, halfMaximum);
                return (widthX + widthY) / 2.0;
            }
        }

        public Length CalcImageResInMeters(IMicroscopeImageQuantified image)
        {
            return new Length(CalcImageResInPixels(image) * (double)image.Metadata.BinaryResult.PixelSize.Value.X);
        }

        /// <summary>
        /// The distance from the centre, stepping by direction, at which the values fall below half
        /// the maximum, interpolated between the two pixels around it.
        /// </summary>
        private static double HalfWidth(Func<int, float> value, int centre, int direction, int length, double halfMaximum)
        {
            for (int distance = 1; centre + distance * direction >= 0 && centre + distance * direction < length; distance++)
            {
                double current = value(centre + distance * direction);
                if (current < halfMaximum)
                {
                    double previous = value(centre + (distance - 1) * direction);
                    return distance - 1 + (previous - halfMaximum) / (previous - current);
                }
            }
            return direction > 0 ? length - 1 - centre : centre;
        }
    }
}

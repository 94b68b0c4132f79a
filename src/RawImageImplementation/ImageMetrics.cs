using System.Drawing;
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
                Size size = autocorrelation.Size;
                Point centre = new Point(size.Width / 2, size.Height / 2);
                double halfMaximum = values[centre.Y, centre.X] / 2.0;
                double widthX = HalfWidth(values, centre, new Size(1, 0), size, halfMaximum) + HalfWidth(values, centre, new Size(-1, 0), size, halfMaximum);
                double widthY = HalfWidth(values, centre, new Size(0, 1), size, halfMaximum) + HalfWidth(values, centre, new Size(0, -1), size, halfMaximum);
                return (widthX + widthY) / 2.0;
            }
        }

        public Length CalcImageResInMeters(IMicroscopeImageQuantified image)
        {
            return new Length(CalcImageResInPixels(image) * (double)image.Metadata.BinaryResult.PixelSize.Value.X);
        }

        /// <summary>
        /// The distance from the centre, taking the given step, at which the values fall below half
        /// the maximum, interpolated between the two pixels around it.
        /// </summary>
        private static double HalfWidth(RawImage.ReadAccessor<float> values, Point centre, Size step, Size size, double halfMaximum)
        {
            int distance = 1;
            int x = centre.X + step.Width;
            int y = centre.Y + step.Height;
            while (x >= 0 && x < size.Width && y >= 0 && y < size.Height)
            {
                double current = values[y, x];
                if (current < halfMaximum)
                {
                    double previous = values[y - step.Height, x - step.Width];
                    return distance - 1 + (previous - halfMaximum) / (previous - current);
                }
                distance++;
                x += step.Width;
                y += step.Height;
            }
            // The values stay above half the maximum up to the border.
            return distance - 1;
        }
    }
}

/*
 * Resizes images and pads them, mostly to prepare them for FFTs. The taper overloads without a
 * background fill with the image mean and defer to the explicit-background versions.
 * TaperToPowerOfTwo only picks a square power-of-two size and leaves the filling to TaperToSize.
 * Each method returns a new image for the caller to dispose.
 */
using System;
using System.Drawing;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using static System.Math;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class Geometric : Interface.Raw.IGeometric
    {
        public RawImage Scale(RawImage image, Size outSize)
        {
            using (var ripl = new RIPL())
            {
                return ripl.Geometric.Scale(image, outSize);
            }
        }

        /// <summary>
        /// Centers a rectangle of rectangleSize on centerPosition and rounds the top-left corner
        /// away from zero. Example: center (10.5, 7) with size 4x3 gives x = round(8.5) = 9 and y =
        /// round(5.5) = 6.
        /// </summary>
        public Rectangle GetCutRectanlge(PointF centerPosition, Size rectangleSize)
        {
            var width = rectangleSize.Width;
            var height = rectangleSize.Height;
            var x = (int)Round(centerPosition.X - (width / 2f), MidpointRounding.AwayFromZero);
            var y = (int)Round(centerPosition.Y - (height / 2f), MidpointRounding.AwayFromZero);
            return new Rectangle(x, y, width, height);
        }

        public RawImage TaperToSize(RawImage image, int minimalPadding, Size newSize, TaperType type)
        {
            using (var ripl = new RIPL())
            {
                var background = (double)ripl.Statistics.Mean(image);
                return TaperToSize(image, minimalPadding, newSize, type, background);
            }
        }

        public RawImage TaperToSize(RawImage image, int minimalPadding, Size newSize, TaperType type, double background)
        {
            // The image is centered using integer division: 300x200 into 512x512 gives offset
            // (106, 156). The offset is negative when newSize is smaller than the image.
            var tapereOffset = new Size((newSize.Width - image.Descriptor.Width) / 2, (newSize.Height - image.Descriptor.Height) / 2);
            var destPos = new Point(tapereOffset.Width, tapereOffset.Height);

            using (var ripl = new RIPL())
            {
                RawImage tapered;
                switch (type)
                {
                    case TaperType.PasteOnly:
                        {
                            tapered = new RawImage(newSize, image.Descriptor.Encoding, image.Descriptor.Bits);
                            ripl.Basic.SetTo(tapered, background);
                            ripl.Conversions.Paste(tapered, image, destPos);
                            break;
                        }
                    case TaperType.Fade:
                        {
                            // Only the Fade mode uses minimalPadding; it passes it to RIPL's
                            // Taper.
                            tapered = ripl.Filters.Taper(image, newSize, destPos, background, minimalPadding);
                            break;
                        }
                    case TaperType.Periodic:
                        {

                            // Pastes the image at the center and at its eight neighbors, one image
                            // width or height away. Margins no wider than one image therefore hold
                            // wrapped copies instead of plain background.
                            tapered = new RawImage(newSize, image.Descriptor.Encoding, image.Descriptor.Bits);
                            ripl.Basic.SetTo(tapered, background);
                            ripl.Conversions.Paste(tapered, image, destPos);
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X - image.Size.Width, destPos.Y - image.Size.Height));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X, destPos.Y - image.Size.Height));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X + image.Size.Width, destPos.Y - image.Size.Height));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X + image.Size.Width, destPos.Y));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X + image.Size.Width, destPos.Y + image.Size.Height));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X, destPos.Y + image.Size.Height));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X - image.Size.Width, destPos.Y + image.Size.Height));
                            ripl.Conversions.Paste(tapered, image, new Point(destPos.X - image.Size.Width, destPos.Y));
                            break;
                        }
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, "Unexpected taper type");
                }

                return tapered;
            }
        }

        public RawImage TaperToPowerOfTwo(RawImage image, int minimalPadding, TaperType type)
        {
            using (var ripl = new RIPL())
            {
                var background = (double)ripl.Statistics.Mean(image);
                return TaperToPowerOfTwo(image, minimalPadding, type, background);
            }
        }

        public RawImage TaperToPowerOfTwo(RawImage image, int minimalPadding, TaperType type, double background)
        {
            // Example: a 300x200 image with minimalPadding 64 needs 428, so the square side
            // becomes 2^ceil(log2 428) = 512.
            var maxSide = Max(image.Size.Width, image.Size.Height) + 2 * minimalPadding;
            var paddedSize = Convert.ToInt32(Pow(2.0, Ceiling(Log(maxSide, 2.0))));
            return TaperToSize(image, minimalPadding, new Size(paddedSize, paddedSize), type, background);
        }
    }
}

// Stand-in for RIPL (Rendario.Imaging), continued: the Conversions, Geometric, Filters and Morphology
// groups, handed on to OpenCvSharp.
using System;
using System.Drawing;
using OpenCvSharp;
using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.Imaging
{
    public partial class RIPL
    {
        public class ConversionFunctions
        {
            /// <summary>The value that stands for full scale: 2^bits-1 (Uint), 2^(bits-1)-1 (Int), 1 (Float).</summary>
            private static double FullScale(RawImage.Encoding encoding, int bits)
            {
                switch (encoding)
                {
                    case RawImage.Encoding.Uint: return System.Math.Pow(2, bits) - 1;
                    case RawImage.Encoding.Int: return System.Math.Pow(2, bits - 1) - 1;
                    case RawImage.Encoding.Float: return 1;
                    default: throw new NotSupportedException($"Recoding {encoding} images is not supported.");
                }
            }

            private static bool IsColour(RawImage.Encoding encoding) => encoding == RawImage.Encoding.RGB || encoding == RawImage.Encoding.BGR;

            /// <summary>Another depth or encoding, full scale kept: integer 0..2^bits-1 is Float 0..1.</summary>
            public RawImage Recode(RawImage image, int bits, RawImage.Encoding encoding)
            {
                var d = image.Descriptor;
                if (d.Encoding == encoding && d.Bits == bits)
                    return image.Clone();
                if (IsColour(d.Encoding) || IsColour(encoding))
                    return RecodeColour(image, bits, encoding);
                using (var mat = ToFloatMat(image))
                using (var scaled = (mat * (FullScale(encoding, bits) / FullScale(d.Encoding, d.Bits))).ToMat())
                    return NewImage(scaled, encoding, bits);
            }

            private RawImage RecodeColour(RawImage image, int bits, RawImage.Encoding encoding)
            {
                var d = image.Descriptor;
                using (var result = new Mat())
                {
                    if (IsColour(d.Encoding) && IsColour(encoding))
                    {
                        using (var mat = ToMat(image))
                            if (d.Encoding == encoding) mat.CopyTo(result); else Cv2.CvtColor(mat, result, ColorConversionCodes.BGR2RGB);
                        return NewImage(result, encoding, 24);
                    }
                    if (IsColour(encoding))
                    {
                        using (var gray = Recode(image, 8, RawImage.Encoding.Uint))
                        using (var mat = ToMat(gray))
                            Cv2.CvtColor(mat, result, ColorConversionCodes.GRAY2BGR);
                        return NewImage(result, encoding, 24);
                    }
                    using (var mat = ToMat(image))
                        Cv2.CvtColor(mat, result, d.Encoding == RawImage.Encoding.RGB ? ColorConversionCodes.RGB2GRAY : ColorConversionCodes.BGR2GRAY);
                    using (var gray = NewImage(result, RawImage.Encoding.Uint, 8))
                        return Recode(gray, bits, encoding);
                }
            }

            /// <summary>Reorders the pixels by layout, then recodes to bits and encoding.</summary>
            public RawImage Recode(RawImage image, Reformat_Layout layout, int bits, RawImageEncoding encoding)
            {
                RawImage.Encoding target;
                switch (encoding)
                {
                    case RawImageEncoding.Unsigned: target = RawImage.Encoding.Uint; break;
                    case RawImageEncoding.Signed: target = RawImage.Encoding.Int; break;
                    case RawImageEncoding.Float: target = RawImage.Encoding.Float; break;
                    case RawImageEncoding.RGB: target = RawImage.Encoding.RGB; break;
                    case RawImageEncoding.BGR: target = RawImage.Encoding.BGR; break;
                    default: throw new NotSupportedException($"Recoding to {encoding} is not supported.");
                }
                using (var mat = ToMat(image))
                using (var arranged = new Mat())
                {
                    switch (layout)
                    {
                        case Reformat_Layout.InvertX: Cv2.Flip(mat, arranged, FlipMode.Y); break;
                        case Reformat_Layout.InvertY: Cv2.Flip(mat, arranged, FlipMode.X); break;
                        case Reformat_Layout.Rotate180: Cv2.Flip(mat, arranged, FlipMode.XY); break;
                        case Reformat_Layout.SwapXY: Cv2.Transpose(mat, arranged); break;
                        case Reformat_Layout.Rotate90: Cv2.Rotate(mat, arranged, RotateFlags.Rotate90Clockwise); break;
                        case Reformat_Layout.Rotate270: Cv2.Rotate(mat, arranged, RotateFlags.Rotate90Counterclockwise); break;
                        default: mat.CopyTo(arranged); break;
                    }
                    using (var reordered = NewImage(arranged, image.Descriptor.Encoding, image.Descriptor.Bits))
                        return Recode(reordered, bits, target);
                }
            }

            /// <summary>Copies rect of src into dst.</summary>
            public void Cast(RawImage dst, RawImage src, Rectangle rect)
            {
                using (var part = Copy(src, rect))
                    Paste(dst, part, System.Drawing.Point.Empty);
            }

            /// <summary>A new image of rect, which must lie inside src.</summary>
            public RawImage Copy(RawImage src, Rectangle rect)
            {
                if (rect.Width <= 0 || rect.Height <= 0 || !new Rectangle(System.Drawing.Point.Empty, src.Size).Contains(rect))
                    throw new ArgumentException($"The rectangle {rect} does not lie inside the {src.Size.Width} x {src.Size.Height} image.", nameof(rect));
                var d = src.Descriptor;
                var result = new RawImage(rect.Size, d.Encoding, d.Bits);
                for (int y = 0; y < rect.Height; y++)
                    unsafe
                    {
                        Buffer.MemoryCopy((byte*)src.RowPointer(rect.Y + y) + rect.X * d.StrideX, (void*)result.RowPointer(y),
                            rect.Width * d.StrideX, rect.Width * d.StrideX);
                    }
                return result;
            }

            /// <summary>Pastes src into dst with its corner at position, clipped to dst.</summary>
            public void Paste(RawImage dst, RawImage src, System.Drawing.Point position)
            {
                var d = dst.Descriptor;
                RawImage source = src.Descriptor.Encoding == d.Encoding && src.Descriptor.Bits == d.Bits ? src : Recode(src, d.Bits, d.Encoding);
                var area = Rectangle.Intersect(new Rectangle(position, src.Size), new Rectangle(System.Drawing.Point.Empty, dst.Size));
                for (int y = area.Top; y < area.Bottom; y++)
                    unsafe
                    {
                        Buffer.MemoryCopy((byte*)source.RowPointer(y - position.Y) + (area.X - position.X) * d.StrideX,
                            (byte*)dst.RowPointer(y) + area.X * d.StrideX, area.Width * d.StrideX, area.Width * d.StrideX);
                    }
                if (!ReferenceEquals(source, src))
                    source.Dispose();
            }
        }

        public class GeometricFunctions
        {
            public RawImage Scale(RawImage image, System.Drawing.Size size)
            {
                using (var mat = ToFloatMat(image))
                using (var scaled = new Mat())
                {
                    bool shrinking = size.Width < image.Size.Width && size.Height < image.Size.Height;
                    Cv2.Resize(mat, scaled, new OpenCvSharp.Size(size.Width, size.Height), 0, 0, shrinking ? InterpolationFlags.Area : InterpolationFlags.Linear);
                    return NewImage(scaled, image.Descriptor.Encoding, image.Descriptor.Bits);
                }
            }

            /// <summary>Turns the image about its centre by radians (counter-clockwise as shown); the corners take the image's mean.</summary>
            public RawImage Rotate(RawImage image, double radians)
            {
                using (var mat = ToFloatMat(image))
                using (var rotated = new Mat())
                using (var rotation = Cv2.GetRotationMatrix2D(new Point2f((mat.Width - 1) / 2f, (mat.Height - 1) / 2f), radians * 180 / System.Math.PI, 1.0))
                {
                    Cv2.WarpAffine(mat, rotated, rotation, mat.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(Cv2.Mean(mat).Val0));
                    return NewImage(rotated, image.Descriptor.Encoding, image.Descriptor.Bits);
                }
            }
        }

        public class FilterFunctions
        {
            public RawImage Gauss(RawImage image, double sigma, RawImage dst = null)
            {
                using (var mat = ToFloatMat(image))
                using (var blurred = new Mat())
                {
                    int side = 2 * (int)System.Math.Ceiling(3 * sigma) + 1;
                    Cv2.GaussianBlur(mat, blurred, new OpenCvSharp.Size(side, side), sigma, sigma, BorderTypes.Reflect101);
                    return Result(blurred, image, dst);
                }
            }

            public RawImage Median(RawImage image, System.Drawing.Size size)
            {
                using (var mat = ToMat(image))
                using (var filtered = new Mat())
                {
                    Cv2.MedianBlur(mat, filtered, System.Math.Max(1, size.Width | 1));
                    return NewImage(filtered, image.Descriptor.Encoding, image.Descriptor.Bits);
                }
            }

            /// <summary>The gradient magnitude (per pixel of a unit step), in the image's encoding.</summary>
            public RawImage Sobel(RawImage image)
            {
                using (var mat = ToFloatMat(image))
                using (var dx = new Mat())
                using (var dy = new Mat())
                using (var magnitude = new Mat())
                {
                    Cv2.Sobel(mat, dx, MatType.CV_32F, 1, 0, 3, 0.25);
                    Cv2.Sobel(mat, dy, MatType.CV_32F, 0, 1, 3, 0.25);
                    Cv2.Magnitude(dx, dy, magnitude);
                    return NewImage(magnitude, image.Descriptor.Encoding, image.Descriptor.Bits);
                }
            }

            public void HammingWindow(RawImage src, RawImage dst)
            {
                using (var mat = ToFloatMat(src))
                {
                    ApplyWindow(mat, FFT_Window.Hamming, 0);
                    Store(mat, dst);
                }
            }

            /// <summary>A Float image of the kernel[row, col] weights applied around each pixel, centred on the kernel.</summary>
            public RawImage Convolve(RawImage image, double[,] kernel)
            {
                int rows = kernel.GetLength(0), cols = kernel.GetLength(1);
                using (var mat = ToFloatMat(image))
                using (var weights = new Mat(rows, cols, MatType.CV_64FC1))
                using (var result = new Mat())
                {
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                            weights.Set(r, c, kernel[r, c]);
                    Cv2.Filter2D(mat, result, MatType.CV_32F, weights, new OpenCvSharp.Point(cols / 2, rows / 2), 0, BorderTypes.Replicate);
                    return NewImage(result, RawImage.Encoding.Float, 32);
                }
            }

            /// <summary>
            /// image pasted at position on a background of newSize; around it, its border values fade
            /// to background over padding pixels.
            /// </summary>
            public RawImage Taper(RawImage image, System.Drawing.Size newSize, System.Drawing.Point position, double background, int padding)
            {
                int width = image.Size.Width, height = image.Size.Height;
                using (var mat = ToFloatMat(image))
                using (var canvas = new Mat(newSize.Height, newSize.Width, MatType.CV_32FC1, Scalar.All(background)))
                {
                    for (int y = 0; y < newSize.Height; y++)
                        unsafe
                        {
                            float* row = (float*)canvas.Ptr(y);
                            int nearestY = System.Math.Max(0, System.Math.Min(height - 1, y - position.Y));
                            float* source = (float*)mat.Ptr(nearestY);
                            for (int x = 0; x < newSize.Width; x++)
                            {
                                int nearestX = System.Math.Max(0, System.Math.Min(width - 1, x - position.X));
                                double distance = System.Math.Sqrt(System.Math.Pow(x - position.X - nearestX, 2) + System.Math.Pow(y - position.Y - nearestY, 2));
                                if (distance == 0)
                                    row[x] = source[nearestX];
                                else if (distance < padding)
                                {
                                    double weight = 0.5 + 0.5 * System.Math.Cos(System.Math.PI * distance / padding);
                                    row[x] = (float)(background + (source[nearestX] - background) * weight);
                                }
                            }
                        }
                    return NewImage(canvas, image.Descriptor.Encoding, image.Descriptor.Bits);
                }
            }

            /// <summary>
            /// A Float image of a's size. With Center0 the value at (x, y) is the correlation of b
            /// centred there over a; without it zero shift sits at (0, 0). MutualCorrelation gives the
            /// normalized coefficient, -1..1.
            /// </summary>
            public RawImage CrossCorrelate(RawImage a, RawImage b, CorrelateOptions options)
            {
                using (var ma = ToFloatMat(a))
                using (var mb = ToFloatMat(b))
                using (var padded = new Mat())
                using (var result = new Mat())
                {
                    int left = mb.Width / 2, top = mb.Height / 2;
                    Cv2.CopyMakeBorder(ma, padded, top, mb.Height - 1 - top, left, mb.Width - 1 - left, BorderTypes.Constant, Scalar.All(Cv2.Mean(ma).Val0));
                    Cv2.MatchTemplate(padded, mb, result, options.HasFlag(CorrelateOptions.MutualCorrelation) ? TemplateMatchModes.CCoeffNormed : TemplateMatchModes.CCorr);
                    var correlation = NewImage(result, RawImage.Encoding.Float, 32);
                    if (!options.HasFlag(CorrelateOptions.Center0))
                    {
                        // Move the centre, where b lies over a unshifted, to (0, 0).
                        int width = a.Size.Width, height = a.Size.Height;
                        using (var centred = correlation.Clone())
                        using (var read = centred.GetReadAccess<float>())
                        using (var write = correlation.GetWriteAccess<float>())
                            for (int y = 0; y < height; y++)
                                for (int x = 0; x < width; x++)
                                    write[y, x] = read[(y + height / 2) % height, (x + width / 2) % width];
                    }
                    return correlation;
                }
            }
        }

        public class MorphologyFunctions
        {
            private static void Apply(RawImage src, RawImage dst, MorphTypes operation)
            {
                using (var mat = ToMat(src))
                using (var result = new Mat())
                using (var element = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
                {
                    Cv2.MorphologyEx(mat, result, operation, element);
                    Store(result, dst);
                }
            }

            public void Dilate3x3(RawImage src, RawImage dst) => Apply(src, dst, MorphTypes.Dilate);

            public void Erode3x3(RawImage src, RawImage dst) => Apply(src, dst, MorphTypes.Erode);
        }
    }
}

// Stand-in for RIPL (Rendario.Imaging), continued: the Basic and Statistics groups, handed on to
// OpenCvSharp. Integer results saturate; on Complex images arithmetic is complex arithmetic.
using System;
using System.Drawing;
using OpenCvSharp;

namespace Rendario.Imaging
{
    public partial class RIPL
    {
        public class BasicFunctions
        {
            private delegate void Operation(Mat a, Mat b, Mat result);

            private static RawImage Apply(RawImage a, RawImage b, RawImage dst, Operation operation)
            {
                Mat ma = ToFloatMat(a), mb = ToFloatMat(b);
                try
                {
                    Promote(ref ma, ref mb);
                    using (var result = new Mat())
                    {
                        operation(ma, mb, result);
                        return Result(result, a, dst);
                    }
                }
                finally
                {
                    ma.Dispose();
                    mb.Dispose();
                }
            }

            private static RawImage Apply(RawImage a, RawImage dst, Func<Mat, MatExpr> operation)
            {
                using (var ma = ToFloatMat(a))
                using (var result = operation(ma).ToMat())
                    return Result(result, a, dst);
            }

            /// <summary>A real scalar is added to the real part of a complex image.</summary>
            public RawImage Add(RawImage a, double value, RawImage dst) => Apply(a, dst, m => m + new Scalar(value, 0));

            public RawImage Add(RawImage a, RawImage b, RawImage dst) => Apply(a, b, dst, (x, y, r) => Cv2.Add(x, y, r));

            public RawImage Subtract(RawImage a, RawImage b, RawImage dst = null) => Apply(a, b, dst, (x, y, r) => Cv2.Subtract(x, y, r));

            public RawImage Multiply(RawImage a, RawImage b) => Multiply(a, b, null);

            public RawImage Multiply(RawImage a, double value, RawImage dst) => Apply(a, dst, m => m * value);

            public RawImage Multiply(RawImage a, RawImage b, RawImage dst)
            {
                return Apply(a, b, dst, (x, y, r) =>
                {
                    if (x.Channels() == 2) Cv2.MulSpectrums(x, y, r, DftFlags.None, false);
                    else Cv2.Multiply(x, y, r);
                });
            }

            /// <summary>Divides the image by the value in place.</summary>
            public RawImage Divide(RawImage image, double value) => Divide(image, value, image);

            public RawImage Divide(RawImage a, double value, RawImage dst) => Apply(a, dst, m => m / value);

            public RawImage Divide(RawImage a, RawImage b, RawImage dst)
            {
                return Apply(a, b, dst, (x, y, r) =>
                {
                    if (x.Channels() == 1)
                    {
                        Cv2.Divide(x, y, r);
                        return;
                    }
                    // a / b = a x conj(b) / |b|^2
                    using (var numerator = new Mat())
                    using (var squared = new Mat())
                    using (var denominator = new Mat())
                    {
                        Cv2.MulSpectrums(x, y, numerator, DftFlags.None, true);
                        Mat[] parts = Cv2.Split(y);
                        Cv2.Magnitude(parts[0], parts[1], squared);
                        foreach (var part in parts) part.Dispose();
                        Cv2.Multiply(squared, squared, squared);
                        Cv2.Merge(new[] { squared, squared }, denominator);
                        Cv2.Divide(numerator, denominator, r);
                    }
                });
            }

            public void SetTo(RawImage image, double value)
            {
                var channels = MatTypeOf(image.Descriptor).Channels;
                using (var mat = new Mat(image.Size.Height, image.Size.Width, MatType.MakeType(MatType.CV_32F, channels), channels == 2 ? new Scalar(value, 0) : Scalar.All(value)))
                    Store(mat, image);
            }

            /// <summary>Maps the values of src, minimum to maximum, onto 0..1.</summary>
            public void Normalize(RawImage src, RawImage dst)
            {
                using (var mat = ToFloatMat(src))
                using (var result = new Mat())
                {
                    Cv2.Normalize(mat, result, 0, 1, NormTypes.MinMax);
                    Store(result, dst);
                }
            }

            /// <summary>a = alpha x a + beta x (b moved by offset), in place; the offset may be a fraction of a pixel.</summary>
            public void Blend(RawImage a, RawImage b, PointF offset, double alpha, double beta)
            {
                RawImage source = b.Descriptor.Encoding == a.Descriptor.Encoding && b.Descriptor.Bits == a.Descriptor.Bits
                    ? b : new ConversionFunctions().Recode(b, a.Descriptor.Bits, a.Descriptor.Encoding);
                using (var ma = ToFloatMat(a))
                using (var mb = ToFloatMat(source))
                using (var moved = new Mat())
                using (var translation = new Mat(2, 3, MatType.CV_64FC1))
                using (var result = new Mat())
                {
                    translation.Set(0, 0, 1.0); translation.Set(0, 1, 0.0); translation.Set(0, 2, (double)offset.X);
                    translation.Set(1, 0, 0.0); translation.Set(1, 1, 1.0); translation.Set(1, 2, (double)offset.Y);
                    Cv2.WarpAffine(mb, moved, translation, mb.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
                    Cv2.AddWeighted(ma, alpha, moved, beta, 0, result);
                    Store(result, a);
                }
                if (!ReferenceEquals(source, b))
                    source.Dispose();
            }

            /// <summary>Values below lowLimit become lowValue, values above highLimit become highValue.</summary>
            public RawImage Threshold(RawImage image, double lowLimit, double lowValue, double highLimit, double highValue)
            {
                using (var mat = ToFloatMat(image))
                {
                    int width = mat.Width, height = mat.Height;
                    for (int y = 0; y < height; y++)
                        unsafe
                        {
                            float* row = (float*)mat.Ptr(y);
                            for (int x = 0; x < width; x++)
                            {
                                if (row[x] < lowLimit) row[x] = (float)lowValue;
                                else if (row[x] > highLimit) row[x] = (float)highValue;
                            }
                        }
                    return NewImage(mat, image.Descriptor.Encoding, image.Descriptor.Bits);
                }
            }
        }

        public class StatisticsFunctions
        {
            public double Mean(RawImage image)
            {
                using (var mat = ToFloatMat(image))
                    return Cv2.Mean(mat).Val0;
            }

            public double Minimum(RawImage image)
            {
                using (var mat = ToFloatMat(image))
                {
                    Cv2.MinMaxLoc(mat, out double minimum, out double _);
                    return minimum;
                }
            }

            public double Maximum(RawImage image)
            {
                using (var mat = ToFloatMat(image))
                {
                    Cv2.MinMaxLoc(mat, out double _, out double maximum);
                    return maximum;
                }
            }

            public System.Drawing.Point MaximumPosition(RawImage image)
            {
                using (var mat = ToFloatMat(image))
                {
                    Cv2.MinMaxLoc(mat, out double _, out double _, out OpenCvSharp.Point _, out OpenCvSharp.Point position);
                    return new System.Drawing.Point(position.X, position.Y);
                }
            }

            /// <summary>A count for each integer value: 2^bits bins.</summary>
            public int[] Histogram(RawImage image)
            {
                if (image.Descriptor.Encoding != RawImage.Encoding.Uint || image.Descriptor.Bits > 16)
                    throw new NotSupportedException($"A histogram of every value needs an unsigned image of at most 16 bits, not {image.Descriptor.Bits}-bit {image.Descriptor.Encoding}.");
                return Histogram(image, 1 << image.Descriptor.Bits);
            }

            /// <summary>Counts in n equal bins over 0..2^bits (integer images) or 0..1 (Float images).</summary>
            public int[] Histogram(RawImage image, int bins)
            {
                var histogram = new int[bins];
                bool isFloat = image.Descriptor.Encoding == RawImage.Encoding.Float;
                double range = isFloat ? 1.0 : System.Math.Pow(2, image.Descriptor.Bits);
                int width = image.Size.Width, height = image.Size.Height;
                using (var mat = ToFloatMat(image))
                    for (int y = 0; y < height; y++)
                        unsafe
                        {
                            float* row = (float*)mat.Ptr(y);
                            for (int x = 0; x < width; x++)
                            {
                                int bin = (int)System.Math.Floor(row[x] * bins / range);
                                histogram[System.Math.Max(0, System.Math.Min(bins - 1, bin))]++;
                            }
                        }
                return histogram;
            }

            /// <summary>The peak near position to a fraction of a pixel, by a parabola through each axis's neighbours.</summary>
            public PointF InterpolatePeak(RawImage image, System.Drawing.Point position, float size)
            {
                using (var access = image.GetReadAccess<float>())
                {
                    float Offset(int length, int at, Func<int, float> value)
                    {
                        if (at <= 0 || at >= length - 1)
                            return 0;
                        double left = value(at - 1), centre = value(at), right = value(at + 1);
                        double curvature = left - 2 * centre + right;
                        if (curvature >= 0)
                            return 0;
                        double offset = 0.5 * (left - right) / curvature;
                        return (float)System.Math.Max(-size / 2, System.Math.Min(size / 2, offset));
                    }
                    return new PointF(position.X + Offset(image.Size.Width, position.X, x => access[position.Y, x]),
                        position.Y + Offset(image.Size.Height, position.Y, y => access[y, position.X]));
                }
            }

            /// <summary>Mean over standard deviation.</summary>
            public double SNR(RawImage image)
            {
                using (var mat = ToFloatMat(image))
                {
                    Cv2.MeanStdDev(mat, out Scalar mean, out Scalar deviation);
                    return mean.Val0 / deviation.Val0;
                }
            }

            /// <summary>The correlation coefficient of two images of one size, -1..1.</summary>
            public double QualityOfMatch(RawImage a, RawImage b)
            {
                if (a.Size != b.Size)
                    throw new ArgumentException($"QualityOfMatch needs images of one size, not {a.Size} and {b.Size}.");
                using (var ma = ToFloatMat(a))
                using (var mb = ToFloatMat(b))
                using (var product = new Mat())
                {
                    Cv2.MeanStdDev(ma, out Scalar meanA, out Scalar deviationA);
                    Cv2.MeanStdDev(mb, out Scalar meanB, out Scalar deviationB);
                    if (deviationA.Val0 == 0 || deviationB.Val0 == 0)
                        return 0;
                    Cv2.Multiply(ma, mb, product);
                    double covariance = Cv2.Mean(product).Val0 - meanA.Val0 * meanB.Val0;
                    // Rounding can carry an exact copy just past 1.
                    return System.Math.Max(-1, System.Math.Min(1, covariance / (deviationA.Val0 * deviationB.Val0)));
                }
            }
        }
    }
}

// Stand-in for the imaging core's processing library RIPL (Rendario.Imaging), which no registry
// serves. Each group holds only the members that the library's files call; the work is handed on to
// OpenCvSharp. This file: the class, its Mat helpers, and the Transforms and Complex groups.
using System;
using System.Drawing;
using OpenCvSharp;
using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.Imaging
{
    public partial class RIPL : IDisposable
    {
        public enum FFT_Mode { None, Log }

        /// <summary>A diagnostic scope of the imaging core; nothing to record here.</summary>
        public class Note : IDisposable
        {
            public void Dispose() { }
        }

        public TransformFunctions Transforms { get; } = new TransformFunctions();
        public ComplexFunctions Complex { get; } = new ComplexFunctions();
        public StatisticsFunctions Statistics { get; } = new StatisticsFunctions();
        public BasicFunctions Basic { get; } = new BasicFunctions();
        public ConversionFunctions Conversions { get; } = new ConversionFunctions();
        public GeometricFunctions Geometric { get; } = new GeometricFunctions();
        public FilterFunctions Filters { get; } = new FilterFunctions();
        public MorphologyFunctions Morphology { get; } = new MorphologyFunctions();

        public void Dispose() { }

        #region Mat helpers

        internal static MatType MatTypeOf(RawImage.DescriptorData d)
        {
            switch (d.Encoding)
            {
                case RawImage.Encoding.Uint: return d.Bits <= 8 ? MatType.CV_8UC1 : d.Bits <= 16 ? MatType.CV_16UC1 : MatType.CV_32SC1;
                case RawImage.Encoding.Int: return d.Bits <= 8 ? MatType.CV_8SC1 : d.Bits <= 16 ? MatType.CV_16SC1 : MatType.CV_32SC1;
                case RawImage.Encoding.Float: return d.Bits == 64 ? MatType.CV_64FC1 : MatType.CV_32FC1;
                case RawImage.Encoding.Complex: return MatType.CV_32FC2;
                default: return d.Bits == 32 ? MatType.CV_8UC4 : MatType.CV_8UC3;
            }
        }

        /// <summary>A copy of the image as a Mat of its own pixel type.</summary>
        internal static Mat ToMat(RawImage image)
        {
            var d = image.Descriptor;
            var mat = new Mat(d.Height, d.Width, MatTypeOf(d));
            long rowBytes = d.Width * mat.ElemSize();
            for (int y = 0; y < d.Height; y++)
                unsafe { Buffer.MemoryCopy((void*)image.RowPointer(y), (void*)mat.Ptr(y), rowBytes, rowBytes); }
            return mat;
        }

        /// <summary>The raw pixel values as 32-bit floats, two channels for Complex images.</summary>
        internal static Mat ToFloatMat(RawImage image)
        {
            using (var mat = ToMat(image))
            {
                var result = new Mat();
                mat.ConvertTo(result, MatType.MakeType(MatType.CV_32F, mat.Channels()));
                return result;
            }
        }

        /// <summary>Writes the Mat's values into the image, rounded and saturated to its pixel type.</summary>
        internal static RawImage Store(Mat mat, RawImage image)
        {
            var d = image.Descriptor;
            var type = MatTypeOf(d);
            if (mat.Width != d.Width || mat.Height != d.Height || mat.Channels() != type.Channels)
                throw new ArgumentException($"A {mat.Width} x {mat.Height} result with {mat.Channels()} channels does not fit the {d.Width} x {d.Height} {d.Encoding} image.");
            using (var converted = new Mat())
            {
                mat.ConvertTo(converted, type);
                long rowBytes = d.Width * converted.ElemSize();
                for (int y = 0; y < d.Height; y++)
                    unsafe { Buffer.MemoryCopy((void*)converted.Ptr(y), (void*)image.RowPointer(y), rowBytes, rowBytes); }
            }
            return image;
        }

        internal static RawImage NewImage(Mat mat, RawImage.Encoding encoding, int bits)
        {
            return Store(mat, new RawImage(mat.Width, mat.Height, encoding, bits));
        }

        /// <summary>The result lands in dst when one is given, else in a new image of like's kind.</summary>
        internal static RawImage Result(Mat mat, RawImage like, RawImage dst)
        {
            if (dst != null)
                return Store(mat, dst);
            if (mat.Channels() == 2)
                return NewImage(mat, RawImage.Encoding.Complex, 64);
            return NewImage(mat, like.Descriptor.Encoding, like.Descriptor.Bits);
        }

        /// <summary>A real operand meets a complex one as (value, 0).</summary>
        internal static Mat AsComplex(Mat real)
        {
            var result = new Mat();
            using (var zero = new Mat(real.Size(), MatType.CV_32FC1, Scalar.All(0)))
                Cv2.Merge(new[] { real, zero }, result);
            return result;
        }

        internal static void Promote(ref Mat a, ref Mat b)
        {
            if (a.Channels() == 2 && b.Channels() == 1) b = AsComplex(b);
            else if (a.Channels() == 1 && b.Channels() == 2) a = AsComplex(a);
        }

        /// <summary>One-dimensional window weights of length n; parameter is the Tukey fraction.</summary>
        internal static double[] Window(FFT_Window window, int n, double parameter)
        {
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = n > 1 ? (double)i / (n - 1) : 0.5;
                switch (window)
                {
                    case FFT_Window.Hann: w[i] = 0.5 - 0.5 * System.Math.Cos(2 * System.Math.PI * t); break;
                    case FFT_Window.Hamming: w[i] = 0.54 - 0.46 * System.Math.Cos(2 * System.Math.PI * t); break;
                    case FFT_Window.Bartlett: w[i] = 1 - System.Math.Abs(2 * t - 1); break;
                    case FFT_Window.Tukey:
                        double edge = parameter / 2;
                        double s = System.Math.Min(t, 1 - t);
                        w[i] = parameter <= 0 || s >= edge ? 1 : 0.5 - 0.5 * System.Math.Cos(System.Math.PI * s / edge);
                        break;
                    default: w[i] = 1; break;
                }
            }
            return w;
        }

        /// <summary>Multiplies a one-channel float Mat in place by the separable 2-D window.</summary>
        internal static void ApplyWindow(Mat floatMat, FFT_Window window, double parameter)
        {
            int width = floatMat.Width, height = floatMat.Height;
            double[] wx = Window(window, width, parameter), wy = Window(window, height, parameter);
            for (int y = 0; y < height; y++)
                unsafe
                {
                    float* row = (float*)floatMat.Ptr(y);
                    for (int x = 0; x < width; x++)
                        row[x] = (float)(row[x] * wx[x] * wy[y]);
                }
        }

        #endregion

        public class TransformFunctions
        {
            /// <summary>
            /// The non-redundant half of the 2-D DFT: (W/2+1) x H complex values, zero frequency at
            /// (0,0), negative vertical frequencies in the bottom rows.
            /// </summary>
            public RawImage FFT(RawImage image, FFT_Mode mode = FFT_Mode.None, FFT_Window window = FFT_Window.None, double windowParameter = 0, Rectangle roi = default(Rectangle))
            {
                using (var whole = ToFloatMat(image))
                using (var real = roi.IsEmpty ? whole.Clone() : new Mat(whole, new Rect(roi.X, roi.Y, roi.Width, roi.Height)).Clone())
                using (var spectrum = new Mat())
                {
                    if (window != FFT_Window.None)
                        ApplyWindow(real, window, windowParameter);
                    Cv2.Dft(real, spectrum, DftFlags.ComplexOutput);
                    using (var half = new Mat(spectrum, new Rect(0, 0, real.Width / 2 + 1, real.Height)).Clone())
                    {
                        int rows = half.Height, values = 2 * half.Width;
                        if (mode == FFT_Mode.Log)
                            for (int y = 0; y < rows; y++)
                                unsafe
                                {
                                    float* row = (float*)half.Ptr(y);
                                    for (int x = 0; x < values; x += 2)
                                    {
                                        double modulus = System.Math.Sqrt(row[x] * row[x] + row[x + 1] * row[x + 1]);
                                        double factor = modulus > 0 ? System.Math.Log(1 + modulus) / modulus : 0;
                                        row[x] = (float)(row[x] * factor);
                                        row[x + 1] = (float)(row[x + 1] * factor);
                                    }
                                }
                        return NewImage(half, RawImage.Encoding.Complex, 64);
                    }
                }
            }

            /// <summary>The real W x H image of a half spectrum, W = 2 x (width - 1).</summary>
            public RawImage IFFT(RawImage halfSpectrum)
            {
                int halfWidth = halfSpectrum.Size.Width, height = halfSpectrum.Size.Height;
                int width = 2 * (halfWidth - 1);
                using (var half = ToFloatMat(halfSpectrum))
                using (var full = new Mat(height, width, MatType.CV_32FC2))
                using (var inverse = new Mat())
                {
                    for (int y = 0; y < height; y++)
                        unsafe
                        {
                            float* target = (float*)full.Ptr(y);
                            float* source = (float*)half.Ptr(y);
                            float* mirror = (float*)half.Ptr((height - y) % height);
                            for (int x = 0; x < width; x++)
                            {
                                if (x < halfWidth)
                                {
                                    target[2 * x] = source[2 * x];
                                    target[2 * x + 1] = source[2 * x + 1];
                                }
                                else
                                {
                                    target[2 * x] = mirror[2 * (width - x)];
                                    target[2 * x + 1] = -mirror[2 * (width - x) + 1];
                                }
                            }
                        }
                    Cv2.Dft(full, inverse, DftFlags.Inverse | DftFlags.Scale | DftFlags.ComplexOutput);
                    Mat[] parts = Cv2.Split(inverse);
                    try { return NewImage(parts[0], RawImage.Encoding.Float, 32); }
                    finally { foreach (var part in parts) part.Dispose(); }
                }
            }

            /// <summary>Swaps the diagonal quadrants, moving zero shift to the centre; src may be dst.</summary>
            public void ShuffleQuads(RawImage src, RawImage dst)
            {
                var d = src.Descriptor;
                using (var source = src.Clone())
                    for (int y = 0; y < d.Height; y++)
                        for (int x = 0; x < d.Width; x++)
                            unsafe
                            {
                                Buffer.MemoryCopy((byte*)source.RowPointer(y) + x * d.StrideX,
                                    (byte*)dst.RowPointer((y + d.Height / 2) % d.Height) + ((x + d.Width / 2) % d.Width) * d.StrideX,
                                    d.StrideX, d.StrideX);
                            }
            }
        }

        public class ComplexFunctions
        {
            /// <summary>The Float image of |z|.</summary>
            public RawImage Modulus(RawImage complex)
            {
                using (var mat = ToFloatMat(complex))
                using (var modulus = new Mat())
                {
                    Mat[] parts = Cv2.Split(mat);
                    try { Cv2.Magnitude(parts[0], parts[1], modulus); }
                    finally { foreach (var part in parts) part.Dispose(); }
                    return NewImage(modulus, RawImage.Encoding.Float, 32);
                }
            }

            public RawImage Norm(RawImage complex) => Modulus(complex);

            public void Conjugate(RawImage src, RawImage dst)
            {
                using (var mat = ToFloatMat(src))
                using (var sign = new Mat(mat.Size(), MatType.CV_32FC2, new Scalar(1, -1)))
                using (var conjugate = mat.Mul(sign).ToMat())
                    Store(conjugate, dst);
            }

            /// <summary>a x conj(b), element by element.</summary>
            public RawImage MultiplyCC(RawImage a, RawImage b, RawImage dst = null)
            {
                using (var ma = ToFloatMat(a))
                using (var mb = ToFloatMat(b))
                using (var product = new Mat())
                {
                    Cv2.MulSpectrums(ma, mb, product, DftFlags.None, true);
                    return Result(product, a, dst);
                }
            }
        }
    }

    public static class RIPLExtensions
    {
        public static RIPL.Note Note(this RIPL ripl) => new RIPL.Note();
    }
}

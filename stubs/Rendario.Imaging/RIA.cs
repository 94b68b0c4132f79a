// Stand-in for the imaging core's alignment library RIA (Rendario.Imaging), which no registry serves:
// a shift measurer with only the members that ImageShiftMeasurer calls. It does its own phase
// correlation (OpenCvSharp's DFT of the windowed areas, the whitened cross-power spectrum, its
// peak refined by a parabola on each axis).
using System;
using System.Drawing;
using OpenCvSharp;

namespace Rendario.Imaging
{
    public class RIA : IDisposable
    {
        public struct ShiftResult
        {
            public double dx;
            public double dy;
        }

        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData template, bool rebin, bool fastSize)
        {
            return new ShiftMeasurer(template, rebin, fastSize, Rectangle.Empty);
        }

        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData template, bool rebin, bool fastSize, Rectangle area)
        {
            return new ShiftMeasurer(template, rebin, fastSize, area);
        }

        public void Dispose() { }

        /// <summary>
        /// The first image given to ComputeShift is the reference; each later call returns the shift
        /// to apply to that image to line it up with the reference.
        /// </summary>
        public class ShiftMeasurer : IDisposable
        {
            private readonly bool rebin;
            private readonly bool fastSize;
            private readonly Rectangle area;
            private Mat reference;

            internal ShiftMeasurer(RawImage.DescriptorData template, bool rebin, bool fastSize, Rectangle area)
            {
                this.rebin = rebin;
                this.fastSize = fastSize;
                var whole = new Rectangle(System.Drawing.Point.Empty, template.Size);
                this.area = area.IsEmpty ? whole : Rectangle.Intersect(area, whole);
            }

            /// <summary>0 (no window) .. 1: how far the window takes the area's border down.</summary>
            public double WindowWeight { get; set; } = 1.0;

            /// <summary>Where the window starts to fall, as a fraction of the half size.</summary>
            public double WindowRadius { get; set; } = 0.0;

            public ShiftResult ComputeShift(RawImage image)
            {
                Mat prepared = Prepare(image);
                if (reference == null)
                {
                    reference = prepared;
                    return new ShiftResult();
                }
                using (prepared)
                {
                    double factor = rebin ? 2 : 1;
                    PointF shift = PhaseCorrelate(reference, prepared);
                    return new ShiftResult { dx = shift.X * factor, dy = shift.Y * factor };
                }
            }

            /// <summary>
            /// The peak of the whitened cross-power spectrum's inverse, refined by a parabola on
            /// each axis: where the image must move to lie over the reference.
            /// </summary>
            private static PointF PhaseCorrelate(Mat referenceArea, Mat area)
            {
                using (var referenceSpectrum = new Mat())
                using (var spectrum = new Mat())
                using (var crossPower = new Mat())
                using (var surface = new Mat())
                {
                    Cv2.Dft(referenceArea, referenceSpectrum, DftFlags.ComplexOutput);
                    Cv2.Dft(area, spectrum, DftFlags.ComplexOutput);
                    Cv2.MulSpectrums(referenceSpectrum, spectrum, crossPower, DftFlags.None, true);
                    int width = crossPower.Width, height = crossPower.Height;
                    for (int y = 0; y < height; y++)
                        unsafe
                        {
                            float* row = (float*)crossPower.Ptr(y);
                            for (int x = 0; x < 2 * width; x += 2)
                            {
                                double modulus = System.Math.Sqrt(row[x] * row[x] + row[x + 1] * row[x + 1]) + 1e-9;
                                row[x] = (float)(row[x] / modulus);
                                row[x + 1] = (float)(row[x + 1] / modulus);
                            }
                        }
                    Cv2.Dft(crossPower, surface, DftFlags.Inverse | DftFlags.Scale | DftFlags.RealOutput);
                    Cv2.MinMaxLoc(surface, out double _, out double _, out OpenCvSharp.Point _, out OpenCvSharp.Point peak);
                    float Refine(int at, int length, Func<int, float> value)
                    {
                        double left = value((at + length - 1) % length), centre = value(at), right = value((at + 1) % length);
                        double curvature = left - 2 * centre + right;
                        double offset = curvature < 0 ? 0.5 * (left - right) / curvature : 0;
                        double position = at + offset;
                        return (float)(position > length / 2 ? position - length : position);
                    }
                    return new PointF(Refine(peak.X, width, x => surface.At<float>(peak.Y, x)), Refine(peak.Y, height, y => surface.At<float>(y, peak.X)));
                }
            }

            private Mat Prepare(RawImage image)
            {
                Rectangle region = Rectangle.Intersect(area, new Rectangle(System.Drawing.Point.Empty, image.Size));
                using (var whole = RIPL.ToFloatMat(image))
                {
                    Mat prepared = new Mat(whole, new Rect(region.X, region.Y, region.Width, region.Height)).Clone();
                    if (rebin)
                    {
                        var binned = new Mat();
                        Cv2.Resize(prepared, binned, new OpenCvSharp.Size(prepared.Width / 2, prepared.Height / 2), 0, 0, InterpolationFlags.Area);
                        prepared.Dispose();
                        prepared = binned;
                    }
                    if (fastSize)
                    {
                        int side = 1 << (int)System.Math.Floor(System.Math.Log(System.Math.Min(prepared.Width, prepared.Height), 2));
                        var square = new Mat(prepared, new Rect((prepared.Width - side) / 2, (prepared.Height - side) / 2, side, side)).Clone();
                        prepared.Dispose();
                        prepared = square;
                    }
                    if (WindowWeight > 0)
                        ApplyWindow(prepared);
                    return prepared;
                }
            }

            /// <summary>1 inside WindowRadius, falling as a raised cosine to 1 - WindowWeight at the border, on the mean-free area.</summary>
            private void ApplyWindow(Mat prepared)
            {
                double mean = Cv2.Mean(prepared).Val0;
                int width = prepared.Width, height = prepared.Height;
                double halfWidth = width / 2.0, halfHeight = height / 2.0;
                double radius = System.Math.Max(0, System.Math.Min(WindowRadius, 1));
                for (int y = 0; y < height; y++)
                    unsafe
                    {
                        float* row = (float*)prepared.Ptr(y);
                        for (int x = 0; x < width; x++)
                        {
                            double dx = (x + 0.5 - halfWidth) / halfWidth, dy = (y + 0.5 - halfHeight) / halfHeight;
                            double rho = System.Math.Sqrt(dx * dx + dy * dy);
                            double fall = rho <= radius ? 0 : rho >= 1 || radius >= 1 ? 1 : 0.5 - 0.5 * System.Math.Cos(System.Math.PI * (rho - radius) / (1 - radius));
                            row[x] = (float)((row[x] - mean) * (1 - WindowWeight * fall));
                        }
                    }
            }

            public void Dispose()
            {
                reference?.Dispose();
                reference = null;
            }
        }
    }
}

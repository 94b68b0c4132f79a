/*
 * Builds sector filters and uses them to measure a stigmation criterion from a pair of images.
 * CreateSectorFilter fills a 32-bit float image, laid out by MakeFloatDescriptor, with a
 * Gaussian-weighted cosine pattern. StigmationCriterion takes the log FFT modulus of each image
 * and normalizes each spectrum by its mean. It then subtracts the two spectra and weighs the
 * difference with up to two filters, giving one value per axis.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows;

using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

using Note = Rendario.Imaging.RIPL.Note;
using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class Calibrations : ICalibrations
    {
        public RawImage CreateSectorFilter(int height, Rendario.Common.Quantities.Angle angle)
        {
            // The filter is height/2 + 1 columns wide and height rows tall; for height 64 that is
            // 33 columns by 64 rows.
            int half_height = height / 2 + 1;
            RawImage filter = new RawImage(MakeFloatDescriptor(half_height, height), RawImage.Access.CopyInOut);
            // Gaussian width term. For height 64 it is 16, so a cell at distance 16 from the
            // corner gets weight exp(-256 / 256) = exp(-1).
            double expsigsq = height / 4;
            unsafe
            {
                RawImage.WriteAccessor<float> filterAccessor = filter.GetWriteAccess<float>();
                float* filterPtr = (float*)filterAccessor.Ptr(RawImage.Coordinates.Origin);
                for (int i = 0; i < half_height; ++i)
                {
                    // Column i and row j give theta = atan2(i, j). Row j gets cos(2(angle +
                    // theta)) and its mirror row height - 1 - j gets cos(2(angle - theta)), both
                    // scaled by the Gaussian weight. For angle 0 the two halves are equal.
                    for (int j = 0; j < height / 2; ++j)
                    {
                        double theta = Math.Atan2(i, j);
                        double expterm = Math.Exp(-((i * i) + (j * j)) / (expsigsq * expsigsq));
                        *((filterPtr + i) + j * half_height) = (float)(Math.Cos(2 * ((double)(Quantity)angle + theta)) * expterm);
                        *((filterPtr + i) + (height - 1 - j) * half_height) = (float)(Math.Cos(2 * ((double)(Quantity)angle - theta)) * expterm);
                    }
                }
            }
            return filter;
        }

        public System.Windows.Point StigmationCriterion(RawImage image1, RawImage image2, RawImage sectorFilterX, RawImage sectorFilterY)
        {
            // Uses a Hann window and Rectangle.Empty as the region of interest.
            return StigmationCriterion(image1, image2, sectorFilterX, sectorFilterY, FFT_Window.Hann, System.Drawing.Rectangle.Empty);
        }

        public System.Windows.Point StigmationCriterion(RawImage image1, RawImage image2, RawImage sectorFilterX, RawImage sectorFilterY, FFT_Window fftWindow, System.Drawing.Rectangle regionOfInterest)
        {
            System.Windows.Point isc = default;
            using (RIPL ripl = new RIPL())
            using (Note note = ripl.Note())
            {
                RawImage fft1 = ripl.Transforms.FFT(image1, RIPL.FFT_Mode.Log, fftWindow, 0.0, regionOfInterest);
                RawImage modulus1 = ripl.Complex.Modulus(fft1);
                double mean1 = ripl.Statistics.Mean(modulus1);

                // Normalize the image power spectrum
                ripl.Basic.Divide(modulus1, mean1);

                RawImage fft2 = ripl.Transforms.FFT(image2, RIPL.FFT_Mode.Log, fftWindow, 0.0, regionOfInterest);
                RawImage modulus2 = ripl.Complex.Modulus(fft2);
                double mean2 = ripl.Statistics.Mean(modulus2);

                // Normalize the image power spectrum
                ripl.Basic.Divide(modulus2, mean2);
                RawImage PS = ripl.Basic.Subtract(modulus1, modulus2);

                // Average of the two spectrum means; each axis result is divided by its square.
                // For example, means 2 and 4 give 3 and a divisor of 9.
                double Avg = 0.5 * (mean1 + mean2);

                // A null filter skips its axis, which then stays 0 from the default Point.
                if (!(sectorFilterX == null))
                {
                    RawImage psFilterx = ripl.Basic.Multiply(PS, sectorFilterX);
                    isc.X = ripl.Statistics.Mean(psFilterx) / (Avg * Avg);

                    psFilterx.Dispose();
                }

                if (!(sectorFilterY == null))
                {
                    RawImage psFiltery = ripl.Basic.Multiply(PS, sectorFilterY);
                    isc.Y = ripl.Statistics.Mean(psFiltery) / (Avg * Avg);

                    psFiltery.Dispose();
                }

                fft1.Dispose();
                fft2.Dispose();
                modulus1.Dispose();
                modulus2.Dispose();
                PS.Dispose();
                return isc;
            }
        }

        private RawImage.DescriptorData MakeFloatDescriptor(int width, int height)
        {
            RawImage.DescriptorData d = new RawImage.DescriptorData();
            d.Width = width;
            d.Height = height;
            d.Bits = 32; d.Encoding = RawImage.Encoding.IEEE;
            d.Offset = 0; // no optimization.
            // Rows are packed with no padding: StrideY is 4 bytes per float times the width, e.g.
            // 132 bytes for 33 columns.
            d.StrideY = 4 * d.Width;
            d.StrideX = 4;
            return d;
        }
    }

}

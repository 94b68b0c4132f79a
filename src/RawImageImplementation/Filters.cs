/*
 * Frequency-domain image filters built on RIPL: normalized cross-correlation through FFTs, Wiener
 * deconvolution with a Gaussian kernel, a radial Hamming fade, and maps of gradient magnitude and
 * orientation. Before every FFT, the inputs are padded to square power-of-two sizes using the
 * Geometric tapers of a fresh RawImageImplementation. The results are then cropped or pasted back
 * to the caller's geometry. CompensateSpotSizeBlur and Deblur derive a sigma and an SNR, build a
 * kernel with Gauss and pass both to WienerFilter. Intermediate images are disposed by using
 * blocks, and returned images belong to the caller.
 */
using System;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Imaging.Math;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using static System.Math;
using static Rendario.Imaging.RIPL;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class Filters : Interface.Raw.IFilters
    {
        /// <summary>
        /// Returns an image the size of input1, or the padded spectrum when
        /// FourierTransformedOutput is set. input1 is padded to a power of two with no margin, and
        /// input2 is centered in that same size; each is filled with its own mean. The squares of
        /// both are transformed as well, for the MutualCorrelation terms. The cross spectrum is
        /// then divided elementwise by input2's spectrum against itself (S0).
        /// </summary>
        public RawImage CrossCorrelateAndFilter(RawImage input1, RawImage input2, CorrelateOptions options = CorrelateOptions.None)
        {
            var instance = new RawImageImplementation();

            using (var ripl = new RIPL())
            using (var taperedInput1 = instance.Geometric.TaperToPowerOfTwo(input1, 0, TaperType.PasteOnly))
            using (var taperedInput2 = instance.Geometric.TaperToSize(input2, 0, taperedInput1.Size, TaperType.PasteOnly))
            using (var i1 = ripl.Basic.Multiply(taperedInput1, taperedInput1))
            using (var i2 = ripl.Basic.Multiply(taperedInput2, taperedInput2))
            using (var Fxx = ripl.Transforms.FFT(taperedInput1))
            using (var Fyy = ripl.Transforms.FFT(taperedInput2))
            using (var Fx2x2 = ripl.Transforms.FFT(i1))
            using (var Fy2y2 = ripl.Transforms.FFT(i2))
            {
                // optionally suppress mean (for FFT of frame gradients)
                if (options.HasFlag(CorrelateOptions.SuppressMean))
                {
                    FftSuppressMean(Fxx);
                    FftSuppressMean(Fyy);
                    FftSuppressMean(Fx2x2);
                    FftSuppressMean(Fy2y2);
                }

                // S0 is built with the same options, so under MutualCorrelation both spectra get
                // the same 2ab - a2 - b2 treatment.
                using (var Sxy = CorrFft(Fxx, Fyy, Fx2x2, Fy2y2, options))
                using (var S0 = CorrFft(Fyy, Fyy, Fy2y2, Fy2y2, options))
                {
                    //normalize the result by normalizing S0
                    ripl.Basic.Divide(Sxy, taperedInput2.Size.Width * taperedInput2.Size.Height, Sxy);
                    // Both spectra are first scaled by the padded pixel count (65536 for a 256x256
                    // pad), so the +1 guard that follows is measured at that scale.
                    ripl.Basic.Divide(S0, taperedInput2.Size.Width * taperedInput2.Size.Height, S0);
                    ripl.Basic.Add(S0, 1, S0); //regularize numerically
                    ripl.Basic.Divide(Sxy, S0, Sxy); //normalize bkg
                    if (options.HasFlag(CorrelateOptions.FourierTransformedOutput))
                    {
                        // Sxy is disposed when its using block ends, so a clone is returned; it
                        // has the padded size, not input1's.
                        return Sxy.Clone(); //FFTed raw correlation
                    }
                    using (var idfted = ripl.Transforms.IFFT(Sxy))
                    {

                        ripl.Transforms.ShuffleQuads(idfted, idfted); //zero is where it is supposed to be in real world
                        // The crop is centered: a 256x256 pad with a 120x80 input1 gives a
                        // rectangle starting at (68, 88).
                        var output = ripl.Conversions.Copy(idfted, new Rectangle(
                            (idfted.Size.Width - input1.Size.Width) / 2,
                            (idfted.Size.Height - input1.Size.Height) / 2,
                            input1.Size.Width, input1.Size.Height));
                        // Without Center0 the crop is shuffled back, so zero shift sits at (0,0).
                        if (!options.HasFlag(CorrelateOptions.Center0))
                            ripl.Transforms.ShuffleQuads(output, output);
                        return output;
                    }
                }
            }

        }

        /// <summary>
        /// Multiplies two spectra with MultiplyCC. With MutualCorrelation the product becomes 2ab -
        /// a2 - b2, where a2 and b2 are spectra of the squared images; these terms follow -(x -
        /// y)^2 = 2xy - x^2 - y^2. The caller disposes the result.
        /// </summary>
        public RawImage CorrFft(RawImage a, RawImage b, RawImage a2, RawImage b2, CorrelateOptions options)
        {
            using (var ripl = new RIPL())
            {
                var corrFft = ripl.Complex.MultiplyCC(a, b);
                if (options.HasFlag(CorrelateOptions.MutualCorrelation))
                {
                    ripl.Basic.Multiply(corrFft, 2.0, corrFft);
                    ripl.Basic.Subtract(corrFft, a2, corrFft);
                    ripl.Basic.Subtract(corrFft, b2, corrFft);
                }

                return corrFft;
            }
        }

        /// <summary>
        /// Blends a float image in place, inside a box of the given size centered on center, as
        /// pixel * (1 - weight) + weight * fadeValue. Box pixels that fall outside the image are
        /// skipped.
        /// </summary>
        public void ApplyHammingWindow(RawImage image, Point center, Size size, double fadeValue)
        {
            double rX = size.Width / 2.0;
            double rY = size.Height / 2.0;
            double ratio = (double)size.Width / (double)size.Height;

            Point position = center - new Size(size.Width / 2, size.Height / 2);
            using (var setter = image.GetWriteAccess<float>())
            {
                for (int y = 0; y < size.Height; y++)
                {
                    // Vertical offsets are scaled by width/height, so the elliptical footprint is
                    // measured as a circle of radius rX.
                    double distY = (y - rY + 0.5) * ratio;
                    for (int x = 0; x < size.Width; x++)
                    {
                        double distX = x - rX + 0.5;
                        // dist is the radius minus rX/2. For a 100x100 box (rX = 50), weight
                        // depends on the radius. Within 25, dist is clamped to a tiny positive
                        // value and weight is about 0.08. From 25 to 50, the cosine ramps weight
                        // to about 1. Beyond 50, which covers only the corners, weight is 1 and
                        // the pixel becomes fadeValue.
                        double dist = Sqrt(distY * distY + distX * distX) - rX / 2;
                        if (dist <= 0) dist = 0.000001;
                        double weight;
                        if (dist > rX / 2)
                        {
                            weight = 1;
                        }
                        else
                        {
                            weight = 0.54 - (1 - 0.54) * Cos(2.0 * PI * dist / (rX - 1));
                        }

                        //Compute actual pixel positions
                        int pX = x + position.X;
                        int pY = y + position.Y;

                        if (pX < 0 || pX >= image.Size.Width) continue;
                        if (pY < 0 || pY >= image.Size.Height) continue;

                        setter[pY, pX] = (float)(setter[pY, pX] * (1.0 - weight) + weight * fadeValue);
                    }
                }
                setter.Invalidate();
            }
        }

        /// <summary>
        /// Models the spot as a Gaussian whose FWHM is the spot size in pixels, then deconvolves a
        /// 32-bit real copy. The copy is normalized and recoded to the input's bits and encoding as
        /// a new image.
        /// </summary>
        public RawImage CompensateSpotSizeBlur(RawImage image, double imageSpotSize, double imagePixelSize)
        {
            using (var ripl = new RIPL())
            {
                var gaussSigma = GetGaussianSigmaEstimation(imageSpotSize, imagePixelSize);
                // Example: an SNR of 50 gives k = 30, and an SNR of 200 gives 120, which is
                // clamped to 100. WienerFilter adds 1/k to the kernel power.
                var k = 0.6 * ripl.Statistics.SNR(image);
                // The scaled SNR is clamped to 10..100.
                if (k > 100)
                {
                    k = 100.0;
                }
                else if (k < 10)
                {
                    k = 10.0;
                }
                using (var floatImage = ripl.Conversions.Recode(image, 32, RawImage.Encoding.Real))
                {
                    Deblur(floatImage, gaussSigma, k, floatImage);
                    ripl.Basic.Normalize(floatImage, floatImage);
                    return ripl.Conversions.Recode(floatImage, image.Descriptor.Bits, image.Descriptor.Encoding);
                }
            }
        }

        /// <summary>
        /// Builds a Gaussian kernel the size of image, with equal sigma on both axes, and
        /// Wiener-filters image into the caller's output.
        /// </summary>
        public void Deblur(RawImage image, double sigma, double snr, RawImage output)
        {
            using (var kernel = Gauss(new System.Windows.Size(sigma, sigma), image.Size))
            {
                WienerFilter(image, kernel, snr, output);
            }

        }

        /// <summary>
        /// Same deconvolution, but with snr = 0.8 * SNR clamped to 10..100 (SNR 20 gives 16). It
        /// has no Normalize step and returns a new image.
        /// </summary>
        public RawImage Deblur(RawImage image, double sigma)
        {
            using (var ripl = new RIPL())
            {
                var snr = 0.8 * ripl.Statistics.SNR(image);
                if (snr > 100)
                {
                    snr = 100;
                }
                else if (snr < 10)
                {
                    snr = 10;
                }
                using (var floatImage = ripl.Conversions.Recode(image, 32, RawImage.Encoding.Real))
                using (var kernel = Gauss(new System.Windows.Size(sigma, sigma), image.Size))
                {
                    WienerFilter(floatImage, kernel, snr, floatImage);
                    return ripl.Conversions.Recode(floatImage, image.Descriptor.Bits, image.Descriptor.Encoding);
                }
            }
        }

        /// <summary>
        /// Applies conj(K) / (K power + 1/snr) in the frequency domain; snr must be nonzero. image
        /// is padded to a power of two with at least 64 pixels of margin fading to 0, and its
        /// spectrum uses a Hann window. The kernel is pasted, centered, into the same size on a 0
        /// background.
        /// </summary>
        public void WienerFilter(RawImage image, RawImage kernel, double snr, RawImage output)
        {
            var instance = new RawImageImplementation();

            using (var ripl = new RIPL())
            using (var taperedImage = instance.Geometric.TaperToPowerOfTwo(image, 64, TaperType.Fade, 0.0))
            using (var taperedKernel = instance.Geometric.TaperToSize(kernel, 0, taperedImage.Size, TaperType.PasteOnly, 0.0))
            using (var imageFft = ripl.Transforms.FFT(taperedImage, FFT_Mode.None, FFT_Window.Hann))
            using (var kernelFft = ripl.Transforms.FFT(taperedKernel))
            using (var absKernelFft = ripl.Complex.Norm(kernelFft))
            {
                ripl.Basic.Multiply(absKernelFft, absKernelFft, absKernelFft);
                // After the in-place square and the 1/snr term, ToComplex turns the real
                // denominator into a complex image so it can divide the complex kernel spectrum.
                ripl.Basic.Add(absKernelFft, 1.0 / snr, absKernelFft);
                using (var denom = ToComplex(absKernelFft))
                {
                    ripl.Complex.Conjugate(kernelFft, kernelFft);
                    ripl.Basic.Divide(kernelFft, denom, kernelFft);
                    ripl.Basic.Multiply(imageFft, kernelFft, imageFft);
                    using (var decovolvedTapered = ripl.Transforms.IFFT(imageFft))
                    using (var window = new RawImage(decovolvedTapered.Size, decovolvedTapered.Descriptor.Encoding, decovolvedTapered.Descriptor.Bits))
                    {
                        ripl.Basic.SetTo(window, 1);
                        ripl.Filters.HammingWindow(window, window);
                        // The kernel sits at the center of its pad rather than at the origin, so
                        // the inverse transform comes out shifted by half the size. ShuffleQuads
                        // swaps the quadrants back before the division by a Hamming profile made
                        // from an all-ones image.
                        ripl.Transforms.ShuffleQuads(decovolvedTapered, decovolvedTapered);
                        ripl.Basic.Divide(decovolvedTapered, window, decovolvedTapered);

                        // newPos is the negative taper offset (-106 for a 300-wide image in a 512
                        // pad). Pasting there lands the original-image region of the padded result
                        // at (0, 0) of output.
                        var newPos = new Point(
                            (image.Size.Width - taperedImage.Size.Width) / 2,
                            (image.Size.Height - taperedImage.Size.Height) / 2);

                        ripl.Conversions.Paste(output, decovolvedTapered, new Point(newPos.X, newPos.Y));
                    }
                }
            }

        }

        /// <summary>
        /// Works on spectra the caller already computed. snr here is a fraction of the peak squared
        /// Modulus that is added to the denominator, not a 1/snr term. kernelFft is overwritten in
        /// place.
        /// </summary>
        public void WienerFilterFft(RawImage imageFft, RawImage kernelFft, double snr, RawImage output)
        {
            using (var ripl = new RIPL())
            using (var absFft = ripl.Complex.Modulus(kernelFft))
            {
                ripl.Basic.Multiply(absFft, absFft, absFft);
                var max = ripl.Statistics.Maximum(absFft);
                ripl.Basic.Add(absFft, snr * max, absFft);
                using (var denom = ToComplex(absFft))
                {
                    ripl.Basic.Divide(kernelFft, denom, kernelFft);
                    ripl.Complex.MultiplyCC(imageFft, kernelFft, output);
                }
            }
        }

        /// <summary>
        /// Convolves with [-1 0 1] horizontally and vertically, then fills the caller's float
        /// images of input's size. Orientation is Atan2(gy, gx) in -PI..PI. Only magnitude is
        /// rescaled by Normalize after the loop.
        /// </summary>
        public void ComputeGradientMagnitudeAndOrientation(RawImage input, RawImage magnitude, RawImage orientation)
        {
            var width = input.Size.Width;
            var height = input.Size.Height;
            double[,] kernelX = {
                { -1, 0, 1 }
            };
            double[,] kernelY = {
                { -1 },
                { 0 },
                { 1 }
            };

            using (var ripl = new RIPL())
            using (var gX = ripl.Filters.Convolve(input, kernelX))
            using (var gY = ripl.Filters.Convolve(input, kernelY))
            using (var rGX = gX.GetReadAccess<float>())
            using (var rGY = gY.GetReadAccess<float>())
            using (var wMag = magnitude.GetWriteAccess<float>())
            using (var wOri = orientation.GetWriteAccess<float>())
            {
                for (int j = 0; j < height; j++)
                {
                    for (int i = 0; i < width; i++)
                    {
                        float rx = rGX[j, i];
                        float ry = rGY[j, i];
                        wMag[j, i] = (float)Sqrt(rx * rx + ry * ry);
                        wOri[j, i] = (float)Atan2(ry, rx);
                    }
                }
                ripl.Basic.Normalize(magnitude, magnitude);
            }
        }

        /// <summary>
        /// The Gaussian is centered on the image middle, so for even sizes the peak falls between
        /// pixels. Dividing by the sum makes all values add to 1, which cancels the 1/(2 PI sx sy)
        /// prefactor.
        /// </summary>
        public RawImage Gauss(System.Windows.Size gaussSize, Size imageSize)
        {
            var result = new RawImage(imageSize, RawImage.Encoding.Real, 32);
            double sigmaX = gaussSize.Width;
            double sigmaY = gaussSize.Height;
            double sigmaX2 = sigmaX * sigmaX;
            double sigmaY2 = sigmaY * sigmaY;
            var sum = 0.0;
            using (var writer = result.GetWriteAccess<float>())
            {
                for (int y = 0; y < imageSize.Height; y++)
                {
                    for (int x = 0; x < imageSize.Width; x++)
                    {
                        double dist_y2 = (y - imageSize.Height / 2.0 + 0.5) * (y - imageSize.Height / 2.0 + 0.5);
                        double dist_x2 = (x - imageSize.Width / 2.0 + 0.5) * (x - imageSize.Width / 2.0 + 0.5);
                        double w = 1.0 / (2.0 * PI * gaussSize.Width * gaussSize.Height) * Exp(-0.5 * (dist_x2 / sigmaX2 + dist_y2 / sigmaY2));
                        sum = sum + w;
                        writer[y, x] = (float)w;
                    }
                }
            }
            using (var ripl = new RIPL())
            {
                ripl.Basic.Divide(result, sum, result);
            }
            return result;
        }

        /// <summary>
        /// Zeroing frequency (0,0), the DC term, removes the image mean; the input must be
        /// complex-encoded.
        /// </summary>
        private void FftSuppressMean(RawImage inputImage)
        {
            using (var writeAccessor = inputImage.GetWriteAccess<ComplexFloat>())
            {
                writeAccessor[0, 0] = new ComplexFloat(0, 0);
            }
        }

        /// <summary>
        /// FWHM = 2 sqrt(2 ln 2) sigma, about 2.35482 sigma. Example: spot 10 with pixel size 2
        /// gives an FWHM of 5 pixels, so sigma is about 2.12.
        /// </summary>
        private double GetGaussianSigmaEstimation(double spotSize, double pixelSize)
        {
            var estimatedPsfGaussFwmh = spotSize / pixelSize;
            return estimatedPsfGaussFwmh / 2.35482;
        }

        /// <summary>
        /// Copies real floats into a new 64-bit complex image with zero imaginary parts; the caller
        /// disposes it.
        /// </summary>
        private RawImage ToComplex(RawImage realImage)
        {
            var width = realImage.Size.Width;
            var height = realImage.Size.Height;
            var output = new RawImage(realImage.Size, RawImage.Encoding.Complex, 64);
            using (var writeOutput = output.GetWriteAccess<ComplexFloat>())
            using (var readInput = realImage.GetWriteAccess<float>())
            {
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        writeOutput[y, x] = new ComplexFloat(readInput[y, x], 0f);
                    }
                }
            }

            return output;
        }
    }
}

/*
 * Image transforms on RawImage. GradientTrendCorrection removes slow brightness gradients by
 * subtracting a Gaussian-blurred copy and recentring on mid-grey. Scharr and Sobel compute
 * first-derivative edge images with OpenCV, going through Bitmap and Mat and scaling back to 8
 * bits. SqrtOfSumOfSqrPixels returns the Euclidean norm of the pixel values.
 */
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.IO;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class RawImageTransform : IRawImageTransform
    {
        public Imaging.RawImage GradientTrendCorrection(Imaging.RawImage imageToCorrect, double gausSigma = 0, string trendImageSavePath = "")
        {
            using (var rpl = new Rendario.Imaging.RIPL())
            {
                var rowNums = imageToCorrect.Descriptor.Height;
                var colNums = imageToCorrect.Descriptor.Width;
                var stepInBytes = imageToCorrect.Descriptor.StrideY;

                // A sigma of zero or less selects a default of one tenth of the width, for example
                // 102.4 for a 1024-pixel-wide image.
                if (gausSigma <= 0)
                {
                    gausSigma = colNums * 0.1;
                }
                var trendImage = rpl.Filters.Gauss(imageToCorrect, gausSigma);

                // The trend image is saved before the loop below overwrites it, so the file holds
                // the blurred trend, not the corrected result.
                if (!String.IsNullOrEmpty(trendImageSavePath))
                {
                    if (!Path.GetExtension(trendImageSavePath).Equals(".bmp", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("The file path must have an extension of .bmp.", nameof(trendImageSavePath));
                    }

                    using (var trendBitmap = trendImage.ToBitmap())
                        trendBitmap.Save(trendImageSavePath);
                }
                // Only 8-bit and 16-bit depths are handled; any other depth throws, but only after
                // the Gauss filter and any save have run.
                var bits = trendImage.Descriptor.Bits;
                switch (bits)
                {
                    case 8:
                        using (var trendAccessor = trendImage.GetWriteAccess<byte>())
                        {
                            using (var toCorrectAccessor = imageToCorrect.GetWriteAccess<byte>())
                            {
                                unsafe
                                {
                                    byte* trendData = (byte*)trendAccessor.Ptr();
                                    byte* toCorrectData = (byte*)toCorrectAccessor.Ptr();
                                    byte addT = 127;
                                    // Both buffers are indexed with the source's stride, so the
                                    // blurred image must share that row layout.
                                    for (var rows = 0; rows < rowNums; rows++)
                                    {
                                        for (var cols = 0; cols < colNums; cols++)
                                        {
                                            // Output is 127 plus the pixel's deviation from the
                                            // trend, written into the trend buffer, which becomes
                                            // the returned image. For example, pixel 200 over
                                            // trend 150 gives 177, and pixel 10 over trend 200
                                            // gives -63, which is clipped to 0.
                                            int currentPixel = addT + toCorrectData[cols + rows * stepInBytes] - trendData[cols + rows * stepInBytes];
                                            // Clip to 8Bit
                                            if (currentPixel < 0) currentPixel = 0;
                                            else if (currentPixel > 0xff) currentPixel = 0xff;

                                            trendData[cols + rows * stepInBytes] = (byte)currentPixel;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case 16:
                        using (var trendAccessor = trendImage.GetWriteAccess<ushort>())
                        {
                            using (var toCorrectAccessor = imageToCorrect.GetWriteAccess<ushort>())
                            {
                                unsafe
                                {
                                    ushort* trendData = (ushort*)trendAccessor.Ptr();
                                    ushort* toCorrectData = (ushort*)toCorrectAccessor.Ptr();
                                    ushort addT = 0X7FFF;
                                    // The stride is in bytes, so it is halved to index ushort
                                    // elements; for example, a 2048-byte stride becomes 1024.
                                    var stepInPixels = stepInBytes / sizeof(ushort);
                                    for (var rows = 0; rows < rowNums; rows++)
                                    {
                                        for (var cols = 0; cols < colNums; cols++)
                                        {
                                            // This is the same recentring as the 8-bit path, but
                                            // around 0x7FFF. The int arithmetic keeps the
                                            // intermediate value from wrapping before the clip.
                                            int currentPixel = addT + toCorrectData[cols + rows * stepInPixels] - trendData[cols + rows * stepInPixels];

                                            // Clip to 16Bit
                                            if (currentPixel < 0) currentPixel = 0;
                                            else if (currentPixel > 0xffff) currentPixel = 0xffff;

                                            trendData[cols + rows * stepInPixels] = (ushort)currentPixel;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(imageToCorrect), "The image must be a grayscale bitdepth of 8 or 16 bits.");
                }
                // The returned image is the corrected one, while imageToCorrect keeps its original
                // pixels.
                return trendImage;
            }
        }

        public Imaging.RawImage Scharr(Imaging.RawImage image, bool detectVerticalEdges, bool detectHorizontalEdges, bool shiftAndScale = false)
        {
            // A kernel size of -1 makes OpenCV apply the 3x3 Scharr kernel instead of Sobel.
            return Sobel(image, detectVerticalEdges, detectHorizontalEdges, -1, shiftAndScale);
        }

        public Imaging.RawImage Sobel(Imaging.RawImage image, bool detectVerticalEdges, bool detectHorizontalEdges, int kernelSize, bool shiftAndScale = false)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            if (kernelSize != -1 && kernelSize != 3 && kernelSize != 5 && kernelSize != 7) throw new ArgumentException("Kernel size have to be 3, 5, or 7.", nameof(kernelSize));

            // When no direction is requested, the input image itself is returned, not a copy.
            if (!detectVerticalEdges && !detectHorizontalEdges)
            {
                return image;
            }

            using var imageBitmap = image.ToBitmap();
            using var imageMat = imageBitmap.ToMat();
            // For both directions, the two 8-bit magnitude images are averaged with equal weights
            // of 0.5.
            if (detectVerticalEdges & detectHorizontalEdges)
            {
                using var BorderMatX = Sobel(imageMat, 1, 0, kernelSize, shiftAndScale);
                using var BorderMatY = Sobel(imageMat, 0, 1, kernelSize, shiftAndScale);
                using var mat = new Mat();
                Cv2.AddWeighted(BorderMatX, 0.5, BorderMatY, 0.5, 0, mat);
                using var edgesBitmap = mat.ToBitmap();
                return new Imaging.RawImage(edgesBitmap);
            }
            else if (detectVerticalEdges)
            {
                using var verticalEdges = Sobel(imageMat, 1, 0, kernelSize, shiftAndScale);
                using var verticalBitmap = verticalEdges.ToBitmap();
                return new Imaging.RawImage(verticalBitmap);
            }
            using var horizontalEdges = Sobel(imageMat, 0, 1, kernelSize, shiftAndScale);
            using var horizontalBitmap = horizontalEdges.ToBitmap();
            return new Imaging.RawImage(horizontalBitmap);
        }

        private Mat Sobel(Mat mat, int xOrder, int yOrder, int kernelSize, bool shiftAndScale = false)
        {
            if (kernelSize != -1 && kernelSize != 3 && kernelSize != 5 && kernelSize != 7) throw new ArgumentException("Kernel size have to be 3, 5, or 7.", nameof(kernelSize));

            // Scharr (-1) keeps these defaults. Each scale is the sum of the kernel's positive
            // weights, so a full 0-to-255 step maps back to at most 255; for example, 3x3 Sobel
            // gives 4 times 255 = 1020, which is divided by 4. The 7x7 case needs CV_32F because
            // 640 times 255 exceeds the 16-bit signed range.
            MatType filter3x3Type = MatType.CV_16S;
            int scale3x3 = 16;

            if (kernelSize != -1)
            {
                switch (kernelSize)
                {
                    case 3:
                        filter3x3Type = MatType.CV_16S;
                        scale3x3 = 4;
                        break;
                    case 5:
                        filter3x3Type = MatType.CV_16S;
                        scale3x3 = 6 * 8;
                        break;
                    case 7:
                        filter3x3Type = MatType.CV_32F;
                        scale3x3 = 8 * 10 * 8;
                        break;
                    default:
                        throw new ArgumentException("Kernel size have to be 3, 5, or 7.", nameof(kernelSize));
                }
            }

            Mat borderhelperX3x3 = new Mat();

            // The raw derivative keeps its sign in filter3x3Type, with Reflect101 border handling.
            Cv2.Sobel(mat, borderhelperX3x3, filter3x3Type, xOrder, yOrder, kernelSize, 1, 0, BorderTypes.Reflect101);

            if (!shiftAndScale)
            {
                // Without shifting, the sign is dropped and the magnitude is divided by the scale,
                // so flat areas become 0 and the strongest edges reach 255.
                var temp = Cv2.Abs(borderhelperX3x3);
                var scaled = (1.0 / scale3x3) * temp;
                var final = new Mat();
                scaled.ToMat().ConvertTo(final, MatType.CV_8UC1, 1, 0);

                return final;
            }
            else
            {
                // With shifting, adding scale times 255 and then dividing by twice the scale maps
                // the signed range onto 0 to 255. For 3x3 Sobel, -1020 gives 0, 0 gives 127.5, and
                // +1020 gives 255.
                var temp = (new Scalar(scale3x3 * 255) + borderhelperX3x3);
                var scaled = (1.0 / (scale3x3 * 2)) * temp;
                var final = new Mat();
                scaled.ToMat().ConvertTo(final, MatType.CV_8UC1, 1, 0);
            return final;
            }
        }

        public double SqrtOfSumOfSqrPixels(Imaging.RawImage image)
        {
            using Mat imageMat = new Mat();
            using var imageBitmap = image.ToBitmap();
            using var bitmapMat = BitmapConverter.ToMat(imageBitmap);
            // Pixels are brought to 8-bit depth before they are read as bytes.
            bitmapMat.ConvertTo(imageMat, MatType.CV_8UC1, 1, 0);

            var rowNums = imageMat.Rows;
            var colNums = imageMat.Cols;
            // A long accumulator is used; each pixel adds at most 65025.
            long result = 0;

            for (var rows = 0; rows < rowNums; rows++)
            {
                for (var cols = 0; cols < colNums; cols++)
                {
                    var currentPixel = imageMat.At<byte>(rows, cols);

                    result += currentPixel * currentPixel;
                }
            }

            // For example, a 2x2 image of 255s gives sqrt(4 times 65025) = 510.
            var sqrt = Math.Sqrt(result);

            return sqrt;
        }
    }
}

/*
 * Converts single-channel and 24-bit colour images between RawImage and OpenCvSharp Mat. Each
 * direction picks the target type from the source's encoding and bit depth, or from the Mat type
 * name. It then allocates the destination and copies the pixel bytes in one block with CopyMemory,
 * and unsupported combinations throw NotSupportedException. The byte count is always taken from
 * the Mat's data range, so RawImage rows must have the same stride as the Mat.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public static class RawImageConverter
    {
        /// <summary>
        /// Copies count raw bytes from src to dest with no type or bounds checks, so both blocks
        /// must be at least count bytes long.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /*
         * http://answers.opencv.org/question/35495/opencv-mat-opencvsharpmat-matdata-and-corresponding-elemsize-for-various-mattypes/
                CV_8UC1 — 1 byte
                CV_8UC2 — 2 bytes as a pair
                CV_8UC3 — 3 bytes, we need to align those in grouping of four or more for fast memory access. (Also known as Color representation - 24 bit, "RGB")

                CV_8U - unsigned 8-bit int - 1 byte
                CV_8S - signed 8 bit int - 1 byte
                CV_16U - unsigned 16 bit in - 2 bytes
                CV_16S -  signed 16 bit in - 2 bytes
                CV_32S - signed 32 bit in - 4 bytes
                CV_32F - 32 bit float - 4 bytes
         */
        public static OpenCvSharp.Mat ToMat(this Rendario.Imaging.RawImage src)
        {
            if (src == null)
            {
                throw new ArgumentNullException("src");
            }

            // Dispatch is by encoding first and bit depth second. For example, Int with 16 bits
            // maps to CV_16SC1, while Uint with 32 bits falls to the inner default and throws.
            switch (src.Descriptor.Encoding)
            {
                case Imaging.RawImage.Encoding.Uint:
                    switch (src.Descriptor.Bits)
                    {
                        case 8:
                            return CreateMatFromRawImage<byte>(src, OpenCvSharp.MatType.CV_8UC1);

                        case 16:
                            return CreateMatFromRawImage<ushort>(src, OpenCvSharp.MatType.CV_16UC1);

                        default:
                            throw new NotSupportedException(string.Format("Raw image encoding {0} with {1} bits is not supported", src.Descriptor.Encoding, src.Descriptor.Bits));
                    }

                case Imaging.RawImage.Encoding.Int:
                    switch (src.Descriptor.Bits)
                    {
                        case 8:
                            return CreateMatFromRawImage<sbyte>(src, OpenCvSharp.MatType.CV_8SC1);

                        case 16:
                            return CreateMatFromRawImage<short>(src, OpenCvSharp.MatType.CV_16SC1);

                        case 32:
                            return CreateMatFromRawImage<int>(src, OpenCvSharp.MatType.CV_32SC1);

                        default:
                            throw new NotSupportedException(string.Format("Raw image encoding {0} with {1} bits is not supported", src.Descriptor.Encoding, src.Descriptor.Bits));
                    }

                case Imaging.RawImage.Encoding.Float:
                    switch (src.Descriptor.Bits)
                    {
                        case 32:
                            return CreateMatFromRawImage<float>(src, OpenCvSharp.MatType.CV_32FC1);

                        default:
                            throw new NotSupportedException(string.Format("Raw image encoding {0} with {1} bits is not supported", src.Descriptor.Encoding, src.Descriptor.Bits));
                    }

                case Imaging.RawImage.Encoding.BGR:
                    switch (src.Descriptor.Bits)
                    {
                        case 24:
                            // BGR data is first copied unchanged into a temporary three-channel
                            // Mat. CvtColor then returns a new Mat with the first and third
                            // channels swapped, and the temporary is disposed. As a result, both
                            // BGR and RGB sources yield RGB-ordered Mats.
                            using (var stored = CreateMatFromRawImage<Color>(src, OpenCvSharp.MatType.CV_8UC3))
                                return stored.CvtColor(OpenCvSharp.ColorConversionCodes.BGR2RGB, 3);

                        default:
                            throw new NotSupportedException(string.Format("Raw image encoding {0} with {1} bits is not supported", src.Descriptor.Encoding, src.Descriptor.Bits));
                    }

                case Imaging.RawImage.Encoding.RGB:
                    switch (src.Descriptor.Bits)
                    {
                        case 24:
                            return CreateMatFromRawImage<Color>(src, OpenCvSharp.MatType.CV_8UC3);

                        default:
                            throw new NotSupportedException(string.Format("Raw image encoding {0} with {1} bits is not supported", src.Descriptor.Encoding, src.Descriptor.Bits));
                    }

                default:
                    throw new NotSupportedException(string.Format("Raw image encoding {0} is not supported", src.Descriptor.Encoding));
            }
        }


        public static Rendario.Imaging.RawImage ToRawImage(this OpenCvSharp.Mat src)
        {
            if (src == null)
            {
                throw new ArgumentNullException("src");
            }
            // The copy below treats DataStart to DataEnd as one block, which only matches the
            // pixels when the matrix has no gaps between rows.
            if (!src.IsContinuous())
            {
                // To fix OpenCV error such as:
                // OpenCvSharp.OpenCVException : 'cv::Exception'.  >  The program has encountered a serious problem and must exit immediately.
                // https://stackoverflow.com/questions/34276755/opencv-converting-a-large-number-of-images-in-memory-crashes
                throw new NotSupportedException("Conversion cannot proceed because the OpenCV matrix is not continuous.");
            }

            // Matching is on the type's string form, and both the short names and the explicit
            // one-channel names are accepted for the same depth. Any other multi-channel type
            // reaches the default and throws.
            switch (src.Type().ToString())
            {
                case "CV_8UC3":
                    // The three channel bytes are copied unchanged and labelled RGB, which matches
                    // the RGB order that ToMat produces.
                    return CreateRawImageFromMat<Color>(src, 24, Imaging.RawImage.Encoding.RGB);

                case "CV_8U":
                case "CV_8UC1":
                    return CreateRawImageFromMat<byte>(src, 8, Imaging.RawImage.Encoding.Uint);

                case "CV_8S":
                case "CV_8SC1":
                    return CreateRawImageFromMat<sbyte>(src, 8, Imaging.RawImage.Encoding.Int);

                case "CV_16U":
                case "CV_16UC1":
                    return CreateRawImageFromMat<ushort>(src, 16, Imaging.RawImage.Encoding.Uint);

                case "CV_16S":
                case "CV_16SC1":
                    return CreateRawImageFromMat<short>(src, 16, Imaging.RawImage.Encoding.Int);

                case "CV_32S":
                case "CV_32SC1":
                    return CreateRawImageFromMat<int>(src, 32, Imaging.RawImage.Encoding.Int);

                case "CV_32F":
                case "CV_32FC1":
                    return CreateRawImageFromMat<float>(src, 32, Imaging.RawImage.Encoding.Float);

                default:
                    throw new NotSupportedException(string.Format("OpenCvSharp Mat type {0} is not supported", src.Type()));
            }
        }


        private static OpenCvSharp.Mat CreateMatFromRawImage<T>(Rendario.Imaging.RawImage srcRawImage, OpenCvSharp.MatType matType)
        {
            // The Mat is freshly allocated and zero-filled, so it is continuous and its data range
            // equals rows times columns times element size; for example, 640 by 480 CV_16UC1 gives
            // 614400 bytes. Convert.ToUInt32 throws OverflowException above uint.MaxValue.
            OpenCvSharp.Mat dstMat = new OpenCvSharp.Mat(srcRawImage.Size.Height, srcRawImage.Size.Width, matType, new OpenCvSharp.Scalar(0));
            uint count = Convert.ToUInt32(dstMat.DataEnd.ToInt64() - dstMat.DataStart.ToInt64());
            using (var readAccessor = srcRawImage.GetReadAccess<T>())
            {
                // Copying starts at the raw image's descriptor offset. T only selects the accessor
                // type and the byte count comes from the Mat, so the source must hold at least
                // that many packed bytes.
                RawImageConverter.CopyMemory(dstMat.DataStart, readAccessor.Ptr(srcRawImage.Descriptor.Offset), count);
            }
            return dstMat;
        }

        private static Rendario.Imaging.RawImage CreateRawImageFromMat<T>(OpenCvSharp.Mat srcMat, int bits, Rendario.Imaging.RawImage.Encoding encoding)
        {
            // The row stride comes from Mat.Step(), so copying the Mat's data as one block lines
            // up row for row.
            Rendario.Imaging.RawImage dstRawImage = new Rendario.Imaging.RawImage(new Size(srcMat.Width, srcMat.Height), encoding, bits, 0, bits / 8, Convert.ToInt32(srcMat.Step()), Imaging.RawImage.Access.ReadWrite);
            uint count = Convert.ToUInt32(srcMat.DataEnd.ToInt64() - srcMat.DataStart.ToInt64());
            using (var writeAccessor = dstRawImage.GetWriteAccess<T>())
            {
                RawImageConverter.CopyMemory(writeAccessor.Ptr(dstRawImage.Descriptor.Offset), srcMat.DataStart, count);
            }
            // Keeps srcMat reachable until the native copy has finished, so it cannot be finalized
            // and its buffer freed while CopyMemory still reads from DataStart.
            GC.KeepAlive(srcMat);
            return dstRawImage;
        }

    }
}

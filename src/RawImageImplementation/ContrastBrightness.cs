/*
 * Adjusts image gray levels through histograms. StretchHistogram finds where the cumulative
 * histogram crosses two tail fractions and stretches that span linearly onto a target range.
 * MapHistogram builds a level-to-level map that makes an image's cumulative distribution follow a
 * master histogram, and ApplyHistogramMap writes such a map into a clone of the image; both
 * MatchHistogram overloads chain the two. The pointer loops have cases only for 8- and 16-bit
 * pixels. NormalizeMinMax and GetPolygonHistogramPixelCountInRange work on OpenCV Mats converted
 * from and back to RawImage.
 */
using System;
using System.Collections.Generic;

using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

using OpenCvSharp;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class ContrastBrightness : IContrastBrightness
    {

        public RawImage StretchHistogram(RawImage img, double BottomTailFraction, double TopTailFraction, double BottomGrayLevel, double TopGrayLevel)
        {

            RawImage resultImg = img.Clone(RawImage.Access.CopyOut);
            // One histogram bin per representable level: 256 for 8 bits, 65536 for 16 bits.
            int numberOfGrayLevels = (int)Math.Pow(2, img.Descriptor.Bits);
            using (RIPL ripl = new RIPL())
            {
                int[] histogram = ripl.Statistics.Histogram(resultImg, numberOfGrayLevels);
                int newBottomGrayLevel = 0;
                int newTopGrayLevel = (numberOfGrayLevels - 1);
                int lastValue = 0;

                int numberOfPixels = img.Descriptor.Width * img.Descriptor.Height;

                // Running cumulative count. The bottom limit ends as the last level whose
                // cumulative fraction is still below BottomTailFraction, and the top limit as the
                // last level at or below TopTailFraction. If no level qualifies, they stay at 0
                // and the highest level. Example: levels 0 to 9 are empty and level 10 holds 5 of
                // 100 pixels. With BottomTailFraction 0.01 the bottom becomes 9, since level 10's
                // fraction 0.05 is not below 0.01.
                for (int i = 0; i < histogram.Length; i++)
                {
                    lastValue += histogram[i];
                    double fraction = (double)lastValue / numberOfPixels;
                    if (fraction < BottomTailFraction)
                        newBottomGrayLevel = i;
                    if (fraction <= TopTailFraction)
                        newTopGrayLevel = i;
                }

                // If both limits land on the same level, this is 0: there is no range to stretch,
                // and the copy is returned unchanged.
                double oldRange = newTopGrayLevel - newBottomGrayLevel;
                if (oldRange <= 0)
                    return resultImg;

                int imWidth = resultImg.Descriptor.Width;
                int imHeight = resultImg.Descriptor.Height;
                // For 8-bit pixels the byte stride StrideY is also the step in elements, so it
                // indexes the byte pointer directly.
                int stride = resultImg.Descriptor.StrideY;
                int imageBits = resultImg.Descriptor.Bits;

                switch (imageBits)
                {
                    case 8:
                        {
                            using (RawImage.WriteAccessor<byte> accessor = resultImg.GetWriteAccess<byte>())
                            {

                                unsafe
                                {
                                    byte* imgPtr = (byte*)accessor.Ptr(RawImage.Coordinates.Origin);

                                    byte maxGrayLevel = 255;
                                    double rounding = 1 / (2 * maxGrayLevel);

                                    for (int i = 0; i < imHeight; i++)
                                    {
                                        for (int j = 0; j < imWidth; j++)
                                        {
                                            // Values below the new bottom are clamped to
                                            // BottomGrayLevel. Values at or past the range are
                                            // clamped to TopGrayLevel.
                                            double newColour = imgPtr[j + i * stride] - newBottomGrayLevel;
                                            // Worked example with bottom 10, top 200 (range 190),
                                            // BottomGrayLevel 0 and TopGrayLevel 255. Pixel 105
                                            // gives 95 / 190 = 0.5, then 0 + 0.5 * 255 + 0.5 = 128
                                            // after the cast. Pixel 5 gives a negative value and
                                            // becomes 0. The added 0.5 makes the truncating cast
                                            // round to nearest.
                                            if (newColour < 0.0)
                                                imgPtr[j + i * stride] = (byte)BottomGrayLevel;
                                            else
                                            {
                                                newColour /= oldRange;
                                                if (newColour > 1.0 - rounding)
                                                    imgPtr[j + i * stride] = (byte)TopGrayLevel;
                                                else
                                                    imgPtr[j + i * stride] = (byte)(BottomGrayLevel + newColour * (TopGrayLevel - BottomGrayLevel) + 0.5);
                                            }
                                        }
                                    }


                                }
                            }
                        }
                        break;
                    case 16:
                        {
                            using (RawImage.WriteAccessor<ushort> accessor = resultImg.GetWriteAccess<ushort>())
                            {

                                unsafe
                                {
                                    ushort* imgPtr = (ushort*)accessor.Ptr(RawImage.Coordinates.Origin);

                                    ushort maxGrayLevel = 65535;
                                    double rounding = 1 / (2 * maxGrayLevel);
                                    // StrideY is in bytes; dividing by StrideX turns it into a row
                                    // step in ushort elements, e.g. 2048 / 2 = 1024.
                                    stride = resultImg.Descriptor.StrideY / resultImg.Descriptor.StrideX;
                                    for (int i = 0; i < imHeight; i++)
                                    {
                                        for (int j = 0; j < imWidth; j++)
                                        {
                                            // Same clamping and linear mapping as the 8-bit
                                            // branch, written back as ushort.
                                            double newColour = imgPtr[j + i * stride] - newBottomGrayLevel;
                                            if (newColour < 0.0)
                                                imgPtr[j + i * stride] = (ushort)BottomGrayLevel;
                                            else
                                            {
                                                newColour /= oldRange;
                                                if (newColour > 1.0 - rounding)
                                                    imgPtr[j + i * stride] = (ushort)TopGrayLevel;
                                                else
                                                    imgPtr[j + i * stride] = (ushort)(BottomGrayLevel + newColour * (TopGrayLevel - BottomGrayLevel) + 0.5);
                                            }
                                        }
                                    }


                                }
                            }
                        }
                        break;
                }



            }
            GC.KeepAlive(resultImg);
            return resultImg;
        }

        public int[] MapHistogram(RawImage img, int[] masterHistogram)
        {

            // The master histogram's length sets the number of levels.
            int numberOfGrayLevels = masterHistogram.Length;
            double[] cummulativeFractionOfCurrentImage = new double[numberOfGrayLevels];
            double[] cummulativeFractionOfMasterHisogram = new double[numberOfGrayLevels];

            // The map starts as the identity. It is returned as is when the image's histogram has
            // a different number of bins than the master.
            int[] histogramMap = new int[numberOfGrayLevels];
            for (int level = 0; level < numberOfGrayLevels; level++)
                histogramMap[level] = level;

            using (RIPL ripl = new RIPL())
            {
                int[] currentImageHistogram = ripl.Statistics.Histogram(img);

                if (currentImageHistogram.Length == numberOfGrayLevels)
                {
                    int totalNumberOfPixelsInMasterHistogram = 0;
                    // The image total comes from its size, while the master total is summed from
                    // its bins. The master histogram may therefore come from an image of another
                    // size, since only fractions are compared.
                    int totalNumberOfPixelsInCurrentImage = img.Descriptor.Size.Width * img.Descriptor.Size.Height;
                    int i;
                    for (i = 0; i < numberOfGrayLevels; i++)
                    {
                        cummulativeFractionOfCurrentImage[i] = 0.0;
                        cummulativeFractionOfMasterHisogram[i] = 0.0;

                        totalNumberOfPixelsInMasterHistogram += masterHistogram[i];
                    }

                    //Calculate the cummulative distribution of the current image
                    cummulativeFractionOfCurrentImage[0] = (double)currentImageHistogram[0] / totalNumberOfPixelsInCurrentImage;
                    // Each entry adds that level's share to the previous one, so the last entry is
                    // about 1.0 when the histogram counts every pixel.
                    for (i = 1; i < numberOfGrayLevels; i++)
                        cummulativeFractionOfCurrentImage[i] = cummulativeFractionOfCurrentImage[i - 1] + ((double)currentImageHistogram[i] / totalNumberOfPixelsInCurrentImage);

                    //Calculate the cummulative distribution of the master image / expected distribution
                    cummulativeFractionOfMasterHisogram[0] = (double)masterHistogram[0] / totalNumberOfPixelsInMasterHistogram;
                    for (i = 1; i < numberOfGrayLevels; i++)
                        cummulativeFractionOfMasterHisogram[i] = cummulativeFractionOfMasterHisogram[i - 1] + ((double)masterHistogram[i] / totalNumberOfPixelsInMasterHistogram);

                    //Find the map
                    int currentGrayLevel = 0; int masterGrayLevel = 0;
                    // Example with four levels: the current histogram [50, 50, 0, 0] gives
                    // cumulative 0.5, 1, 1, 1, and the master [0, 0, 50, 50] gives 0, 0, 0.5, 1.
                    // Level 0 moves the master index to 2, and levels 1 to 3 move it to 3, so the
                    // map is [2, 3, 3, 3].
                    while (currentGrayLevel < numberOfGrayLevels)
                    {
                        // Each current level maps to the lowest master level whose cumulative
                        // fraction reaches its own, allowing for the rounding of the sums (so that
                        // the top level does not run past the master's). Because both indices only
                        // rise, the map never decreases.
                        while (cummulativeFractionOfMasterHisogram[masterGrayLevel] < cummulativeFractionOfCurrentImage[currentGrayLevel] - 1e-9 && masterGrayLevel < numberOfGrayLevels - 1)
                            masterGrayLevel++;

                        histogramMap[currentGrayLevel] = masterGrayLevel;
                        currentGrayLevel++;
                    }



                }


            }

            return histogramMap;
        }

        /// <summary>
        /// Maps img's levels onto the given master histogram and returns the image
        /// ApplyHistogramMap builds from a clone of img.
        /// </summary>
        public RawImage MatchHistogram(RawImage img, int[] masterHistogram)
        {
            RawImage modifiedImage = null;
            using (RIPL ripl = new RIPL())
            {
                int[] histogramMap = MapHistogram(img, masterHistogram);
                modifiedImage = ApplyHistogramMap(img, histogramMap);
            }
            GC.KeepAlive(modifiedImage);
            return modifiedImage;
        }

        public RawImage ApplyHistogramMap(RawImage img, int[] histogramMap)
        {
            // Every pixel is replaced by histogramMap[value], so the map needs an entry for every
            // value present, e.g. 256 entries for 8-bit pixels with values 0 to 255.
            RawImage resultImg = img.Clone(RawImage.Access.CopyInOut);

            int imWidth = resultImg.Descriptor.Width;
            int imHeight = resultImg.Descriptor.Height;
            int stride = resultImg.Descriptor.StrideY;
            int imageBits = resultImg.Descriptor.Bits;
            int i, j;
            switch (imageBits)
            {
                case 8:
                    {
                        using RawImage.WriteAccessor<byte> accessor = resultImg.GetWriteAccess<byte>();

                        unsafe
                        {
                            byte* imgPtr = (byte*)accessor.Ptr(RawImage.Coordinates.Origin);

                            for (i = 0; i < imHeight; i++)
                                for (j = 0; j < imWidth; j++)
                                {
                                    byte graylevel = *(imgPtr + j + i * stride);
                                    *(imgPtr + j + i * stride) = (byte)histogramMap[graylevel];
                                }
                        }
                        GC.KeepAlive(accessor);
                    }
                    break;
                case 16:
                    {
                        using RawImage.WriteAccessor<ushort> accessor = resultImg.GetWriteAccess<ushort>();

                        unsafe
                        {
                            ushort* imgPtr = (ushort*)accessor.Ptr(RawImage.Coordinates.Origin);

                            // Converts the byte stride into a ushort element step, as
                            // StretchHistogram does.
                            stride = resultImg.Descriptor.StrideY / resultImg.Descriptor.StrideX;
                            for (i = 0; i < imHeight; i++)
                                for (j = 0; j < imWidth; j++)
                                {
                                    ushort graylevel = *(imgPtr + j + i * stride);
                                    *(imgPtr + j + i * stride) = (ushort)histogramMap[graylevel];
                                }
                        }
                        GC.KeepAlive(accessor);
                    }
                    break;
            }
            GC.KeepAlive(resultImg);
            return resultImg;
        }

        public RawImage MatchHistogram(RawImage img, RawImage masterImg)
        {
            RawImage modifiedImage = null;
            using (RIPL ripl = new RIPL())
            {
                // The master histogram comes from the same RIPL call that MapHistogram uses for
                // img. The map is built only when that call yields the same number of bins for
                // both images; otherwise the identity map applies.
                int[] masterHistogram = ripl.Statistics.Histogram(masterImg);
                int[] histogramMap = MapHistogram(img, masterHistogram);
                modifiedImage = ApplyHistogramMap(img, histogramMap);
            }
            GC.KeepAlive(modifiedImage);
            return modifiedImage;
        }

        /// <summary>
        /// Returns RIPL's histogram with its default bin count.
        /// </summary>
        public int[] Histogram(RawImage image)
        {
            using (RIPL ripl = new RIPL())
            {
                return ripl.Statistics.Histogram(image);
            }
        }

        public RawImage NormalizeMinMax(RawImage image, int lowerLimit, int upperLimit, double maxImageBitShade)
        {
            // See http://docs.opencv.org/3.0-beta/doc/tutorials/core/basic_linear_transform/basic_linear_transform.html for OpenCV explanation on
            // normalization

            using Mat m = RawImageConverter.ToMat(image);

            // First validation of parameters for corectness ...
            if ((lowerLimit < 0) || (lowerLimit >= maxImageBitShade))
                lowerLimit = 0;
            // Out-of-range limits fall back to the full range. With maxImageBitShade 255, a
            // lowerLimit of 300 becomes 0 and an upperLimit of 0 becomes 255.
            if ((upperLimit > maxImageBitShade) || (upperLimit <= 0))
                upperLimit = (int)maxImageBitShade;
            // Equal or crossed limits reset both, which also keeps the divisor upperLimit -
            // lowerLimit nonzero.
            if (upperLimit <= lowerLimit)
            {
                lowerLimit = 0;
                upperLimit = (int)maxImageBitShade;
            }

            // The linear map sends lowerLimit to 0 and upperLimit to maxImageBitShade; values past
            // the limits saturate. It is worked in double, so that a value halfway between two
            // shades rounds as it should.
            using (Mat shades = new Mat())
            {
                // The first pass computes value * max - lowerLimit * max into a double Mat. The
                // second pass divides by the range and converts back to the source type. With max
                // 255 and limits 50 and 150, value 110 gives (110 - 50) * 255 / 100 = 153. Value
                // 40 gives a negative result that saturates to 0.
                m.ConvertTo(shades, MatType.CV_64F, maxImageBitShade, -lowerLimit * maxImageBitShade);
                shades.ConvertTo(m, m.Type(), 1.0 / (upperLimit - lowerLimit));
            }

            RawImage resultImg = RawImageConverter.ToRawImage(m);

            return resultImg;
        }

        public long GetPolygonHistogramPixelCountInRange(RawImage image, List<System.Drawing.Point> polygon, int lowerLimit, int upperLimit, int histogramSize)
        {
            using Mat m = RawImageConverter.ToMat(image);
            using Mat polyMask = (Mat)Mat.Zeros(m.Size(), MatType.CV_8UC1);

            // Draw our outer tip polygon.
            var listOfPolygons = new List<IEnumerable<Point>>();
            // Each vertex is copied into an OpenCV point for DrawContours.
            var polygonToDraw = new List<Point>();
            foreach (var p in polygon)
            {
                polygonToDraw.Add(new Point(p.X, p.Y));
            }
            listOfPolygons.Add(polygonToDraw);
            // Contour index -1 draws every contour in the list, and thickness -1 fills it, so the
            // polygon's interior becomes 255 in the mask.
            Cv2.DrawContours(polyMask, listOfPolygons, -1, Scalar.All(255), -1);

            // Calculate the histogram using the mask.
            int[] channels = { histogramSize };
            // The histogram's upper bound is exclusive, so one past upperLimit counts that value.
            Rangef[] ranges = { new Rangef(lowerLimit, upperLimit + 1) };
            long pixelCount = 0;
            using (Mat dstHist = new Mat())
            {
                // Histogram of channel 0 of m over masked pixels only. The array named channels is
                // passed as the histogram size, so it is the bin count. Example: lowerLimit 100,
                // upperLimit 200 and histogramSize 101 give one bin per value from 100 to 200.
                Cv2.CalcHist(new[] { m },
                    new int[] { 0 },
                    polyMask,
                    dstHist,
                    1,
                    channels,
                    ranges,
                    true, // the histogram is uniform
                    false);

                // Summing all bins counts every masked pixel in range, whatever the bin count. The
                // last CalcHist argument, false, starts the histogram from zero instead of adding
                // to dstHist.
                for (var i = 0; i < dstHist.Rows; i++)
                {
                    var value = dstHist.At<float>(i);
                    pixelCount += (long)value;
                }
            }

            return pixelCount;
        }

    }

}

/*
 * Produces a motion mask from two frames. CreateDifferenceImage subtracts one frame from the
 * other. CleanDifferenceImage binarizes that result at a threshold found by Otsu's method on the
 * brighter half of the histogram, then applies a morphological closing of the requested depth.
 * Both methods create and dispose their own RIPL instance.
 */
using System;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class MotionDetection : Rendario.ImageProcessing.Interface.Raw.IMotionDetection
    {
        public Rendario.Imaging.RawImage CleanDifferenceImage(Rendario.Imaging.RawImage differenceImage, int closingLevel)
        {
            using (var rpl = new Rendario.Imaging.RIPL())
            {
                var thresh = GetThreshold(rpl, differenceImage);
                var image = rpl.Basic.Threshold(differenceImage, thresh + 1, 0, thresh, 1);
                // tmpImg is a second buffer with the same layout, and the passes alternate between
                // it and image. With closingLevel 2 the order is: dilate image into tmpImg, then
                // tmpImg into image, then erode image into tmpImg, then tmpImg into image. The
                // last erosion (i = 0) always writes into image, and closingLevel 0 returns the
                // thresholded image unchanged.
                using (var tmpImg = image.Clone())
                {
                    for (int i = 0; i < closingLevel; i++)
                    {
                        if ((i % 2) == 0)
                        {
                            rpl.Morphology.Dilate3x3(image, tmpImg);
                        }
                        else
                        {
                            rpl.Morphology.Dilate3x3(tmpImg, image);
                        }
                    }
                    for (int i = closingLevel - 1; i >= 0; i--)
                    {
                        if ((i % 2) == 0)
                        {
                            rpl.Morphology.Erode3x3(tmpImg, image);
                        }
                        else
                        {
                            rpl.Morphology.Erode3x3(image, tmpImg);
                        }
                    }
                }
                return image;
            }
        }

        public Rendario.Imaging.RawImage CreateDifferenceImage(Rendario.Imaging.RawImage minuend, Rendario.Imaging.RawImage subtrahend)
        {
            using (var rpl = new Rendario.Imaging.RIPL())
                return rpl.Basic.Subtract(minuend, subtrahend);
        }

        private int GetThreshold(Rendario.Imaging.RIPL rpl, Rendario.Imaging.RawImage image)
        {
            const int HISTOGRAM_LENGTH = 256;
            const int HISTOGRAM_HALF_LENGTH = HISTOGRAM_LENGTH / 2;

            // 8 bit: 255 maxValue
            int[] histogram = rpl.Statistics.Histogram(image, HISTOGRAM_LENGTH);

            double[] pdfHistogram;

            // HINT: Dunkel ist krass und entwertet die ganze Rechnung somit vollkommen.
            double n = 0;
            // n counts the pixels in the lower 128 bins, which are left out of the threshold
            // search entirely.
            for (int index = 0; index < HISTOGRAM_HALF_LENGTH; index++)
            {
                n += histogram[index];
            }
            pdfHistogram = new double[HISTOGRAM_HALF_LENGTH];
            // sum is the number of pixels in the upper half, so the 128 probabilities below add up
            // to 1. If every pixel is below 128, sum is 0 and every entry is NaN. No bin then
            // passes the check in the Otsu loop, so the threshold comes out as 128.
            double sum = image.Size.Height * image.Size.Width - n;
            for (int i = HISTOGRAM_HALF_LENGTH; i < HISTOGRAM_LENGTH; i++)
            {
                pdfHistogram[i - HISTOGRAM_HALF_LENGTH] = (histogram[i] / sum);
            }

            // The Otsu index is relative to bin 128, so it is shifted back; for example, index 40
            // gives threshold 168.
            return GetThesholdOtsusMethod(pdfHistogram) + HISTOGRAM_HALF_LENGTH;
        }

        [Obsolete]
        private int GetThesholdOtsusMethod(double[] pdfhistogram)
        {
            int value = 0;
            // P1 holds the cumulative probability and S1 the cumulative first moment for each bin;
            // S is the mean of the whole distribution.
            var P1 = new double[pdfhistogram.Length];
            var S1 = new double[pdfhistogram.Length];
            P1[0] = pdfhistogram[0];
            S1[0] = 0;
            for (int i = 1; i < pdfhistogram.Length; i++)
            {
                P1[i] = P1[i - 1] + pdfhistogram[i];
                S1[i] = S1[i - 1] + i * pdfhistogram[i];
            }
            double S = S1[pdfhistogram.Length - 1];

            double max = 0;
            for (int i = 0; i < pdfhistogram.Length; i++)
            {
                // Bins where the lower class holds none or all of the mass are skipped, which
                // avoids dividing by zero. The expression is the between-class variance, and the
                // strict > keeps the first bin on ties.
                if (P1[i] > 0 && P1[i] < 1)
                {
                    double val = Math.Pow(S * P1[i] - S1[i], 2) / (P1[i] * (1 - P1[i]));
                    if (val > max)
                    {
                        max = val;
                        value = i;
                    }
                }
            }
            return value;

        }
    }
}

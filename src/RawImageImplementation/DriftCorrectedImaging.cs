/*
 * Keeps a Float running average of frames, each lined up with the first frame before it is added.
 * The constructor clones the first frame as the alignment reference and recodes it as the initial
 * average. Each AddImage measures the new frame's shift against that reference, over reducedArea
 * when one is set, and blends the shifted frame into the average. DCImage hands out the held image
 * itself, so it is not usable after Dispose.
 */
using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// Lines each added frame up with the first one and keeps their running average in DCImage,
    /// held as Float.
    /// </summary>
    class DriftCorrectedImaging : IDriftCorrectedImaging
    {
        private RawImage firstImage;
        private RawImage dcImage;
        private Rectangle reducedArea;
        private uint totalNumberOfFrames;
        /// <summary>
        /// Counts the first frame too, so it starts at 1.
        /// </summary>
        private uint numberOfFrames;

        public DriftCorrectedImaging(RawImage firstImage) : this(firstImage, Rectangle.Empty)
        {
        }

        public DriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings) : this(firstImage, reducedAreaDciSettings, 0)
        {
        }

        /// <summary>
        /// With totalNumberOfFrames given, a frame's weight never drops below 1/totalNumberOfFrames.
        /// </summary>
        public DriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings, uint totalNumberOfFrames)
        {
            this.firstImage = firstImage.Clone();
            reducedArea = reducedAreaDciSettings;
            this.totalNumberOfFrames = totalNumberOfFrames;
            numberOfFrames = 1;
            using (RIPL ripl = new RIPL())
                dcImage = ripl.Conversions.Recode(firstImage, 32, RawImage.Encoding.Float);
        }

        public RawImage DCImage => dcImage;

        public void AddImage(RawImage image)
        {
            IImageShiftMeasurement measurer = new RawImageImplementation().FeatureAlignment.GetImageShiftMeasurer();
            System.Windows.Point shift;
            // An empty rectangle, the default of the shorter constructors, measures over the whole
            // image.
            if (reducedArea.IsEmpty)
                shift = measurer.MeasureImageAlignment(image, firstImage);
            else
                shift = measurer.MeasureImageAlignment(image, firstImage, reducedArea);

            // A weight of 1/n for the nth frame keeps an equal average: the third frame is blended
            // as 2/3 old plus 1/3 new. Once n passes a nonzero totalNumberOfFrames, the weight
            // stays at 1/totalNumberOfFrames. With a total of 10, the 15th frame gets 0.1, so
            // older frames fade.
            numberOfFrames++;
            uint n = numberOfFrames;
            if (totalNumberOfFrames > 0 && n > totalNumberOfFrames)
                n = totalNumberOfFrames;
            double beta = 1.0 / n;
            // The frame is recoded to Float like the average. Blend's result is not assigned, so
            // dcImage changes only through Blend itself, moved by the measured shift.
            using (RIPL ripl = new RIPL())
            using (RawImage frame = ripl.Conversions.Recode(image, 32, RawImage.Encoding.Float))
                ripl.Basic.Blend(dcImage, frame, new PointF((float)shift.X, (float)shift.Y), 1.0 - beta, beta);
        }

        public void Dispose()
        {
            firstImage.Dispose();
            dcImage.Dispose();
        }
    }
}

/*
 * Measures how far an input image is shifted against a template, over the whole image, within a
 * rectangle or through MeasureImageAlignmentParameters. The preprocessing switches are properties.
 * The processed images and Confidence are kept on the measurer, not in the returned point.
 */
using System.Drawing;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IImageShiftMeasurement
    {
        bool MatchHistograms { get; set; }
        double GaussianBlur { get; set; }
        bool Rebin { get; set; }
        bool FastSize { get; set; }
        System.Windows.Point MeasureImageAlignment(RawImage inputImage, RawImage templateImage);
        System.Windows.Point MeasureImageAlignment(RawImage inputImage, RawImage templateImage, Rectangle rect);
        System.Windows.Point MeasureImageAlignment(MeasureImageAlignmentParameters parameters);
        RawImage ProcessedTemplateImage { get; set; }
        RawImage ProcessedInputImage { get; set; }
        float Confidence { get; }
    }
}

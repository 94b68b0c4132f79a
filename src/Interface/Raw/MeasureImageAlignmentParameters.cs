/*
 * Arguments for MeasureImageAlignment. The nullable search rectangle and window values may be left
 * null when they are not supplied.
 */
using System.Drawing;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public struct MeasureImageAlignmentParameters
    {
        public RawImage InputImage { get; set; }
        public RawImage TemplateImage { get; set; }
        public Rectangle? SearchRectangle { get; set; }
        public double? WindowWeight { get; set; }
        public double? WindowRadius { get; set; }
    }
}

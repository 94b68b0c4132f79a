using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IGeometric
    {
        RawImage Scale(RawImage image, Size outSize);
        /// <summary>
        /// Gets the cutting rectangle based on the given rectangle size and the given center position.
        /// The center position will be at the rectangle position.
        /// </summary>
        /// <param name="centerPosition">Center of the new rectangle.</param>
        /// <returns>A rectangle with the given rectangle size where the center positon lies at the rectangle position.</returns>
        Rectangle GetCutRectanlge(PointF centerPosition, Size rectangleSize);
        RawImage TaperToSize(RawImage image, int minimalPadding, Size newSize, TaperType type);
        /// <summary>
        /// Overload with an explicit background value for the padded area.
        /// </summary>
        RawImage TaperToSize(RawImage image, int minimalPadding, Size newSize, TaperType type, double background);
        /// <summary>
        /// Pads to a power-of-two size, which FFT-based steps such as correlation commonly need.
        /// </summary>
        RawImage TaperToPowerOfTwo(RawImage image, int minimalPadding, TaperType type);
        RawImage TaperToPowerOfTwo(RawImage image, int minimalPadding, TaperType type, double background);
    }
}

using System.Drawing;

namespace Rendario.ImageProcessing.Interface.Raw.DataTypes
{
    /// <summary>
    /// A structure for holding peak data of a given image: The location in pixels
    /// and value in the image specified.
    /// </summary>
    public struct Peak
    {
        public PointF Position;
        public double Value;
    }
}

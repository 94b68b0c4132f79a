/*
 * One match hit: position, rotation and scale of the found pattern, with its score and correlation
 * image.
 */
using System.Drawing;

using Rendario.Imaging;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IMatch
    {
        RawImage CorrelationImage { get; set; }
        PointF Position { get; set; }
        Angle Rotation { get; set; }
        PointF Scale { get; set; }
        double Score { get; set; }
    }
}

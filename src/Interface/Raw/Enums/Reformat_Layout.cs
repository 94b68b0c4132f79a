/*
 * Flip, rotation or axis-swap layouts that Recode can apply to an image.
 */
namespace Rendario.ImageProcessing.Interface.Raw.Enums
{
    public enum Reformat_Layout
    {
        Default,
        InvertX,
        InvertY,
        Rotate180,
        SwapXY,
        Rotate270,
        Rotate90
    }

}

/*
 * One matching step; the master image is passed by ref, so an implementation may replace it.
 */
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IMatcher
    {
        RawImage PerformMatch(Acceptance acceptance, IImageMatchResults matchResults, RawImage theFiducialImage, ref RawImage theMasterImage);
    }
}

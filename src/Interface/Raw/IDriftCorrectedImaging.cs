using System;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Interface used in DCI Imaging
    /// </summary>
    public interface IDriftCorrectedImaging : IDisposable
    {
        RawImage DCImage { get; }
        /// <summary>
        /// Frames are added one at a time. DCImage gives the current combined result.
        /// </summary>
        void AddImage(RawImage image);
    }
}

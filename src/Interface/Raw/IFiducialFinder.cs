using Rendario.Common.Imaging.Interfaces;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Interface for the multi fiducial finder
    /// </summary>
    public interface IFiducialFinder
    {
        /// <summary>
        /// Returns a struct. Failure is reported through IsSuccessful and FailureMessage.
        /// </summary>
        FiducialFinderResults Find(IMicroscopeImageQuantified originalAdorned, FiducialType fiducialType);
    }
}

using System.Windows;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface ICalibrations
    {
        /// <summary>
        /// Builds the sector filter images that are passed to StigmationCriterion.
        /// </summary>
        RawImage CreateSectorFilter(int height, Angle angle);

        /// <summary>
        /// Implements the Anti-Koehler Rocking algorithm to compute stigmation 
        /// correction entities.
        /// </summary>
        /// <param name="image1">Image with 0 degree rotation</param>
        /// <param name="image2">Image rotated 90 degree rotation</param>
        /// <param name="sectorFilterX">Sector filter to extract the X-Scan </param>
        /// <param name="sectorFilterY">Sector filter to extract the Y-Scan </param>
        Point StigmationCriterion(RawImage image1, RawImage image2,
                                                    RawImage sectorFilterX, RawImage sectorFilterY);
        /// <summary>
        /// This overload also takes a window function and a region of interest. The other overload
        /// takes neither.
        /// </summary>
        Point StigmationCriterion(RawImage image1, RawImage image2,
                                                  RawImage sectorFilterX, RawImage sectorFilterY, FFT_Window fftWindow, System.Drawing.Rectangle regionOfInterest);
    }
}

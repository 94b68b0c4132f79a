using Rendario.Common.Quantities;
using System.Drawing;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// Enum for selecting the fiducial type during fiducial finding.
    /// </summary>
    public enum FiducialType
    {
        AlignmentPattern
    }

    /// <summary>
    /// Structure for storing the results of the fiducial finding.
    /// </summary>
    public struct FiducialFinderResults
    {
        public Point<Length> FeaturePosition { get; set; }
        public Point PixelLocation { get; set; }
        public Percent MatchingScore { get; set; }
        public bool IsSuccessful { get; set; }
        /// <summary>
        /// A failure message has meaning only when IsSuccessful is false.
        /// </summary>
        public string FailureMessage { get; set; }
    }
}

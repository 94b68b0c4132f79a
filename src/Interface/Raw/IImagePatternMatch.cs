/*
 * Pattern matcher: set the input and pattern images, match strategy and acceptance, then call
 * Execute to get the results.
 */
using System.Drawing;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IImagePatternMatch
    {
        Acceptance Acceptance { get; set; }
        IImageMatchResults Execute();
        RawImage InputImage { get; set; }
        PatternMatchAlgorithm MatchStrategy { get; set; }
        RawImage PatternImage { get; set; }
        Rectangle PatternLocation { get; set; }
    }
}

/*
 * Collects the matches of one pattern match run with their status, the overall status and the
 * matched image.
 */
using System.Collections;

using Rendario.Imaging;

namespace Rendario.ImageProcessing.Interface.Raw
{
    public interface IImageMatchResults
    {
        void Add(IMatch match, SuccesStatus success);
        SuccesStatus ImageMatchStatus { get; set; }
        RawImage MatchImage { get; set; }
        ArrayList ResultCollection { get; set; }
    }
}

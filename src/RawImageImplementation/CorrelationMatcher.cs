using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.DataTypes;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// Finds the fiducial in the master by correlating the processed images, and scores each peak
    /// by how well the original fiducial fits the original master there (-1..1).
    /// </summary>
    public abstract class CorrelationMatcher : IMatcher
    {
        public abstract RawImage PerformMatch(Acceptance acceptance, IImageMatchResults matchResults, RawImage theFiducialImage, ref RawImage theMasterImage);

        protected void CorrelationMatch(Acceptance acceptance, IImageMatchResults matchResults, RawImage originalMasterImage, RawImage originalFiducialImage, RawImage masterImage, RawImage fiducialImage)
        {
            var instance = new RawImageImplementation();
            bool byThreshold = acceptance is AcceptByThreshold;
            // One peak more than may be accepted tells whether too many pass the threshold.
            int numberOfPeaks = byThreshold ? acceptance.MaxNumberOfMatches + 1 : acceptance.TotalNumberOfMatches;

            using (RIPL ripl = new RIPL())
            {
                // Each value sits at the centre of the fiducial over the master.
                RawImage correlationImage = ripl.Filters.CrossCorrelate(masterImage, fiducialImage, CorrelateOptions.MutualCorrelation | CorrelateOptions.Center0);
                List<Peak> peaks = instance.Statistics.FindPeaks(correlationImage, numberOfPeaks, fiducialImage.Size);

                var matches = new List<Match>();
                var masterRect = new Rectangle(Point.Empty, originalMasterImage.Size);
                foreach (Peak peak in peaks)
                {
                    Rectangle cut = instance.Geometric.GetCutRectanlge(peak.Position, originalFiducialImage.Size);
                    // A peak whose cut leaves the master is passed over.
                    if (!masterRect.Contains(cut))
                        continue;
                    using (RawImage masterCut = ripl.Conversions.Copy(originalMasterImage, cut))
                        matches.Add(new Match { Position = peak.Position, Score = ripl.Statistics.QualityOfMatch(originalFiducialImage, masterCut), CorrelationImage = correlationImage });
                }
                matches = matches.OrderByDescending(m => m.Score).ToList();

                SuccesStatus status;
                if (byThreshold)
                {
                    matches = matches.Where(m => m.Score >= acceptance.Threshold).ToList();
                    status = matches.Count == 0 ? SuccesStatus.NotFound : matches.Count > acceptance.MaxNumberOfMatches ? SuccesStatus.TooManyFound : SuccesStatus.Found;
                    matches = matches.Take(acceptance.MaxNumberOfMatches).ToList();
                }
                else
                {
                    status = matches.Count == 0 ? SuccesStatus.NotFound : SuccesStatus.Found;
                }

                // Add keeps Found once it is set, so the status is settled before adding.
                if (matches.Count == 0)
                    matchResults.Add(null, status);
                foreach (Match match in matches)
                    matchResults.Add(match, status);
            }
        }
    }
}

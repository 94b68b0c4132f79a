using System.Collections.Generic;
using System.Drawing;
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
            int numberOfPeaks;
            // One peak more than may be accepted tells whether too many pass the threshold.
            if (byThreshold)
                numberOfPeaks = acceptance.MaxNumberOfMatches + 1;
            else
                numberOfPeaks = acceptance.TotalNumberOfMatches;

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
                    Match match;
                    using (RawImage masterCut = ripl.Conversions.Copy(originalMasterImage, cut))
                        match = new Match { Position = peak.Position, Score = ripl.Statistics.QualityOfMatch(originalFiducialImage, masterCut), CorrelationImage = correlationImage };
                    // The matches are kept in order of falling score.
                    int place = 0;
                    while (place < matches.Count && matches[place].Score >= match.Score)
                        place++;
                    matches.Insert(place, match);
                }

                SuccesStatus status;
                int numberToAdd = matches.Count;
                if (byThreshold)
                {
                    // The matches that pass the threshold come first.
                    int numberPassed = 0;
                    while (numberPassed < matches.Count && matches[numberPassed].Score >= acceptance.Threshold)
                        numberPassed++;

                    if (numberPassed == 0)
                        status = SuccesStatus.NotFound;
                    else if (numberPassed > acceptance.MaxNumberOfMatches)
                        status = SuccesStatus.TooManyFound;
                    else
                        status = SuccesStatus.Found;

                    numberToAdd = numberPassed;
                    if (numberToAdd > acceptance.MaxNumberOfMatches)
                        numberToAdd = acceptance.MaxNumberOfMatches;
                }
                else if (matches.Count == 0)
                {
                    status = SuccesStatus.NotFound;
                }
                else
                {
                    status = SuccesStatus.Found;
                }

                // Add keeps Found once it is set, so the status is settled before adding.
                if (numberToAdd == 0)
                    matchResults.Add(null, status);
                for (int i = 0; i < numberToAdd; i++)
                    matchResults.Add(matches[i], status);
            }
        }
    }
}

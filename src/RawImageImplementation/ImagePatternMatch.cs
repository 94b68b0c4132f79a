/*
 * Searches for PatternImage inside InputImage using MatchStrategy and returns the outcome as
 * ImageMatchResults. Execute calls ExecuteOne once, or, with rotation correction on,
 * ExecuteWithRotation. That method rotates the pattern across an angle range, runs ExecuteOne per
 * angle, fits a parabola to score against angle and matches once more at the vertex. An optional
 * fast pass searches half-size images with a doubled step to narrow the range to one degree either
 * side. ExecuteOne crops and filters, runs an edge-detect or standard matcher, and may cut the
 * best match out of the input.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Rendario.Imaging;
using Rendario.Common.Quantities;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    [Serializable]
    public class ImagePatternMatch : IImagePatternMatch
    {
        const int MinimalSizeOfTemplate = 32;
        const int FloatConversionFactor = 32;
        const int ShortConversionFactor = 16;

        /// <summary>
        /// Used by ExecuteOne and CreateCutoutFromRotatedMatch and disposed only by the finalizer;
        /// the rotation methods create and dispose their own local instances.
        /// </summary>
        RIPL ripl;
        RawImage inputImage;
        RawImage patternImage;

        public ImagePatternMatch()
        {
            InputImage = null;
            PatternImage = null;
            // Acceptance stays null here and must be set before Execute, which reads it without a
            // check.
            MatchStrategy = new PatternMatchAlgorithm();
            ripl = new RIPL();
        }

        ~ImagePatternMatch()
        {
            ripl.Dispose();
        }

        #region IImagePatternMatch Members

        public RawImage InputImage
        {
            get { return inputImage; }
            set
            {
                inputImage = null;
                if (value != null)
                {
                    inputImage = value;
                }
            }
        }

        public RawImage PatternImage
        {
            get { return patternImage; }
            set
            {
                patternImage = null;
                if (value != null)
                {
                    patternImage = value;
                }
            }
        }

        /// <summary>
        /// An empty rectangle means the whole pattern is used; otherwise ExecuteOne crops the
        /// pattern to it.
        /// </summary>
        public Rectangle PatternLocation { get; set; }

        public double RotationThreshold { get; set; }

        public PatternMatchAlgorithm MatchStrategy { get; set; }

        public Acceptance Acceptance { get; set; }

        /// <summary>
        /// With rotation on, the search spans RangeOfRotation centred on NominalRotation in
        /// radians: nominal 0 and range 0.2 search from -0.1 to 0.1 in IncrementOfRotation steps.
        /// </summary>
        public IImageMatchResults Execute()
        {
            ImageMatchResults pmr = null;
            // Only the concrete acceptance type's own count may be read.
            int numberToFind = Acceptance is AcceptByTotalNumberOfMatches ? Acceptance.TotalNumberOfMatches : Acceptance.MaxNumberOfMatches;

            if (MatchStrategy.EnableRotationCorrection)
            {
                double StartAngle = MatchStrategy.NominalRotation - MatchStrategy.RangeOfRotation/2.0;
                double EndAngle = MatchStrategy.NominalRotation + MatchStrategy.RangeOfRotation/2.0;
                double IncAngle = MatchStrategy.IncrementOfRotation;

                if (MatchStrategy.EnableFastRotationCorrection)
                {
                    ImageMatchResults pmrFast = null;
                    pmrFast = ExecuteWithRotationFast(inputImage,
                        patternImage, false, 1, StartAngle, EndAngle, IncAngle);
                    // Element 0 of the fast result is the refined entry or the Failed placeholder,
                    // and its rotation centres a new range one degree either side, sampled in
                    // one-degree steps, which gives three samples.
                    if (pmrFast.ResultCollection.Count > 0)
                    {
                        double r = (double) (Quantity) ((Interface.Raw.Match) pmrFast.ResultCollection[0]).Rotation;
                        IncAngle = Math.PI/180.0;
                        StartAngle = r - IncAngle;
                        EndAngle = r + IncAngle;
                    }
                }

                // The full-resolution pass uses the requested count and deterioration setting,
                // whereas the fast pass asks for one match without correction.
                pmr = ExecuteWithRotation(inputImage, patternImage, MatchStrategy.DeteriorationCorrection,
                                          numberToFind, StartAngle, EndAngle,
                                          IncAngle);
            }
            else
            {
                pmr = ExecuteOne(inputImage, patternImage, MatchStrategy.DeteriorationCorrection,
                                 numberToFind);
            }

            return pmr;
        }

        /// <summary>
        /// Halves both images with integer division (641x481 becomes 320x240) and doubles the
        /// angular step. Execute uses only the rotation from this pass, not its half-scale
        /// positions.
        /// </summary>
        ImageMatchResults ExecuteWithRotationFast(RawImage inputImage, RawImage patternImage,
            bool DeteriorationCorrection, int NumberToFind, double StartAngle_rad, double EndAngle_rad,
            double IncAngle_rad)
        {
            using RIPL ripl = new RIPL();

            int DownScaleFactor = 2;

            Size inputDescriptorFast = new Size(inputImage.Descriptor.Size.Width/DownScaleFactor,
                inputImage.Descriptor.Size.Height/DownScaleFactor);
            Size patternDescriptorFast = new Size(patternImage.Descriptor.Size.Width/DownScaleFactor,
                patternImage.Descriptor.Size.Height/DownScaleFactor);

            RawImage inputImageFast = ripl.Geometric.Scale(inputImage, inputDescriptorFast);
            RawImage patternImageFast = ripl.Geometric.Scale(patternImage, patternDescriptorFast);

            return ExecuteWithRotation(inputImageFast, patternImageFast, DeteriorationCorrection,
                NumberToFind, StartAngle_rad, EndAngle_rad, IncAngle_rad*DownScaleFactor);
        }

        /// <summary>
        /// Samples the pattern at nmax angles from Start by Inc and keeps each best single match.
        /// It then fits a parabola to score against angle in degrees to refine the rotation. The
        /// output holds the refined match or a Failed placeholder first, followed by every sampled
        /// match.
        /// </summary>
        ImageMatchResults ExecuteWithRotation(RawImage inputImage, RawImage patternImage,
            bool DeteriorationCorrection, int NumberToFind, double Start, double End, double Inc)
        {
            ImageMatchResults imr_out_full = new ImageMatchResults();

            ImageMatchResults imr_out = new ImageMatchResults();

            using RIPL ripl = new RIPL();

            double RadToDeg = 180.0/Math.PI;

            // A step of exactly zero or an empty range skips the search and returns an empty result.
            if (Math.Abs(Inc) > 0.0 && Math.Abs(End - Start) > 0.0)
            {
                double r = Start;
                RawImage rotImage;
                // The sample count is the number of steps plus one, but at least 3: a 10-degree
                // range in 2-degree steps gives 6 angles, while a range narrower than two steps is
                // still sampled 3 times, reaching past End.
                int nmax = (int) Math.Abs(1.0 + (End - Start)/Inc);
                nmax = Math.Max(nmax, 3); // Ensure mininum points to have parabola
                // Angles with no match leave their entry at (0, 0), and these entries still go
                // into the fit.
                PointF[] ImageStats_Test = new PointF[nmax];

                for (int n = 0; n < nmax; n++)
                {
                    rotImage = ripl.Geometric.Rotate(patternImage, r);

                    ImageMatchResults imr = ExecuteOne(inputImage,
                        rotImage, false, 1);

                    if (imr.ResultCollection.Count > 0)
                    {
                        Interface.Raw.Match m = (Interface.Raw.Match) imr.ResultCollection[0];
                        // X holds degrees, so the parabola vertex is in degrees and is converted
                        // back to radians with RadToDeg below.
                        ImageStats_Test[n].X = (float) (r*RadToDeg);
                        ImageStats_Test[n].Y = (float) m.Score;
                        m.Rotation = new Angle(r*RadToDeg);
                        // The correlation image is dropped from each sampled match before it is
                        // stored.
                        m.CorrelationImage = null;

                        imr_out_full.Add(m, SuccesStatus.Found);
                    }

                    r = r + Inc;
                }

                // The fit sees only a window around the best-scoring sample (see
                // MakeArraySymmetric).
                Parabola P = new Parabola(MakeArraySymmetric(ImageStats_Test), false);

                PointF vertex = new PointF();

                P.GetVertex(ref vertex);

                double res = P.GetR2();

                double relRotation = vertex.X/RadToDeg;

                rotImage = ripl.Geometric.Rotate(patternImage, relRotation);

                // A final single match with the pattern turned to the vertex angle supplies the
                // reported position and score.
                ImageMatchResults imr_2 = ExecuteOne(inputImage, rotImage, false, 1);
                RawImage MatchImage = null;
                if (imr_2.ResultCollection.Count > 0)
                {
                    Interface.Raw.Match m = (Interface.Raw.Match) imr_2.ResultCollection[0];

                    m.Rotation = new Angle(relRotation);

                    // The refined match is reported as Found when a deterioration cutout was
                    // produced or none was asked for (correction off, or a score above the
                    // threshold); otherwise a Failed placeholder with zero rotation is added.
                    bool cutoutAsked = DeteriorationCorrection && m.Score <= MatchStrategy.DeteriorationThreshold;
                    if (cutoutAsked)
                    {
                        MatchImage = CreateCutoutFromRotatedMatch(patternImage, inputImage, m);
                    }

                    if (MatchImage != null || !cutoutAsked)
                    {
                        imr_out.MatchImage = MatchImage;
                        imr_out.Add(m, SuccesStatus.Found);
                    }
                    else
                    {
                        Interface.Raw.Match m2 = new Interface.Raw.Match();
                        m2.Rotation = new Angle(0.0);
                        imr_out.Add(m2, SuccesStatus.Failed);
                    }
                }
                else
                {
                    Interface.Raw.Match m2 = new Interface.Raw.Match();
                    m2.Rotation = new Angle(0.0);
                    imr_out.Add(m2, SuccesStatus.Failed);
                }

                // Sampled matches were given r*RadToDeg and are divided by RadToDeg here, so they
                // share the numeric scale of the refined entry's relRotation. Adding them as Found
                // turns the overall status to Found even after a Failed placeholder.
                foreach (Interface.Raw.Match m in imr_out_full.ResultCollection)
                {
                    m.Rotation /= RadToDeg;
                    imr_out.Add(m, SuccesStatus.Found);
                }
            }

            return imr_out;
        }

        /// <summary>
        /// Returns the template-sized area of the test image under M, turned back by M's rotation,
        /// or null when the enlarged cut would leave the test image. M.Rotation is treated as
        /// radians: it is converted to degrees for the Drawing2D matrices and cast as it is for
        /// RIPL's rotate.
        /// </summary>
        RawImage CreateCutoutFromRotatedMatch(RawImage templateImage,
            RawImage testImage, Interface.Raw.Match M)
        {
            RawImage outMatchImage = null;

            double width = templateImage.Descriptor.Width;
            double height = templateImage.Descriptor.Height;

            double angle = (double) (Quantity) (180.0/Math.PI*M.Rotation);

            // Each matrix holds half the width and half the height in its first column. After
            // rotating by +angle and -angle, twice the change of elements 0 and 2 from those
            // halves is the extra width and height of the cut. At angle 0 nothing changes, both
            // deltas are 0, and the cut is exactly template size.
            Matrix matrix1 = new Matrix((float) (width/2.0), 0, (float) (height/2.0), 0, 0, 0);
            Matrix matrix2 = new Matrix((float) (width/2.0), 0, (float) (height/2.0), 0, 0, 0);

            matrix1.Rotate((float) (angle));
            matrix2.Rotate((float) (-angle));

            double DeltaX = Math.Abs(2*(matrix2.Elements[0] - width/2.0));
            double DeltaY = Math.Abs(2*(matrix1.Elements[2] - height/2.0));

            Size cutSize = new Size(templateImage.Descriptor.Width + (int) (DeltaX + 0.5),
                templateImage.Descriptor.Height + (int) (DeltaY + 0.5));

            // Adding 0.5 before the int cast rounds the centred corner for non-negative values.
            Point cutPosition = new Point((int) (M.Position.X + 0.5 - cutSize.Width/2.0),
                (int) (M.Position.Y + 0.5 - cutSize.Height/2.0));

            Rectangle rect = new Rectangle();

            rect.Location = cutPosition;
            rect.Size = cutSize;

            int xMax = testImage.Descriptor.Width;
            int yMax = testImage.Descriptor.Height;

            // The enlarged cut must lie wholly inside the test image; otherwise null is returned
            // and ExecuteWithRotation reports a Failed placeholder.
            if (rect.X >= 0 && rect.Y >= 0 && rect.Right <= xMax && rect.Bottom <= yMax)
            {
                RawImage prebuffImage = ripl.Conversions.Copy(testImage, rect);

                RawImage Image = ripl.Geometric.Rotate(prebuffImage, (double) (Quantity) (-M.Rotation));

                Size cutSize2 = new Size(templateImage.Descriptor.Width,
                    templateImage.Descriptor.Height);

                // After turning back, the template-sized rectangle is centred in the rotated cut,
                // which drops the corners added by the enlargement.
                Point cutPosition2 = new Point((int) ((Image.Descriptor.Width - cutSize2.Width)/2.0),
                    (int) ((Image.Descriptor.Height - cutSize2.Height)/2.0));

                rect.Location = cutPosition2;
                rect.Size = cutSize2;

                outMatchImage = ripl.Conversions.Copy(Image, rect);
            }

            return outMatchImage;
        }

        /// <summary>
        /// Returns the slice of A centred on its highest Y, as wide as fits on both sides and never
        /// fewer than 3 points. With 7 points and the maximum at index 2 the slice is 0..4; with
        /// the maximum at 0 the centre moves to 1 and the slice is 0..2. Only Y above 0 counts, so
        /// with no positive Y the first point is used.
        /// </summary>
        PointF[] MakeArraySymmetric(PointF[] A)
        {
            PointF[] R = null;

            float maxValue = 0.0f;
            int idxMax = 0;
            for (int i = 0; i < A.Length; i++)
            {
                if (A[i].Y > maxValue)
                {
                    maxValue = (float) A[i].Y;
                    idxMax = i;
                }
            }

            int nPoints;
            if (idxMax <= A.Length/2)
                nPoints = 1 + idxMax*2;
            else
                nPoints = 1 + (A.Length - 1 - idxMax)*2;

            // When the array length is even and the maximum sits at its middle index, the odd
            // width would overrun the end and is cut by one: 6 points with the maximum at 3 give
            // indices 0..5.
            if (idxMax - nPoints/2 < 0 || idxMax + nPoints/2 > A.Length - 1)
                --nPoints;

            if (nPoints < 3)
            {
                nPoints = 3;
                if (idxMax <= A.Length/2)
                    idxMax = 1;
                else
                    idxMax = A.Length - 1 - 1;
            }

            // Compute new array
            int jj = 0;
            int N = Math.Max(idxMax - nPoints/2, 0);
            int P = Math.Min(idxMax + nPoints/2, A.Length - 1);
            R = new PointF[P - N + 1];
            for (int i = N; i <= P; i++)
            {
                R[jj] = A[i];
                jj++;
            }

            return R;
        }

        /// <summary>
        /// Runs one match and returns positions in inputImage coordinates. The null check reads the
        /// InputImage and PatternImage properties, not the parameters. Any exception, including an
        /// unknown strategy, ends as Failed, and matches the matcher already added stay in the
        /// result.
        /// </summary>
        ImageMatchResults ExecuteOne(RawImage inputImage, RawImage patternImage,
            bool DeteriorationCorrection, int NumberToFind)
        {
            ImageMatchResults imr = new ImageMatchResults();

            try
            {
                if (InputImage == null || PatternImage == null)
                {
                    imr.ImageMatchStatus = SuccesStatus.Failed;
                    return imr;
                }

                RawImage ModifiedInputImage = inputImage;
                RawImage ModifiedPatternImage;

                int BoundRectX = 0;
                int BoundRectY = 0;

                // With Bounded on and a BoundRect whose Top is not negative, the search runs in
                // that sub-image, and its Left and Top are added back to every match position
                // below.
                if (MatchStrategy.Bounded)
                {
                    if (MatchStrategy.BoundRect.Top >= 0)
                    {
                        ModifiedInputImage = ripl.Conversions.Copy(inputImage, MatchStrategy.BoundRect);
                        BoundRectX = MatchStrategy.BoundRect.Left;
                        BoundRectY = MatchStrategy.BoundRect.Top;
                    }
                }

                if (PatternLocation.IsEmpty)
                    ModifiedPatternImage = patternImage;
                else
                {
                    try
                    {
                        ModifiedPatternImage = ripl.Conversions.Copy(patternImage, PatternLocation);
                    }
                    catch (Exception)
                    {
                        imr.ImageMatchStatus = SuccesStatus.Failed;
                        return imr;
                    }
                }

                // Pick a strategy for matching
                IMatcher matcher;
                // EdgeDetect takes precedence over Standard when both are set.
                if (MatchStrategy.EdgeDetect)
                {
                    matcher = new MatcherEdgeDetect();
                }
                else if (MatchStrategy.Standard)
                {
                    matcher = new MatcherStandard();
                }
                else
                {
                    throw new Exception("Unknown pattern match strategy type");
                }

                // Both images are filtered the same way. The median kernel is FilterDeviation
                // rounded by Convert.ToInt32, to nearest with ties to even, so 3.0 gives 3x3 and
                // 2.5 gives 2x2.
                switch (MatchStrategy.FilterToApply)
                {
                    case PatternMatchFilters.Gaussian:
                        ModifiedPatternImage = ripl.Filters.Gauss(ModifiedPatternImage, MatchStrategy.FilterDeviation);
                        ModifiedInputImage = ripl.Filters.Gauss(ModifiedInputImage, MatchStrategy.FilterDeviation);
                        break;
                    case PatternMatchFilters.Median:
                        ModifiedPatternImage = ripl.Filters.Median(ModifiedPatternImage,
                            new Size(
                                Convert.ToInt32(MatchStrategy.FilterDeviation),
                                Convert.ToInt32(MatchStrategy.FilterDeviation)
                                ));
                        ModifiedInputImage = ripl.Filters.Median(ModifiedInputImage,
                            new Size(
                                Convert.ToInt32(MatchStrategy.FilterDeviation),
                                Convert.ToInt32(MatchStrategy.FilterDeviation)
                                )
                            );
                        break;
                    case PatternMatchFilters.None:
                        break;
                }

                // The matcher fills imr directly and receives the search image by reference.
                matcher.PerformMatch(Acceptance, imr, ModifiedPatternImage, ref ModifiedInputImage);

                // With no matches MinScore stays at 10, so the cutout step below runs only if
                // DeteriorationThreshold is at least 10.
                double MinScore = +10.0;
                double MaxScore = -10.0;

                foreach (Interface.Raw.Match m in imr.ResultCollection)
                {
                    if (m.Score < MinScore)
                        MinScore = m.Score;
                    if (m.Score > MaxScore)
                        MaxScore = m.Score;

                    PointF pos = m.Position;

                    pos.X += BoundRectX;
                    pos.Y += BoundRectY;

                    m.Position = pos;
                }

                // Every match within 0.05 of the best score qualifies; each qualifying copy
                // overwrites MatchImage, so the last one whose corner passes the check supplies
                // the cutout.
                double tolerance = 0.05;

                // When DeteriorationCorrection is off, then the normal output image is produced
                // with sharp matching (no rotation and maybe blur due to FilterToApply modes).

                // When DeteriorationCorrection is on, and the minScore is lower than the 
                // corresponding threshold, then an extra image is produced with deterioration
                // correction and no extra blur. This image is the original template without
                // rotation and without extra blur.

                if (DeteriorationCorrection && MinScore <= MatchStrategy.DeteriorationThreshold)
                {
                    foreach (Interface.Raw.Match m in imr.ResultCollection)
                    {
                        if (Math.Abs(m.Score - MaxScore) <= tolerance)
                        {
                            Rectangle rect = new Rectangle();

                            Size cutSize = new Size(ModifiedPatternImage.Descriptor.Width,
                                ModifiedPatternImage.Descriptor.Height);

                            Point cutPosition = new Point((int) (m.Position.X + 0.5 - cutSize.Width/2.0),
                                (int) (m.Position.Y + 0.5 - cutSize.Height/2.0));

                            rect.Location = cutPosition;
                            rect.Size = cutSize;

                            // The cut comes from the inputImage argument rather than the filtered
                            // or bounded copy, sized like the possibly cropped pattern; only a
                            // strictly positive top-left corner is checked here.
                            if (cutPosition.X > 0 && cutPosition.Y > 0)
                            {
                                imr.MatchImage = ripl.Conversions.Copy(inputImage, rect);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                imr.ImageMatchStatus = SuccesStatus.Failed;
            }

            return imr;
        }
        #endregion
    }
}

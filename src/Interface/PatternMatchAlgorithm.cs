/*
 * Holds the settings for one pattern match, handed to a matcher through
 * IImagePatternMatch.MatchStrategy. Standard and EdgeDetect exclude each other: setting either to
 * true clears the other, while setting one to false leaves the other alone, so both may be false.
 * The constructor sets the defaults and converts the rotation values from degrees to radians.
 */
using System;
using System.Drawing;

namespace Rendario.ImageProcessing.Interface
{
    public enum PatternMatchFilters
    {
        None = 0,
        Gaussian = 1,
        Median = 2
    }

    public class PatternMatchAlgorithm
    {
        /// <summary>
        /// Backing fields; assign them through the properties so the exclusion rule runs.
        /// </summary>
        bool standard, edgedetect;

        public bool Standard
        {
            get { return standard; }
            set
            {
                standard = value;
                // Clearing EdgeDetect here re-enters its setter, which stops at once because
                // edgedetect is then false.
                if (EdgeDetect == true && standard == true)
                    EdgeDetect = false;
            }
        }

        public bool EdgeDetect
        {
            get { return edgedetect; }
            set
            {
                edgedetect = value;
                if (edgedetect == true && Standard == true)
                    Standard = false;
            }
        }

        public bool Bounded { get; set; }

        public bool DeteriorationCorrection { get; set; }

        public double DeteriorationThreshold { get; set; }

        public Rectangle BoundRect { get; set; }

        public PatternMatchFilters FilterToApply { get; set; }

        public double FilterDeviation { get; set; }

        public double NominalRotation { get; set; }

        public double RangeOfRotation { get; set; }

        public double IncrementOfRotation { get; set; }

        public bool EnableFastRotationCorrection { get; set; }

        public bool EnableRotationCorrection { get; set; }

        public PatternMatchAlgorithm()
        {
            Standard = true;
            // Standard is set first, so clearing EdgeDetect afterwards leaves Standard true.
            EdgeDetect = false;
            Bounded = false;
            BoundRect = Rectangle.Empty;
            DeteriorationCorrection = true;
            DeteriorationThreshold = 1.0;
            FilterToApply = PatternMatchFilters.None;
            FilterDeviation = 1.0;
            // Degrees to radians: the 10 degree range becomes about 0.1745 and the 1 degree step
            // about 0.01745.
            double factor = Math.PI / 180.0;
            NominalRotation = 0.0 * factor;
            RangeOfRotation = 10.0 * factor;
            IncrementOfRotation = 1 * factor;
            EnableFastRotationCorrection = false;
            EnableRotationCorrection = false;
        }

    }
}

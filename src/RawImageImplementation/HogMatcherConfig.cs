/*
 * Holds the values HogMatcher reads: coarse and fine bin counts, block sizes and steps, blur
 * sigmas for image and pattern, and the progressive and inverse-filter switches.
 */
using System;
using System.Drawing;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class HogMatcherConfig
    {
        public bool Progresive { get; set; }
        public int FineBins { get; set; } = 8;
        public Size FineBlockSize { get; set; } = new Size( 4, 4);
        public Size FineBlockStep { get; set; } = new Size(1, 1);
        public Int32 RoughBins { get; set; } = 16;
        public Size RoughBlockSize { get; set; } =new Size(4, 4);
        /// <summary>
        /// The coarse step equals the coarse block size, so coarse blocks do not overlap.
        /// </summary>
        public Size RoughBlockStep { get; set; } =new Size(4, 4);
        public double GaussImage { get; set; } = 1.5d;
        public double GaussPattern { get; set; } = 1.5d;
        public bool IneverseFilter { get; set; } = true;
        public int ScoreDeterminant = 20;
    }
}

/*
 * Serializable implementation of IMatch that stores one match's score, position, rotation, scale
 * and correlation image.
 */
using System;
using System.Drawing;

using Rendario.Imaging;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.Interface.Raw
{
    [Serializable]
    public class Match : IMatch
    {
        private RawImage correlationImage;

        public double Score { get; set; }

        public PointF Position { get; set; }

        public Angle Rotation { get; set; }

        public PointF Scale { get; set; }

        /// <summary>
        /// The setter first clears the field, then stores the value when it is not null. The result
        /// is the same as a plain assignment, and null stays null.
        /// </summary>
        public RawImage CorrelationImage
        {
            get { return correlationImage; }
            set
            {
                correlationImage = null;
                if (!ReferenceEquals(value, null))
                    correlationImage = value;
            }
        }
    }
}

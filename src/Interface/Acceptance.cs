/*
 * Decides when match results are accepted. The base class throws on every property, so a caller
 * may only use what the concrete subclass overrides: threshold and match cap on AcceptByThreshold,
 * total count on AcceptByTotalNumberOfMatches.
 */
using System;

namespace Rendario.ImageProcessing.Interface
{
    public class Acceptance
    {
        /// <summary>
        /// Any subclass that does not override this property still throws on both get and set.
        /// </summary>
        public virtual double Threshold
        {
            get
            { throw new System.Exception("Not implemented for this acceptance type"); }
            set
            { throw new System.Exception("Not implemented for this acceptance type"); }
        }

        public virtual Int32 TotalNumberOfMatches
        {

            get
            { throw new System.Exception("Not implemented for this acceptance type"); }
            set
            { throw new System.Exception("Not implemented for this acceptance type"); }
        }

        public virtual Int32 MaxNumberOfMatches
        {
            get
            { throw new System.Exception("Not implemented for this acceptance type"); }
            set
            { throw new System.Exception("Not implemented for this acceptance type"); }
        }
    }

    public class AcceptByThreshold : Acceptance
    {
        public override double Threshold { get; set; }

        public override Int32 MaxNumberOfMatches { get; set; }
    }

    public class AcceptByTotalNumberOfMatches : Acceptance
    {
        public override Int32 TotalNumberOfMatches { get; set; }
    }
}

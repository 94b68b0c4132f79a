using System;
namespace Rendario.ImageProcessing.Interface.Raw.Enums
{
    /// <summary>
    /// Sets the behavior of the Correlate method. Default is set to mutual correlation.
    /// Pass in none to set to default options.
    /// </summary>
    [Flags]
    public enum CorrelateOptions
    {
        None = 0x0,
        MutualCorrelation = 0x1,
        /// <summary>
        /// SelfCorrelation has a bit of its own, so it selects the plain correlation rather than
        /// the mutual one.
        /// </summary>
        SelfCorrelation = 0x10,
        Center0 = 0x2,
        FourierTransformedOutput = 0x4,
        /// <summary>
        /// These are bit flags and may be combined, for example Center0 | SuppressMean.
        /// </summary>
        SuppressMean = 0x8
    }
}

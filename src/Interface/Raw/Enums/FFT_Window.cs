/*
 * Window functions that FFT-based calls such as StigmationCriterion can apply.
 */
namespace Rendario.ImageProcessing.Interface.Raw.Enums
{
    public enum FFT_Window
    {
        None,
        Hann,
        Hamming,
        Bartlett,
        Tukey
    }
}

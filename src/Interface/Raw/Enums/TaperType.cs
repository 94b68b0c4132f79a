namespace Rendario.ImageProcessing.Interface.Raw.Enums
{
    /// <summary>
    /// TaperType structure for switching between taper in is muliplied to the actual signal or the Periodic
    /// makes the gziven signal periodic.
    /// </summary>
    public enum TaperType
    {
        /// <summary>
        /// Selects how the padded area is filled when tapering, by paste only, fade or periodic
        /// continuation.
        /// </summary>
        PasteOnly,
        Fade,
        Periodic
    }
}

namespace pelvitor.ospray
{
    /// <summary>
    /// What the rendered image is put over: a colour, nothing (alpha kept) or a panorama image.
    /// </summary>
    public enum BackgroundType
    {
        Color,
        Transparent,
        Panorama
    }
}

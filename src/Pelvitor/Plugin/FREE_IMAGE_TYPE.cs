namespace Pelvitor.Plugin
{
    // FreeImage's image data types; FIT_RGBAF is four 32-bit floats a pixel.
    public enum FREE_IMAGE_TYPE
    {
        FIT_UNKNOWN = 0,
        FIT_RGBAF = 12
    }
}

/*
 * Names the pixel layouts, with and without alpha; RGB, the first member, is the default zero
 * value.
 */
namespace pelvitor.ospray
{
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;
    using System.ServiceModel;
    using System.Xml.Serialization;

    public enum PixelFormat
    {
        RGB,
        SRGB,
        RGB32F,
        RGBA,
        SRGBA,
        RGBA32F,
        GRAY
    }
}

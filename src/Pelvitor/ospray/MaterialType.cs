/*
 * Names the material kinds; Common, the first member, has the value zero and so is the default.
 */
namespace pelvitor.ospray
{
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;
    using System.ServiceModel;
    using System.Xml.Serialization;

    public enum MaterialType
    {
        Common,
        Glass,
        GlassTranslucent,
        Metal,
        MetalPolished,
        Illuminant,
    };
}

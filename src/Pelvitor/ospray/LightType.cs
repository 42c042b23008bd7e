/*
 * Names the light kinds that can be created; as a plain enum, Ambient is the default zero value.
 */
namespace pelvitor.ospray
{
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;
    using System.ServiceModel;
    using System.Xml.Serialization;

    public enum LightType
    {
        Ambient,
        Spot,
        Point,
        Directional,
        Area,
        HDRI
    };
}

/*
 * Names the camera kinds that CameraParams.Type selects; Orthographic is the default zero value.
 */
namespace pelvitor.ospray
{
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;

    public enum CameraType
    {
        Orthographic,
        Perspective,
        Architectural,
        Panoramic,
    };
}

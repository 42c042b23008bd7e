/*
 * Carries the camera settings that IOSPRay.SetCamera sends along with the position, direction and
 * up vectors.
 */
namespace pelvitor.ospray
{
    using System;
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;
    using System.ServiceModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Only fields marked DataMember are serialized, so a new field needs that attribute to reach
    /// the service.
    /// </summary>
    [DataContract]
    public struct CameraParams
    {
        [DataMember]
        public CameraType Type;

        [DataMember]
        public float Fov;

        [DataMember]
        public float Distance;

        [DataMember]
        public float DofDistance;

        [DataMember]
        public float DofAperture;

        [DataMember]
        public bool DofEnabled;
    }
}

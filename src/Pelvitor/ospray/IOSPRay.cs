/*
 * Defines the WCF service contract that a client uses to drive a renderer in another process or
 * machine. Creation calls for meshes, stream lines, materials, textures and lights each return a
 * long handle, which later calls take to place, update or erase those objects. Camera, resolution
 * and render settings are sent by value. Rendering is then started, paused, continued or stopped,
 * and the current image and a progress figure can be fetched or saved.
 */
namespace pelvitor.ospray
{
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;
    using System.ServiceModel;
    using System.Xml.Serialization;
    using System.Runtime.InteropServices;

    using System.Windows;

    /// <summary>
    /// SessionMode.Required needs a binding that supports sessions, and CallbackContract gives the
    /// service a channel back to the connected client through IOSPRayCallback.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IOSPRayCallback))]
    public interface IOSPRay
    {
        /// <summary>
        /// MarshalAs U1 on each bool return marks it as a single byte, the layout a one-byte native
        /// bool expects.
        /// </summary>
        [OperationContract]
        [return: MarshalAs(UnmanagedType.U1)]
        bool Ping();

        [OperationContract]
        [return: MarshalAs(UnmanagedType.U1)]
        bool Init();

        [OperationContract]
        void Exit();

        [OperationContract]
        [return: MarshalAs(UnmanagedType.U1)]
        bool NewScene();

        [OperationContract]
        void SetRenderResolution(int pWidth, int pHeight);

        [OperationContract]
        void SetRenderSettings(RenderSettings pSettings);

        /// <summary>
        /// The long pMaterial parameter is the same kind of handle that CreateMaterial and
        /// CreateColorMaterial return.
        /// </summary>
        [OperationContract]
        long CreateMesh(float[] pVertices, float[] pNormals, float[] pTexCoords, uint[] pIndices, long pMaterial);

        [OperationContract]
        [return: MarshalAs(UnmanagedType.U1)]
        bool CreateMeshInstance(long pMesh, long pMaterial, float[] pTransform);

        [OperationContract]
        void CreateMeshInstances(long[] pMeshes, long[] pMaterials, float[][] pTransforms);

        [OperationContract]
        long CreateStreamLines(float[] pVertices, long pMaterial, float pRadius);

        [OperationContract]
        long CreateColorMaterial(Vector3f pColor);

        [OperationContract]
        long CreateMaterial(Material pMaterial);

        [OperationContract]
        void UpdateMaterial(long pMatId, Material pMaterial);

        [OperationContract]
        long CreateTexture(ImageBuffer pImage);

        [OperationContract]
        long CreateLight(Light pLight);

        [OperationContract]
        void UpdateLight(long pLightId, Light pLight);

        [OperationContract]
        void EraseLight(long pLightId);

        [OperationContract]
        void SetCamera(Vector3f pPos, Vector3f pDir, Vector3f pUp, CameraParams pParams);

        [OperationContract]
        [return: MarshalAs(UnmanagedType.U1)]
        bool StartRendering();

        [OperationContract]
        void PauseRendering();

        [OperationContract]
        void ContinueRendering();

        [OperationContract]
        void StopRendering();

        [OperationContract]
        ImageBuffer GetRenderImage();

        [OperationContract]
        float GetRenderProgress();

        [OperationContract]
        void SaveCurrentImage(string pName);
    }
}

/*
 * Declares the calls that the service can make back to the connected client during an IOSPRay
 * session.
 */
namespace pelvitor.ospray
{
    using System.ServiceModel;
    using System.Runtime.InteropServices;

    public interface IOSPRayCallback
    {
        [OperationContract]
        [return: MarshalAs(UnmanagedType.U1)]
        bool Ping();

        [OperationContract]
        void RenderingFinished();
    }
}

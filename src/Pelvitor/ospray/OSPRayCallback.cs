/*
 * Receives calls from the render process over the duplex channel; a new one is made for each
 * connection attempt, Ping always answers true, and RenderingFinished does nothing.
 */
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace pelvitor.ospray
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    class OSPRayCallback : IOSPRayCallback
    {
        public OSPRayCallback(PluginMain pPluginMain)
        {
            mMain = pPluginMain;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Ping()
        {
            return true;
        }

        public virtual void RenderingFinished()
        {}

        PluginMain mMain;
    }
}

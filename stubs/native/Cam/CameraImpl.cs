// Stand-in for the host's native camera holder: owns a block of camera parameters.
using System;
using System.Runtime.InteropServices;

namespace Cam
{
    unsafe public partial class CameraImpl : IDisposable
    {
        private pelvitor.render.ICameraParams* mParams;

        public CameraImpl()
        {
            mParams = (pelvitor.render.ICameraParams*)Marshal.AllocHGlobal(sizeof(pelvitor.render.ICameraParams));
            *mParams = new pelvitor.render.ICameraParams();
        }

        public pelvitor.render.ICameraParams* get() { return mParams; }

        public void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)mParams);
            mParams = null;
        }
    }
}

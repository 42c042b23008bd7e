// Stand-in for the host's native render style holder: owns a native render style block.
using System;
using System.Runtime.InteropServices;

namespace Ren
{
    unsafe public partial class RenderStyleImpl : IDisposable
    {
        private pelvitor.render.IRenderStyle* mStyle = (pelvitor.render.IRenderStyle*)Marshal.AllocHGlobal(sizeof(pelvitor.render.IRenderStyle));

        public bool Released { get { return mStyle == null; } }

        public static implicit operator pelvitor.render.IRenderStyle*(RenderStyleImpl pImpl) { return pImpl.mStyle; }

        public void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)mStyle);
            mStyle = null;
        }
    }
}

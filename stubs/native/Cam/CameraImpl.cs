// Stand-in for the host's native camera holder.
using System;

namespace Cam
{
    unsafe public partial class CameraImpl : IDisposable
    {
        public pelvitor.render.ICameraParams* get() { return null; }
        public void Dispose() { }
    }
}

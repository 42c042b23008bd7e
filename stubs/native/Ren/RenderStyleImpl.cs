// Stand-in for the host's native render style holder.
using System;

namespace Ren
{
    unsafe public partial class RenderStyleImpl : IDisposable
    {
        public static implicit operator pelvitor.render.IRenderStyle*(RenderStyleImpl pImpl) { return null; }
        public void Dispose() { }
    }
}

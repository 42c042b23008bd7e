// Stand-in for the host's native event info.
using System;

namespace Execution
{
    public partial class EventInfo : IDisposable
    {
        public bool Released;

        public void Dispose() { Released = true; }
    }
}

// Stand-in for the host's native vector image holder.
using System;

public partial class vl : IDisposable
{
    public void op_Assign(int pValue) { }
    public void Dispose() { }
}

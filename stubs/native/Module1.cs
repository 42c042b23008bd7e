// Stand-in for the host's native image calls that part 003 makes through Module1.
internal partial class Module1
{
    internal static void dgx(uint pHandle) { }
    internal static unsafe void delete(void* pBlock) { }
    internal static unsafe void ckx(bc* pHolder) { }
    internal static unsafe int dij(osg.Image* pImage) { return 0; }
    internal static unsafe int dik(osg.Image* pImage) { return 0; }
    internal static unsafe int dil(osg.Image* pImage) { return 0; }
    internal static unsafe uint dim(osg.Image* pImage) { return 0; }
    internal static unsafe byte* din(osg.Image* pImage) { return null; }
    internal static unsafe bool dit(osg.Image* pImage) { return false; }
}

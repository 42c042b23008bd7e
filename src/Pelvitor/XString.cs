#pragma warning disable 109
namespace pelvitor
{
    public unsafe partial struct XString
    {
    }
}

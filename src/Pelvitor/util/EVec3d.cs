#pragma warning disable 109
namespace pelvitor.util
{
    unsafe public partial struct EVec3d
    {
    }
}

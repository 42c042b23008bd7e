#pragma warning disable 109
namespace pelvitor
{
    unsafe public partial struct cj
    {
    }
}

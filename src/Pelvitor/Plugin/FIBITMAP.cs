#pragma warning disable 109
namespace Pelvitor.Plugin
{
    unsafe public partial struct FIBITMAP
    {
    }
}

#pragma warning disable 109
namespace pelvitor.ospray
{
    unsafe public partial struct MemoryMappedFile
    {
    }
}

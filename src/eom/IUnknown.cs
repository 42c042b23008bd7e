#pragma warning disable 109
namespace eom
{
    unsafe public partial struct IUnknown
    {
    }
}

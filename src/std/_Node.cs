#pragma warning disable 109
namespace std
{
    unsafe public partial struct _Node
    {
    }
}

// Stand-in for the host's native render style.
namespace pelvitor.render
{
    unsafe public partial struct IRenderStyle
    {
    }
}

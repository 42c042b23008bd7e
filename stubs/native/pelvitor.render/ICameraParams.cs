// Stand-in for the host's native camera parameters.
namespace pelvitor.render
{
    unsafe public partial struct ICameraParams
    {
    }
}

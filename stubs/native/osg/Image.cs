// Stand-in for the host's native image (osg::Image).
namespace osg
{
    unsafe public partial struct Image
    {
    }
}

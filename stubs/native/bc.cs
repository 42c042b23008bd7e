// Stand-in for the host's native image holder (a reference to an osg::Image): first int the handle.
unsafe public partial struct bc
{
    public int handle;
    public osg.Image* image;
}

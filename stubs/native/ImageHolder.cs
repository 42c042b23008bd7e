// Stand-in for the host's native image holder (a reference to an osg::Image): first int the handle.
using System.Runtime.InteropServices;

unsafe public partial struct ImageHolder
{
    public int handle;
    public osg.Image* image;

    // A new holder with a new reference to the image.
    public static ImageHolder* Wrap(osg.Image* pImage)
    {
        ImageHolder* holder = (ImageHolder*)Marshal.AllocHGlobal(sizeof(ImageHolder));
        holder->handle = (int)Module1.AddReference(pImage);
        holder->image = pImage;
        return holder;
    }
}

// Stand-in for the host's native image (osg::Image): size, GL pixel format, bits per pixel, pixels, reference count.
using System.Drawing;
using System.Runtime.InteropServices;

namespace osg
{
    unsafe public partial struct Image
    {
        public int width;
        public int height;
        public int pixelFormat;
        public uint bitsPerPixel;
        public byte* data;
        public bool translucent;
        public int refCount;

        // An RGBA image (6408, 32 bits) of the bitmap with no reference yet; rows are stored bottom-up as OpenGL does.
        public static Image* FromBitmap(Bitmap pBitmap)
        {
            Image* image = (Image*)Marshal.AllocHGlobal(sizeof(Image));
            image->width = pBitmap.Width;
            image->height = pBitmap.Height;
            image->pixelFormat = 6408;
            image->bitsPerPixel = 32;
            image->data = (byte*)Marshal.AllocHGlobal(pBitmap.Width * pBitmap.Height * 4);
            image->translucent = false;
            image->refCount = 0;
            for (int y = 0; y < pBitmap.Height; y++)
            {
                for (int x = 0; x < pBitmap.Width; x++)
                {
                    Color color = pBitmap.GetPixel(x, y);
                    byte* pixel = image->data + ((pBitmap.Height - 1 - y) * pBitmap.Width + x) * 4;
                    pixel[0] = color.R;
                    pixel[1] = color.G;
                    pixel[2] = color.B;
                    pixel[3] = color.A;
                    if (color.A < 255)
                        image->translucent = true;
                }
            }
            return image;
        }
    }
}

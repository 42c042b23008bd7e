// Stand-in for the host's native image calls that pelvitor.plugin's ImageImpl makes through Module1.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class Module1
{
    // The image of each live reference, by handle (handles start at 1; 0 means none).
    private static readonly Dictionary<uint, IntPtr> sReferences = new Dictionary<uint, IntPtr>();
    private static uint sNextHandle;

    internal static unsafe uint AddReference(osg.Image* pImage)
    {
        lock (sReferences)
        {
            pImage->refCount++;
            sReferences.Add(++sNextHandle, (IntPtr)pImage);
            return sNextHandle;
        }
    }

    // Releases the handle's reference; the image is freed when none is left.
    internal static unsafe void ReleaseReference(uint pHandle)
    {
        lock (sReferences)
        {
            osg.Image* image = (osg.Image*)sReferences[pHandle];
            sReferences.Remove(pHandle);
            if (--image->refCount == 0)
            {
                Marshal.FreeHGlobal((IntPtr)image->data);
                Marshal.FreeHGlobal((IntPtr)image);
            }
        }
    }

    internal static unsafe void delete(void* pBlock) { Marshal.FreeHGlobal((IntPtr)pBlock); }

    internal static unsafe void Destroy(ImageHolder* pHolder)
    {
        if (pHolder->handle != 0)
            ReleaseReference((uint)pHolder->handle);
        pHolder->handle = 0;
    }

    internal static unsafe int ImageWidth(osg.Image* pImage) { return pImage->width; }
    internal static unsafe int ImageHeight(osg.Image* pImage) { return pImage->height; }
    internal static unsafe int ImagePixelFormat(osg.Image* pImage) { return pImage->pixelFormat; }
    internal static unsafe uint ImageBitsPerPixel(osg.Image* pImage) { return pImage->bitsPerPixel; }
    internal static unsafe byte* ImageData(osg.Image* pImage) { return pImage->data; }
    internal static unsafe bool IsImageTranslucent(osg.Image* pImage) { return pImage->translucent; }
}

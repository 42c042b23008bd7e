/*
 * Wraps a pointer to a native image holder and exposes the image's size, bit depth, translucency
 * and a Bitmap copy through native helper calls. Every accessor goes through getInternalImage,
 * which yields null when there is no holder or its handle is zero, so callers get 0 or null
 * instead of reading a released image. Equality and hashing use the native image pointer, not the
 * holder. Dispose(true) destroys and deletes the holder and clears the field, while the
 * non-disposing path releases the handle's reference, zeroes it and deletes the holder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace pelvitor.plugin
{
	// Holder for an osg::Image instance
	public partial class ImageImpl : Pelvitor.Plugin.IImage, IDisposable
    {
		/// <summary>
		/// Null when the instance was created with the default constructor or after Dispose(true)
		/// has run.
		/// </summary>
		private unsafe ImageHolder* mImpl;

		public unsafe ImageImpl()
        {
            this.mImpl = null;
        }

		public unsafe ImageImpl(ImageHolder* pImpl)
        {
            this.mImpl = pImpl;
        }

		private unsafe void ReleaseImpl()
		{
			ImageHolder* impl = this.mImpl;
			if (impl != null)
			{
				uint handle = (uint)impl->handle;
				if (handle != 0)
				{
					Module1.ReleaseReference(handle);
                }
                // The handle is zeroed before the delete so getInternalImage treats the holder as
                // empty.
                impl->handle = 0;
				Module1.delete((void*)impl);
            }
        }

		private unsafe void FinalizeImpl()
		{
			ImageHolder* impl = this.mImpl;
			if (impl != null)
			{
				uint handle = (uint)impl->handle;
				if (handle != 0)
				{
					Module1.ReleaseReference(handle);
                }
                impl->handle = 0;
				Module1.delete((void*)impl);
            }
        }

		[return: MarshalAs(UnmanagedType.U1)]
		public override unsafe Boolean Equals(Object pOther)
		{
			if (!(pOther is ImageImpl))
			{
				return false;
            }
			// Pointer identity, so two wrappers with no image (both null) also compare equal.
			if (this.getInternalImage() == ((ImageImpl)pOther).getInternalImage())
			{
				return true;
            }
            return false;
        }

		public override unsafe Int32 GetHashCode()
		{
			// Hashes the same pointer Equals compares, keeping the two consistent.
			return ((long)((ulong)(this.getInternalImage()))).GetHashCode();
        }

		public virtual unsafe int Width
		{
			get
			{
				osg.Image* image = getInternalImage();
                if (image == null)
                    return 0;
                return Module1.ImageWidth(image);
			}
        }

		public virtual unsafe int Height
		{
			get
			{
				osg.Image* image = getInternalImage();
                if (image == null)
                    return 0;
                return Module1.ImageHeight(image);
			}
        }

		public virtual unsafe int BitsPerPixel
		{
			get
			{
				osg.Image* image = getInternalImage();
                if (image == null)
                    return 0;
                // Format 6410 is reported as 32 bits per pixel instead of the value ImageBitsPerPixel
                // returns.
                if (Module1.ImagePixelFormat(image) == 6410)
                    return 32;
                return (int)Module1.ImageBitsPerPixel(image);
			}
        }

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual unsafe Boolean IsTransparent()
		{
			return Module1.IsImageTranslucent(this.getInternalImage());
        }

		public virtual unsafe Bitmap ToBitmap()
		{
            osg.Image* image;
			image = this.getInternalImage();
			if (image == null)
            {
                return null;
            }
            else if (Module1.ImagePixelFormat(image) == 6408)
            {
                int x;
                byte* pixel;
                int row;
                int yOffset;
                int offset;
                Color color;
                Bitmap bitmap = new Bitmap(Module1.ImageWidth(image), Module1.ImageHeight(image), PixelFormat.Format32bppArgb);
                x = 0;
                if (0 < Module1.ImageWidth(image))
                {
                    do
                    {
                        row = 0;
                        if (0 < Module1.ImageHeight(image))
                        {
                            yOffset = -1;
                            do
                            {
                                // Shift binds after the addition, so this is (width*row + x)*4
                                // bytes; for width 10, row 2, x 3 it gives 92.
                                offset = Module1.ImageWidth(image) * row + x << 2;
                                pixel = Module1.ImageData(image) + offset;
                                // Source bytes are read in R, G, B, A order and rearranged for
                                // FromArgb.
                                color = Color.FromArgb(pixel[3], pixel[0], pixel[1], pixel[2]);
                                // yOffset starts at -1 and drops by one per row, so source row r
                                // lands at height-1-r, flipping the image vertically; with height
                                // 5, row 0 goes to y 4.
                                bitmap.SetPixel(x, Module1.ImageHeight(image) + yOffset, color);
                                row = row + 1;
                                yOffset = yOffset - 1;
                            }
                            while (row < Module1.ImageHeight(image));
                        }

                        x = x + 1;
                    }
                    while (x < Module1.ImageWidth(image));
                }

                return bitmap;
            }
            else
            {
                // Only format 6408 is converted; any other format throws.
                throw new System.Exception("unexpected pixel format");
            }
        }

		internal unsafe osg.Image* getInternalImage()
		{
			ImageHolder* impl = this.mImpl;
			// No holder, or a holder whose handle is released, holds no image.
			if (impl == null || impl->handle == 0)
			{
				return null;
            }
			return impl->image;
        }

		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] Boolean pDisposing)
		{
            ImageHolder* impl;
			if (pDisposing)
			{
				impl = this.mImpl;
				if (impl != null)
                {
                    // The disposing path calls Destroy rather than ReleaseReference, then frees
                    // the holder and nulls the field so later accessors see no image.
                    Module1.Destroy(impl);
                    Module1.delete((void*)impl);
                    this.mImpl = null;
                }
			}
			else
			{
				// Releases the handle reference and deletes the holder, leaving mImpl pointing at
				// the freed holder.
				this.FinalizeImpl();
			}
        }

		public void Dispose()
		{
			this.Dispose(true);
            // Stops the runtime from finalizing this object after the holder has already been
            // freed.
            GC.SuppressFinalize(this);
        }
    }
}

using System.Windows.Forms;
using System;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Pelvitor.Plugin;

using System.Drawing;
using pelvitor;

namespace Pelvitor.Plugin
{
	static unsafe partial class OspRayModule
	{
		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void FreeImage_Unload(FIBITMAP* dib);

		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FreeImage_GetWidth(FIBITMAP* dib);

		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FreeImage_GetHeight(FIBITMAP* dib);

		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern byte* FreeImage_GetBits(FIBITMAP* dib);

		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern FIBITMAP* FreeImage_AllocateT(FREE_IMAGE_TYPE type, int width, int height, int bpp, uint redMask, uint greenMask, uint blueMask);

		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern FIBITMAP* FreeImage_TmoDrago03(FIBITMAP* src, double gamma, double exposure);

		[DllImport("FreeImage.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern FIBITMAP* FreeImage_TmoReinhard05(FIBITMAP* src, double intensity, double contrast);

		[DllImport("msvcr100.dll", CallingConvention = CallingConvention.Cdecl)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern int memcpy_s(void* dest, ulong destSize, void* src, ulong count);

		internal static pelvitor.ospray.Vector3f ToVector3f(GeVec3d pV)
		{
			pelvitor.ospray.Vector3f a;
			a = default(pelvitor.ospray.Vector3f);
			a.x = (float)pV.x;
			a.y = (float)pV.y;
			a.z = (float)pV.z;
			return a;
		}

		internal static pelvitor.ospray.Vector3f ToVector3f(this System.Drawing.Color pC)
		{
			pelvitor.ospray.Vector3f a;
			a = default(pelvitor.ospray.Vector3f);
			// Channels are scaled from 0..255 to 0..1, e.g. 128 gives about 0.502.
			a.x = (float)(pC.R / 255d);
			a.y = (float)(pC.G / 255d);
			a.z = (float)(pC.B / 255d);
			return a;
		}

		internal static float[] ToFloatArray(this GeVec2f[] pVA, GeMatrix pTransform)
		{
			float[] b;
			int c, d;
			int g;
			if (pVA == null)
			{
				return null;
			}
			g = pVA.Length;
			// Two floats per vertex, interleaved x then y; null input gives null, empty gives an
			// empty array.
			b = new float[g * 2];
			d = 0;
			if (pTransform != null)
			{
				for (c = 0; c < g; ++c)
				{
					GeVec2d h = pVA[c].ToVec2d();
					GeVec2d i = pTransform.Transform(h);
					b[d++] = (float)i.x;
					b[d++] = (float)i.y;
				}
			}
			else
			{
				for (c = 0; c < g; ++c)
				{
					b[d++] = pVA[c].x;
					b[d++] = pVA[c].y;
				}
			}

			return b;
		}

		internal static float[] ToFloatArray(this GeVec3f[] pVA)
		{
			float[] b;
			int c, d;
			int e;
			if (pVA == null)
			{
				return null;
			}
			e = pVA.Length;
			b = new float[e * 3];
			// d points to the z slot of each triple, e.g. vertex 1 fills indices 3, 4 and 5.
			for (c = 0, d = 2; c < e; ++c, d += 3)
			{
				b[d - 2] = pVA[c].x;
				b[d - 1] = pVA[c].y;
				b[d] = pVA[c].z;
			}

			return b;
		}

		internal static float[] ToFloatArray(this GeMatrix pM)
		{
			int a;
			float[] b = new float[16];
			// Assumes Get returns at least 16 values; each is narrowed to float.
			double[] c = pM.Get();
			for (a = 0; a < 16; ++a)
			{
				b[a] = (float)c[a];
			}

			return b;
		}

		internal static void LogElapsed(DateTime pStarTime, string pMsg)
		{
			TimeSpan elapsed = DateTime.Now - pStarTime;
			// Rounds to whole milliseconds so the printed TimeSpan has no fractional ticks.
			elapsed = TimeSpan.FromMilliseconds(Math.Round(elapsed.TotalMilliseconds, 0));
			Console.WriteLine(pMsg + ": " + elapsed.ToString());
		}

		internal static int Compare(GeVec2f pV1, GeVec2f pV2)
		{
			int result = pV1.x.CompareTo(pV2.x);
			if (result != 0)
			{
				return result;
			}
			return pV1.y.CompareTo(pV2.y);
		}

		internal static int Compare(GeVec3f pV1, GeVec3f pV2)
		{
			int result = pV1.x.CompareTo(pV2.x);
			if (result != 0)
			{
				return result;
			}
			result = pV1.y.CompareTo(pV2.y);
			if (result != 0)
			{
				return result;
			}
			return pV1.z.CompareTo(pV2.z);
		}

		internal static int GetHash(GeVec3f pV)
		{
			int hash = pV.x.GetHashCode();
			// Multiply by 31 and add so that vectors with the same components in a different order
			// hash differently.
			hash = pV.y.GetHashCode() + hash * 31;
			return pV.z.GetHashCode() + hash * 31;
		}

		internal static ulong GetBufferSize(int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat)
		{
			switch (pFormat)
			{
				case Pelvitor.Plugin.PixelFormat.Rgb8:
					// The int product is computed before the cast to ulong, so large sizes wrap
					// first.
					return (ulong)(pWidth * pHeight * 3);
				case Pelvitor.Plugin.PixelFormat.Rgba8:
					return (ulong)(pWidth * pHeight * 4);
				case Pelvitor.Plugin.PixelFormat.Gray8:
					return (ulong)(pWidth * pHeight);
				case Pelvitor.Plugin.PixelFormat.RgbFloat:
					// Three floats of 4 bytes per pixel; the 4ul multiply happens in ulong, but
					// the pixel-channel product is still int.
					return (ulong)(pWidth * pHeight * 3) * 4ul;
				case Pelvitor.Plugin.PixelFormat.RgbaFloat:
					return (ulong)(pWidth * pHeight * 4) * 4ul;
			}
			// Unknown formats yield 0, which callers must treat as unsupported.
			return 0ul;
		}

		internal static void* ToneMapDrago(float* pData, uint pWidth, uint pHeight, double pGamma, double pExposure)
		{
			// The previous tone-mapped result is freed on every call, so a pointer returned by an
			// earlier call becomes invalid once this method runs again.
			if (uy != null)
			{
				FreeImage_Unload(uy);
				uy = null;
			}
			// The source bitmap is reused across calls and reallocated only when the requested
			// size changes.
			if (ux != null && (FreeImage_GetWidth(ux) != pWidth || FreeImage_GetHeight(ux) != pHeight))
			{
				FreeImage_Unload(ux);
				ux = null;
			}
			if (ux == null)
			{
				// FIT_RGBAF with 16 bytes per pixel matches four 32-bit float channels; the masks
				// are unused for this type.
				ux = FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
				if (ux == null)
				{
					return null;
				}
			}
			// Four float channels of 4 bytes each, e.g. 640x480 gives 640*480*4*4 = 4,915,200
			// bytes. The product pWidth * pHeight * 4u is computed in uint before widening, so it
			// wraps for very large images.
			ulong size = (ulong)(pWidth * pHeight * 4u) * 4ul;
			// The copy assumes pData holds RGBA floats with the same row layout as the FreeImage
			// bitmap; the return value of memcpy_s is ignored.
			memcpy_s(FreeImage_GetBits(ux), size, pData, size);
			uy = FreeImage_TmoDrago03(ux, pGamma, pExposure);
			if (uy == null)
			{
				return null;
			}
			// The returned pointer is owned by the cached result bitmap and stays valid only until
			// the next call to this method.
			return FreeImage_GetBits(uy);
		}

		internal static void* ToneMapReinhard(float* pData, uint pWidth, uint pHeight, double pIntensity, double pContrast)
		{
			// Same ownership rule as the Drago path: the prior Reinhard result is released before
			// a new one is made, so callers must not hold its pointer across calls.
			if (uw != null)
			{
				FreeImage_Unload(uw);
				uw = null;
			}
			if (uv != null && (FreeImage_GetWidth(uv) != pWidth || FreeImage_GetHeight(uv) != pHeight))
			{
				FreeImage_Unload(uv);
				uv = null;
			}
			if (uv == null)
			{
				uv = FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
				if (uv == null)
				{
					return null;
				}
			}
			// Same byte count as the Drago path, 16 bytes per pixel.
			ulong size = (ulong)(pWidth * pHeight * 4u) * 4ul;
			memcpy_s(FreeImage_GetBits(uv), size, pData, size);
			uw = FreeImage_TmoReinhard05(uv, pIntensity, pContrast);
			if (uw == null)
			{
				return null;
			}
			return FreeImage_GetBits(uw);
		}

		internal static FIBITMAP* ux;
		internal static FIBITMAP* uy;
		internal static FIBITMAP* uv;
		internal static FIBITMAP* uw;
	}
}

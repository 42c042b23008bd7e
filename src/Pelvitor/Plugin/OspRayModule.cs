/*
 * Converts geometry and color values into float vectors and flat float arrays, orders and hashes
 * vectors, computes pixel buffer sizes, and tone-maps float RGBA images through FreeImage.
 * ToneMapDrago and ToneMapReinhard each keep two bitmaps in the static fields at the end: a source
 * bitmap reused while the image size stays the same, and a result bitmap that is unloaded at the
 * start of the next call to the same method. The pointer either method returns points into its
 * result bitmap, so it stays usable only until that method is called again. Both copy the caller's
 * pixels into the source bitmap before tone mapping.
 */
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

		/// <summary>
		/// Each double component is narrowed to float, so precision beyond float is lost.
		/// </summary>
		internal static pelvitor.ospray.Vector3f ToVector3f(GeVec3d pV)
		{
			pelvitor.ospray.Vector3f result;
			result = default(pelvitor.ospray.Vector3f);
			result.x = (float)pV.x;
			result.y = (float)pV.y;
			result.z = (float)pV.z;
			return result;
		}

		/// <summary>
		/// Scales 8-bit channels to the range 0 to 1 and drops alpha, e.g. R=255 gives 1.0 and
		/// R=128 gives about 0.502.
		/// </summary>
		internal static pelvitor.ospray.Vector3f ToVector3f(this System.Drawing.Color pC)
		{
			pelvitor.ospray.Vector3f result;
			result = default(pelvitor.ospray.Vector3f);
			result.x = (float)(pC.R / 255d);
			result.y = (float)(pC.G / 255d);
			result.z = (float)(pC.B / 255d);
			return result;
		}

		/// <summary>
		/// Interleaves x,y pairs, so two points give a 4-element array. With a transform, each
		/// point is widened with ToVec2d, transformed in double and narrowed back to float. Null
		/// input returns null and an empty array gives an empty result.
		/// </summary>
		internal static float[] ToFloatArray(this GeVec2f[] pVA, GeMatrix pTransform)
		{
			float[] result;
			int i, offset;
			int count;
			if (pVA == null)
			{
				return null;
			}
			count = pVA.Length;
			result = new float[count * 2];
			offset = 0;
			if (pTransform != null)
			{
				for (i = 0; i < count; ++i)
				{
					GeVec2d point = pVA[i].ToVec2d();
					GeVec2d transformed = pTransform.Transform(point);
					result[offset++] = (float)transformed.x;
					result[offset++] = (float)transformed.y;
				}
			}
			else
			{
				for (i = 0; i < count; ++i)
				{
					result[offset++] = pVA[i].x;
					result[offset++] = pVA[i].y;
				}
			}

			return result;
		}

		/// <summary>
		/// Null input returns null; otherwise the result holds count*3 floats in x,y,z order.
		/// </summary>
		internal static float[] ToFloatArray(this GeVec3f[] pVA)
		{
			float[] result;
			int i, zSlot;
			int count;
			if (pVA == null)
			{
				return null;
			}
			count = pVA.Length;
			result = new float[count * 3];
			// zSlot is the z slot of each triple, e.g. vertex 1 fills indices 3, 4 and 5.
			for (i = 0, zSlot = 2; i < count; ++i, zSlot += 3)
			{
				result[zSlot - 2] = pVA[i].x;
				result[zSlot - 1] = pVA[i].y;
				result[zSlot] = pVA[i].z;
			}

			return result;
		}

		/// <summary>
		/// Copies the first 16 values from pM.Get() in the order Get returns them, narrowing each
		/// to float.
		/// </summary>
		internal static float[] ToFloatArray(this GeMatrix pM)
		{
			int i;
			float[] result = new float[16];
			double[] values = pM.Get();
			for (i = 0; i < 16; ++i)
			{
				result[i] = (float)values[i];
			}

			return result;
		}

		/// <summary>
		/// Rounds to whole milliseconds before printing, so 1234.6 ms prints as 00:00:01.2350000.
		/// </summary>
		internal static void LogElapsed(DateTime pStarTime, string pMsg)
		{
			TimeSpan elapsed = DateTime.Now - pStarTime;
			elapsed = TimeSpan.FromMilliseconds(Math.Round(elapsed.TotalMilliseconds, 0));
			Console.WriteLine(pMsg + ": " + elapsed.ToString());
		}

		/// <summary>
		/// Orders by x, and uses y only to break ties, so it can serve as a sort comparison.
		/// </summary>
		internal static int Compare(GeVec2f pV1, GeVec2f pV2)
		{
			int result = pV1.x.CompareTo(pV2.x);
			if (result != 0)
			{
				return result;
			}
			return pV1.y.CompareTo(pV2.y);
		}

		/// <summary>
		/// Orders by x, then y, then z, comparing each later component only when the earlier ones
		/// are equal.
		/// </summary>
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

		/// <summary>
		/// Combines the component hash codes as ((hx*31)+hy)*31+hz.
		/// </summary>
		internal static int GetHash(GeVec3f pV)
		{
			int hash = pV.x.GetHashCode();
			hash = pV.y.GetHashCode() + hash * 31;
			return pV.z.GetHashCode() + hash * 31;
		}

		/// <summary>
		/// Uses 3, 4 and 1 bytes per pixel for the 8-bit formats and 12 or 16 for the float
		/// formats, e.g. 2x2 RgbFloat gives 48. An unlisted format returns 0.
		/// </summary>
		internal static ulong GetBufferSize(int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat)
		{
			switch (pFormat)
			{
				case Pelvitor.Plugin.PixelFormat.Rgb8:
					return (ulong)(pWidth * pHeight * 3);
				case Pelvitor.Plugin.PixelFormat.Rgba8:
					return (ulong)(pWidth * pHeight * 4);
				case Pelvitor.Plugin.PixelFormat.Gray8:
					return (ulong)(pWidth * pHeight);
				case Pelvitor.Plugin.PixelFormat.RgbFloat:
					return (ulong)(pWidth * pHeight * 3) * 4ul;
				case Pelvitor.Plugin.PixelFormat.RgbaFloat:
					return (ulong)(pWidth * pHeight * 4) * 4ul;
			}
			return 0ul;
		}

		/// <summary>
		/// Frees the previous result first, and reallocates the source only when the width or
		/// height differs from the last call. Returns null if allocation or tone mapping fails.
		/// </summary>
		internal static void* ToneMapDrago(float* pData, uint pWidth, uint pHeight, double pGamma, double pExposure)
		{
			if (sDragoResult != null)
			{
				FreeImage_Unload(sDragoResult);
				sDragoResult = null;
			}
			if (sDragoSource != null && (FreeImage_GetWidth(sDragoSource) != pWidth || FreeImage_GetHeight(sDragoSource) != pHeight))
			{
				FreeImage_Unload(sDragoSource);
				sDragoSource = null;
			}
			if (sDragoSource == null)
			{
				sDragoSource = FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
				if (sDragoSource == null)
				{
					return null;
				}
			}
			// Four channels of 4-byte floats per pixel, e.g. 640x480 gives 4,915,200 bytes, which
			// pData must hold.
			ulong size = (ulong)(pWidth * pHeight * 4u) * 4ul;
			memcpy_s(FreeImage_GetBits(sDragoSource), size, pData, size);
			// Keeps the new bitmap in sDragoResult so the next call can unload it.
			sDragoResult = FreeImage_TmoDrago03(sDragoSource, pGamma, pExposure);
			if (sDragoResult == null)
			{
				return null;
			}
			return FreeImage_GetBits(sDragoResult);
		}

		/// <summary>
		/// Follows ToneMapDrago step for step but uses its own pair of bitmaps, so neither method
		/// unloads the other's result.
		/// </summary>
		internal static void* ToneMapReinhard(float* pData, uint pWidth, uint pHeight, double pIntensity, double pContrast)
		{
			if (sReinhardResult != null)
			{
				FreeImage_Unload(sReinhardResult);
				sReinhardResult = null;
			}
			if (sReinhardSource != null && (FreeImage_GetWidth(sReinhardSource) != pWidth || FreeImage_GetHeight(sReinhardSource) != pHeight))
			{
				FreeImage_Unload(sReinhardSource);
				sReinhardSource = null;
			}
			if (sReinhardSource == null)
			{
				sReinhardSource = FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
				if (sReinhardSource == null)
				{
					return null;
				}
			}
			ulong size = (ulong)(pWidth * pHeight * 4u) * 4ul;
			memcpy_s(FreeImage_GetBits(sReinhardSource), size, pData, size);
			sReinhardResult = FreeImage_TmoReinhard05(sReinhardSource, pIntensity, pContrast);
			if (sReinhardResult == null)
			{
				return null;
			}
			return FreeImage_GetBits(sReinhardResult);
		}

		/// <summary>
		/// Null until first use; each pair belongs to one tone-mapping method.
		/// </summary>
		internal static FIBITMAP* sDragoSource;
		internal static FIBITMAP* sDragoResult;
		internal static FIBITMAP* sReinhardSource;
		internal static FIBITMAP* sReinhardResult;
	}
}

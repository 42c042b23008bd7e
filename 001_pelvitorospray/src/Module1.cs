using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Pelvitor.Plugin;
using pelvitor.ospray;

internal partial class Module1
    {
        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void FreeImage_Unload(FIBITMAP* arg_0);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe uint FreeImage_GetHeight(FIBITMAP* arg_0);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe uint FreeImage_GetWidth(FIBITMAP* arg_0);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe sbyte* XStringChars(pelvitor.XString* arg_0);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe std.bo* XStringToStdString(pelvitor.XString* arg_0);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe int eprAtomicIncrement(int* arg_0);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void eomFree(void* arg_0);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe FIBITMAP* FreeImage_TmoReinhard05(FIBITMAP* arg_0, double arg_4, double arg_C);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe FIBITMAP* FreeImage_TmoDrago03(FIBITMAP* arg_0, double arg_4, double arg_C);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe byte* FreeImage_GetBits(FIBITMAP* arg_0);

        [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe int memcpy_s(void* arg_0, uint arg_4, void* arg_8, uint arg_C);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe FIBITMAP* FreeImage_AllocateT(FREE_IMAGE_TYPE arg_0, int arg_4, int arg_8, int arg_C, uint arg_10, uint arg_14, uint arg_18);

        /// <summary>
        /// Each component is narrowed from double to float, so precision beyond float is lost.
        /// </summary>
        internal unsafe static Vector3f ToVector3f(GeVec3d pV)
		{
            Vector3f result = default(Vector3f);
            result.x = (float)pV.x;
            result.y = (float)pV.y;
            result.z = (float)pV.z;
            return result;
        }

        /// <summary>
        /// Produces interleaved x, y pairs. A null array returns null, and an empty one returns an
        /// empty array.
        /// </summary>
        internal static float[] ToFloatArray(GeVec2f[] pVA, GeMatrix pTransform)
		{
            if (pVA == null)
            {
                return null;
            }
            int num = pVA.Length;
            float[] array = new float[num * 2];
            int num2 = 0;
            // With a transform each point goes through double precision and is narrowed back.
            // Without one the floats are copied directly.
            if ((object)pTransform != null)
            {
                for (int i = 0; i < pVA.Length; i++)
                {
                    GeVec2d geVec2d = pVA[i].ToVec2d();
                    GeVec2d geVec2d2 = pTransform.Transform(geVec2d);
                    array[num2] = (float)geVec2d2.x;
                    array[num2 + 1] = (float)geVec2d2.y;
                    num2 += 2;
                }
            }
            else
            {
                for (int i = 0; i < pVA.Length; i++)
                {
                    array[num2] = pVA[i].x;
                    array[num2 + 1] = pVA[i].y;
                    num2 += 2;
                }
            }
            return array;
        }

        internal static float[] ToFloatArray(GeVec3f[] pVA)
		{
            if (pVA == null)
            {
                return null;
            }
            int num = pVA.Length;
            float[] array = new float[num * 3];
            for (int i = 0; i < pVA.Length; i++)
            {
                array[i * 3] = pVA[i].x;
                array[i * 3 + 1] = pVA[i].y;
                array[i * 3 + 2] = pVA[i].z;
            }
            return array;
        }

        /// <summary>
        /// Assumes Get returns at least 16 values. They are copied in the order Get yields them.
        /// </summary>
        internal static float[] ToFloatArray(GeMatrix pM)
		{
            float[] array = new float[16];
            double[] array2 = pM.Get();
            for (int i = 0; i < 16; i++)
            {
                array[i] = (float)array2[i];
            }
            return array;
        }

        internal static void PrintElapsed(DateTime pStarTime, string pMsg)
		{
            TimeSpan timeSpan = DateTime.Now - pStarTime;
            // Rounds to whole milliseconds so the printed span has no sub-millisecond digits.
            timeSpan = TimeSpan.FromMilliseconds(Math.Round(timeSpan.TotalMilliseconds, 0));
            Console.WriteLine(pMsg + ": " + timeSpan.ToString());
        }

        internal unsafe static uint AddRef(pelvitor.cj* _this)
		{
            // The counter is the int 4 bytes into the object. This offset must match the native
            // layout.
            return (uint)Module1.eprAtomicIncrement((int*)((byte*)_this + 4));
        }

        [return: MarshalAs(UnmanagedType.U1)]
		internal unsafe static bool IsLess(pelvitor.XString* pLhs, pelvitor.XString* pRhs)
		{
            std.bo* value = Module1.XStringToStdString(pRhs);
            std.bo* value2 = Module1.XStringToStdString(pLhs);
            // When the int at byte 20 is 16 or more, the characters are reached through the
            // pointer stored at the start. Otherwise they lie inline in the object.
            sbyte* data = (uint)(*(int*)((byte*)value + 20)) >= 16 ? *(sbyte**)value : (sbyte*)value;
            // True only when xi reports a negative result for the left text against the right
            // text.
            return Module1.xi(value2, 0u, (uint)(*(int*)((byte*)value2 + 16)), data, (uint)(*(int*)((byte*)value + 16))) < 0;
        }

        internal unsafe static void WriteMember(pelvitor.util.JsonWriter* _this, sbyte* pName, double pValue)
		{
            // The name must be non-null and NUL-terminated. The length excludes the terminator,
            // and an empty name gives 0.
            sbyte* ptr = pName;
            if (*pName != 0)
            {
                do
                {
                    ptr = ptr + 1;
                }
                while (*ptr != 0);
            }
            // The key is written before the value, so the order of these calls must stay.
            Module1.xs((rapidjson.cl*)_this, rapidjson.Type.kStringType);
            Module1.xq((rapidjson.cq*)_this, pName, (uint)((int)(ptr - pName)));
            Module1.xo((rapidjson.cl*)_this, pValue);
        }

        internal unsafe static void WriteMember(pelvitor.util.JsonWriter* _this, sbyte* pName, sbyte* pValue)
		{
            rapidjson.cl* _this2 = (rapidjson.cl*)_this;
            sbyte* ptr = pName;
            if (*pName != 0)
            {
                do
                {
                    ptr = ptr + 1;
                }
                while (*ptr != 0);
            }
            Module1.xs(_this2, rapidjson.Type.kStringType);
            Module1.xq((rapidjson.cq*)_this, pName, (uint)((int)(ptr - pName)));
            // The value has the same rules as the name: non-null, NUL-terminated, length without
            // the terminator.
            sbyte* ptr2 = pValue;
            if (*pValue != 0)
            {
                do
                {
                    ptr2 = ptr2 + 1;
                }
                while (*ptr2 != 0);
            }
            Module1.xs(_this2, rapidjson.Type.kStringType);
            Module1.xq((rapidjson.cq*)_this, pValue, (uint)((int)(ptr2 - pValue)));
        }

        /// <summary>
        /// Clears the out pointer and returns the same fixed code for every request, so no
        /// interface is ever handed out.
        /// </summary>
        internal unsafe static uint QueryInterface(eom.IUnknown* _param0, void* _param1, void** ptr)
		{
            *(int*)ptr = 0;
            return 2147500034u;
        }

        internal unsafe static uint AddRef(ChangeListener* _this)
		{
            // Here the counter sits 8 bytes in, not 4 as in the other AddRef.
            return (uint)Module1.eprAtomicIncrement((int*)((byte*)_this + 8));
        }

        internal unsafe static void Destroy(en* _this)
		{
            // Frees only the block whose pointer is stored 4 bytes into the object, not the object
            // itself.
            Module1.eomFree(*(void**)((byte*)_this + 4));
        }

        internal unsafe static void Destroy(eo* _this)
		{
            Module1.eomFree(*(void**)_this);
        }

        /// <summary>
        /// Orders by x, then y. float.CompareTo places NaN below every number and equal to NaN, so
        /// sorting stays consistent.
        /// </summary>
        internal static int Compare(GeVec2f pV1, GeVec2f pV2)
		{
            int num = pV1.x.CompareTo(pV2.x);
            if (num != 0)
            {
                return num;
            }
            return pV1.y.CompareTo(pV2.y);
        }

        /// <summary>
        /// Orders by x, then y, then z.
        /// </summary>
        internal static int Compare(GeVec3f pV1, GeVec3f pV2)
		{
            int num = pV1.x.CompareTo(pV2.x);
            if (num != 0)
            {
                return num;
            }
            num = pV1.y.CompareTo(pV2.y);
            if (num != 0)
            {
                return num;
            }
            return pV1.z.CompareTo(pV2.z);
        }

        internal static int GetHash(GeVec3f pV)
		{
            // This equals x*961 + y*31 + z on the component hashes. Overflow wraps in the default
            // unchecked context.
            return pV.z.GetHashCode() + (pV.y.GetHashCode() + pV.x.GetHashCode() * 31) * 31;
        }

        /// <summary>
        /// The first double becomes red, the second green and the third blue. Each channel is
        /// scaled to 0..255, clamped, then truncated. For example, 0.5 gives 127 and 1.2 gives 255.
        /// NaN fails the first test and ends up as 255.
        /// </summary>
        internal unsafe static Color ToColor(pelvitor.util.EVec3d* pVec)
		{
            double num = *(double*)((byte*)pVec + 16) * 255.0;
            double num2 = (num < 255.0) ? num : 255.0;
            double num4 = (num2 > 0.0) ? num2 : 0.0;
            double num5 = *(double*)((byte*)pVec + 8) * 255.0;
            double num6 = (num5 < 255.0) ? num5 : 255.0;
            double num8 = (num6 > 0.0) ? num6 : 0.0;
            double num9 = *(double*)pVec * 255.0;
            double num10 = (num9 < 255.0) ? num9 : 255.0;
            double a = (num10 > 0.0) ? num10 : 0.0;
            return Color.FromArgb((int)a, (int)num8, (int)num4);
        }

        internal unsafe static void WriteMember(pelvitor.util.JsonWriter* _this, sbyte* pName, [MarshalAs(UnmanagedType.U1)] bool pValue)
		{
            rapidjson.cl* _this2 = (rapidjson.cl*)_this;
            sbyte* ptr = pName;
            if (*pName != 0)
            {
                do
                {
                    ptr = ptr + 1;
                }
                while (*ptr != 0);
            }
            Module1.xs(_this2, rapidjson.Type.kStringType);
            Module1.xq((rapidjson.cq*)_this, pName, (uint)((int)(ptr - pName)));
            // The value type is announced before the bool itself is written, matching the string
            // case.
            rapidjson.Type type;
            if (!pValue)
            {
                type = rapidjson.Type.kFalseType;
            }
            else
            {
                type = rapidjson.Type.kTrueType;
            }
            Module1.xs(_this2, type);
            Module1.abg((rapidjson.cq*)_this, pValue);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool IsEqual(pelvitor.XString* pXString, sbyte* pChars)
		{
            // Stops at the first differing byte or at a terminator both strings share, so pChars
            // must be NUL-terminated. A shorter string differs at its terminator and compares
            // unequal.
            sbyte* text = Module1.XStringChars(pXString);
            for (int i = 0; ; i++)
            {
                if (text[i] != pChars[i])
                {
                    return false;
                }
                if (text[i] == 0)
                {
                    return true;
                }
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool IsNotEqual(pelvitor.XString* pXString, sbyte* pChars)
		{
            // Exact negation of IsEqual, using the same walk.
            sbyte* text = Module1.XStringChars(pXString);
            for (int i = 0; ; i++)
            {
                if (text[i] != pChars[i])
                {
                    return true;
                }
                if (text[i] == 0)
                {
                    return false;
                }
            }
        }

        internal unsafe static void* ToneMapDrago(float* pData, uint pWidth, uint pHeight, double pGamma, double pExposure)
		{
            // The previous tone-mapped result is freed on every call, so a pointer returned
            // earlier stays valid only until the next ToneMapDrago call.
            if (Module1.sz != null)
            {
                Module1.FreeImage_Unload(Module1.sz);
                Module1.sz = null;
            }
            if (Module1.sy != null)
            {
                if (Module1.FreeImage_GetWidth(Module1.sy) != pWidth || Module1.FreeImage_GetHeight(Module1.sy) != pHeight)
                {
                    Module1.FreeImage_Unload(Module1.sy);
                    Module1.sy = null;
                }
            }
            // The input bitmap in sy is kept between calls and reallocated only when the size
            // changes. A failed allocation leaves sy null, so the next call tries again.
            if (Module1.sy == null)
            {
                Module1.sy = Module1.FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
                if (Module1.sy == null)
                {
                    return null;
                }
            }
            // Each pixel takes 16 bytes (four floats), so pData must hold at least width * height
            // * 4 floats. For example, 1920 x 1080 copies 33,177,600 bytes.
            uint num = pWidth * pHeight * 16u;
            Module1.memcpy_s(Module1.FreeImage_GetBits(Module1.sy), num, pData, num);
            // sz is set only after a successful copy, so a null return here also leaves no result
            // to free next time.
            Module1.sz = Module1.FreeImage_TmoDrago03(Module1.sy, pGamma, pExposure);
            if (Module1.sz == null)
            {
                return null;
            }
            return Module1.FreeImage_GetBits(Module1.sz);
        }

        internal unsafe static void* ToneMapReinhard(float* pData, uint pWidth, uint pHeight, double pIntensity, double pContrast)
		{
            // Same caching as ToneMapDrago, but this function uses its own sw/sx pair, so results
            // from the two operators never invalidate each other.
            if (Module1.sx != null)
            {
                Module1.FreeImage_Unload(Module1.sx);
                Module1.sx = null;
            }
            if (Module1.sw != null)
            {
                if (Module1.FreeImage_GetWidth(Module1.sw) != pWidth || Module1.FreeImage_GetHeight(Module1.sw) != pHeight)
                {
                    Module1.FreeImage_Unload(Module1.sw);
                    Module1.sw = null;
                }
            }
            if (Module1.sw == null)
            {
                Module1.sw = Module1.FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
                if (Module1.sw == null)
                {
                    return null;
                }
            }
            uint num = pWidth * pHeight * 16u;
            Module1.memcpy_s(Module1.FreeImage_GetBits(Module1.sw), num, pData, num);
            Module1.sx = Module1.FreeImage_TmoReinhard05(Module1.sw, pIntensity, pContrast);
            if (Module1.sx == null)
            {
                return null;
            }
            return Module1.FreeImage_GetBits(Module1.sx);
        }

        /// <summary>
        /// Alpha is dropped. Each channel maps 0..255 to 0..1, so 128 gives about 0.502.
        /// </summary>
        internal unsafe static Vector3f ToVector3f(Color pC)
		{
            Vector3f result = default(Vector3f);
            result.x = (float)((double)pC.R / 255.0);
            result.y = (float)((double)pC.G / 255.0);
            result.z = (float)((double)pC.B / 255.0);
            return result;
        }

        internal static unsafe FIBITMAP* sy;
        internal static unsafe FIBITMAP* sz;
        internal static unsafe FIBITMAP* sw;
        internal static unsafe FIBITMAP* sx;

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe int xi(std.bo* arg_0, uint arg_4, uint arg_8, sbyte* arg_C, uint arg_10);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void xs(rapidjson.cl* arg_0, rapidjson.Type arg_4);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void xq(rapidjson.cq* arg_0, sbyte* arg_4, uint arg_8);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void xo(rapidjson.cl* arg_0, double arg_4);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void abg(rapidjson.cq* arg_0, [MarshalAs(UnmanagedType.U1)] bool arg_4);
    }

/*
 * Bridges managed geometry, color and matrix values to flat float arrays and native vectors, and
 * wraps calls into the FreeImage and pelvitor native libraries through P/Invoke. The JSON,
 * string-comparison, reference-count and Destroy helpers take raw native object pointers and read
 * fields at fixed byte offsets, so they depend on the native layout those offsets assume.
 * ToneMapDrago and ToneMapReinhard keep their input and output bitmaps in static fields between
 * calls. Each call frees the previous result of the same operator, so a pointer it returned is
 * only usable until that operator's next call. The comparison and hash helpers order and hash
 * vectors component by component.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Pelvitor.Plugin;
using pelvitor.ospray;

internal partial class Module1
    {
        /// <summary>
        /// FreeImage entry points used only by the tone-mapping helpers; bitmaps held in the static
        /// fields are released through FreeImage_Unload.
        /// </summary>
        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void FreeImage_Unload(FIBITMAP* dib);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe uint FreeImage_GetHeight(FIBITMAP* dib);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe uint FreeImage_GetWidth(FIBITMAP* dib);

        /// <summary>
        /// Declared ThisCall, so the XString pointer is passed as the native instance pointer;
        /// IsEqual and IsNotEqual read the returned characters up to a NUL byte.
        /// </summary>
        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe sbyte* XStringChars(pelvitor.XString* str);

        /// <summary>
        /// IsLess reads the returned string object at fixed offsets and hands it to
        /// StdStringCompare.
        /// </summary>
        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe std.basic_string* XStringToStdString(pelvitor.XString* str);

        /// <summary>
        /// Used by both AddRef helpers, which pass the address of a counter field inside a native
        /// object and return this function's result unchanged.
        /// </summary>
        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe int eprAtomicIncrement(int* value);

        /// <summary>
        /// Releases a block whose pointer the Destroy helpers read out of a native object.
        /// </summary>
        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void eomFree(void* block);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe FIBITMAP* FreeImage_TmoReinhard05(FIBITMAP* src, double intensity, double contrast);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe FIBITMAP* FreeImage_TmoDrago03(FIBITMAP* src, double gamma, double exposure);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe byte* FreeImage_GetBits(FIBITMAP* dib);

        /// <summary>
        /// Copies pixel data into a FreeImage bitmap; the tone-mapping helpers pass the same
        /// computed byte count as both sizes.
        /// </summary>
        [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe int memcpy_s(void* dest, uint destSize, void* src, uint count);

        [DllImport("FreeImage.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe FIBITMAP* FreeImage_AllocateT(FREE_IMAGE_TYPE type, int width, int height, int bpp, uint redMask, uint greenMask, uint blueMask);

        /// <summary>
        /// Narrows each double component to float, so precision beyond float is lost and
        /// out-of-range values become infinity.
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
        /// Flattens 2D points into an interleaved x,y array twice the input length, so three points
        /// give six floats. A null array returns null and an empty one returns an empty array. With
        /// a transform each point is widened to double, transformed, then narrowed back to float;
        /// without one the float components are copied directly.
        /// </summary>
        internal static float[] ToFloatArray(GeVec2f[] pVA, GeMatrix pTransform)
		{
            if (pVA == null)
            {
                return null;
            }
            int count = pVA.Length;
            float[] result = new float[count * 2];
            int offset = 0;
            if (pTransform != null)
            {
                for (int i = 0; i < pVA.Length; i++)
                {
                    GeVec2d point = pVA[i].ToVec2d();
                    GeVec2d transformed = pTransform.Transform(point);
                    result[offset] = (float)transformed.x;
                    result[offset + 1] = (float)transformed.y;
                    offset += 2;
                }
            }
            else
            {
                for (int i = 0; i < pVA.Length; i++)
                {
                    result[offset] = pVA[i].x;
                    result[offset + 1] = pVA[i].y;
                    offset += 2;
                }
            }
            return result;
        }

        /// <summary>
        /// Interleaves x, y, z per point, so point i lands at indices 3i to 3i+2; two points give
        /// six floats. A null input returns null.
        /// </summary>
        internal static float[] ToFloatArray(GeVec3f[] pVA)
		{
            if (pVA == null)
            {
                return null;
            }
            int count = pVA.Length;
            float[] result = new float[count * 3];
            for (int i = 0; i < pVA.Length; i++)
            {
                result[i * 3] = pVA[i].x;
                result[i * 3 + 1] = pVA[i].y;
                result[i * 3 + 2] = pVA[i].z;
            }
            return result;
        }

        /// <summary>
        /// Copies the 16 values returned by Get in the order Get returns them, narrowing each to
        /// float; rows and columns keep whatever order Get uses.
        /// </summary>
        internal static float[] ToFloatArray(GeMatrix pM)
		{
            float[] result = new float[16];
            double[] values = pM.Get();
            for (int i = 0; i < 16; i++)
            {
                result[i] = (float)values[i];
            }
            return result;
        }

        /// <summary>
        /// Rounds the elapsed time to whole milliseconds before printing, so 1234.4 ms prints as
        /// the message followed by 00:00:01.2340000 in TimeSpan's default format.
        /// </summary>
        internal static void PrintElapsed(DateTime pStarTime, string pMsg)
		{
            TimeSpan timeSpan = DateTime.Now - pStarTime;
            timeSpan = TimeSpan.FromMilliseconds(Math.Round(timeSpan.TotalMilliseconds, 0));
            Console.WriteLine(pMsg + ": " + timeSpan.ToString());
        }

        /// <summary>
        /// Increments the 32-bit counter stored four bytes into the object and returns
        /// eprAtomicIncrement's result reinterpreted as unsigned.
        /// </summary>
        internal unsafe static uint AddRef(pelvitor.cj* _this)
		{
            return (uint)Module1.eprAtomicIncrement((int*)((byte*)_this + 4));
        }

        /// <summary>
        /// Orders two XStrings by converting both to native strings and comparing the left one
        /// against the right one's characters.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
		internal unsafe static bool IsLess(pelvitor.XString* pLhs, pelvitor.XString* pRhs)
		{
            std.basic_string* rhs = Module1.XStringToStdString(pRhs);
            std.basic_string* lhs = Module1.XStringToStdString(pLhs);
            // When the 32-bit value at offset 20 of the right string is 16 or more, its characters
            // are reached through the pointer stored at its start; otherwise they are read inline
            // from the start of the object. The value at offset 16 serves as each string's length.
            sbyte* data = (uint)(*(int*)((byte*)rhs + 20)) >= 16 ? *(sbyte**)rhs : (sbyte*)rhs;
            // True only when StdStringCompare reports a negative result for the left text against the right
            // text.
            return Module1.StdStringCompare(lhs, 0u, (uint)(*(int*)((byte*)lhs + 16)), data, (uint)(*(int*)((byte*)rhs + 16))) < 0;
        }

        /// <summary>
        /// Writes a name/number member: the name's length is found by scanning to its NUL byte, so
        /// an empty name gives length 0, and the name is emitted as a string key before the number
        /// goes through Double.
        /// </summary>
        internal unsafe static void WriteMember(pelvitor.util.JsonWriter* _this, sbyte* pName, double pValue)
		{
            sbyte* nameEnd = pName;
            if (*pName != 0)
            {
                do
                {
                    nameEnd = nameEnd + 1;
                }
                while (*nameEnd != 0);
            }
            // The key gets a PrettyPrefix call with the string type before WriteString, as the
            // string value does in the other overloads, so the writer's formatting state advances
            // for it.
            Module1.PrettyPrefix((rapidjson.PrettyWriter*)_this, rapidjson.Type.kStringType);
            Module1.WriteString((rapidjson.Writer*)_this, pName, (uint)(nameEnd - pName));
            Module1.Double((rapidjson.PrettyWriter*)_this, pValue);
        }

        /// <summary>
        /// Same key handling as the numeric overload; the value text is then measured the same way
        /// and written as a JSON string with its own PrettyPrefix call.
        /// </summary>
        internal unsafe static void WriteMember(pelvitor.util.JsonWriter* _this, sbyte* pName, sbyte* pValue)
		{
            rapidjson.PrettyWriter* writer = (rapidjson.PrettyWriter*)_this;
            sbyte* nameEnd = pName;
            if (*pName != 0)
            {
                do
                {
                    nameEnd = nameEnd + 1;
                }
                while (*nameEnd != 0);
            }
            Module1.PrettyPrefix(writer, rapidjson.Type.kStringType);
            Module1.WriteString((rapidjson.Writer*)_this, pName, (uint)(nameEnd - pName));
            sbyte* valueEnd = pValue;
            if (*pValue != 0)
            {
                do
                {
                    valueEnd = valueEnd + 1;
                }
                while (*valueEnd != 0);
            }
            Module1.PrettyPrefix(writer, rapidjson.Type.kStringType);
            Module1.WriteString((rapidjson.Writer*)_this, pValue, (uint)(valueEnd - pValue));
        }

        /// <summary>
        /// Rejects every request: it writes zero as an int into the out slot and returns the same
        /// fixed status whatever pIid holds, so callers never receive an object from it.
        /// </summary>
        internal unsafe static uint QueryInterface(eom.IUnknown* _this, void* pIid, void** pObject)
		{
            *(int*)pObject = 0;
            return 2147500034u;
        }

        /// <summary>
        /// Same as the other AddRef, but the counter sits eight bytes into the object.
        /// </summary>
        internal unsafe static uint AddRef(ChangeListener* _this)
		{
            return (uint)Module1.eprAtomicIncrement((int*)((byte*)_this + 8));
        }

        /// <summary>
        /// Frees the block whose pointer is stored four bytes into the object; the object itself is
        /// not freed here.
        /// </summary>
        internal unsafe static void Destroy(en* _this)
		{
            Module1.eomFree(*(void**)((byte*)_this + 4));
        }

        /// <summary>
        /// Frees the block whose pointer is stored at the very start of the object.
        /// </summary>
        internal unsafe static void Destroy(eo* _this)
		{
            Module1.eomFree(*(void**)_this);
        }

        /// <summary>
        /// Orders by x, then by y only when x ties, so (1,5) sorts before (2,0). float.CompareTo
        /// treats NaN as equal to NaN and below every other value, so NaN components sort first.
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
        /// Extends the same order to z, which is consulted only when x and y both tie.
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

        /// <summary>
        /// Combines the component hashes as (x*31 + y)*31 + z; overflow wraps in the default
        /// unchecked context.
        /// </summary>
        internal static int GetHash(GeVec3f pV)
		{
            return pV.z.GetHashCode() + (pV.y.GetHashCode() + pV.x.GetHashCode() * 31) * 31;
        }

        /// <summary>
        /// Reads three doubles at offsets 0, 8 and 16 as red, green and blue, scales each by 255,
        /// clamps to 0..255 and truncates. For example 0.5 gives 127, 1.2 gives 255 and -0.1 gives
        /// 0. A NaN channel fails the first comparison, is capped to 255 and stays 255.
        /// </summary>
        internal unsafe static Color ToColor(pelvitor.util.EVec3d* pVec)
		{
            double blue = *(double*)((byte*)pVec + 16) * 255.0;
            double blueCapped = (blue < 255.0) ? blue : 255.0;
            double blueClamped = (blueCapped > 0.0) ? blueCapped : 0.0;
            double green = *(double*)((byte*)pVec + 8) * 255.0;
            double greenCapped = (green < 255.0) ? green : 255.0;
            double greenClamped = (greenCapped > 0.0) ? greenCapped : 0.0;
            double red = *(double*)pVec * 255.0;
            double redCapped = (red < 255.0) ? red : 255.0;
            double redClamped = (redCapped > 0.0) ? redCapped : 0.0;
            return Color.FromArgb((int)redClamped, (int)greenClamped, (int)blueClamped);
        }

        /// <summary>
        /// Writes the key as in the other overloads, then picks kTrueType or kFalseType for the
        /// value prefix so it matches the boolean passed to WriteBool.
        /// </summary>
        internal unsafe static void WriteMember(pelvitor.util.JsonWriter* _this, sbyte* pName, [MarshalAs(UnmanagedType.U1)] bool pValue)
		{
            rapidjson.PrettyWriter* writer = (rapidjson.PrettyWriter*)_this;
            sbyte* nameEnd = pName;
            if (*pName != 0)
            {
                do
                {
                    nameEnd = nameEnd + 1;
                }
                while (*nameEnd != 0);
            }
            Module1.PrettyPrefix(writer, rapidjson.Type.kStringType);
            Module1.WriteString((rapidjson.Writer*)_this, pName, (uint)(nameEnd - pName));
            rapidjson.Type type;
            if (!pValue)
            {
                type = rapidjson.Type.kFalseType;
            }
            else
            {
                type = rapidjson.Type.kTrueType;
            }
            Module1.PrettyPrefix(writer, type);
            Module1.WriteBool((rapidjson.Writer*)_this, pValue);
        }

        /// <summary>
        /// Walks both strings in step until characters differ (false) or both reach the NUL
        /// terminator together (true); pChars must be NUL-terminated, and an empty XString equals
        /// only an empty pChars.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool IsEqual(pelvitor.XString* pXString, sbyte* pChars)
		{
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

        /// <summary>
        /// Exact negation of IsEqual, using the same character walk.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool IsNotEqual(pelvitor.XString* pXString, sbyte* pChars)
		{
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

        /// <summary>
        /// Tone-maps a float RGBA image of pWidth by pHeight pixels and returns a pointer to the
        /// result's pixel bits, or null if allocation or tone mapping fails. The returned memory
        /// belongs to sDragoResult and is freed at the start of the next ToneMapDrago call, so
        /// callers must copy it before calling again.
        /// </summary>
        internal unsafe static void* ToneMapDrago(float* pData, uint pWidth, uint pHeight, double pGamma, double pExposure)
		{
            // Releasing the previous result first means every call, even one that later fails,
            // invalidates the pointer handed out last time.
            if (Module1.sDragoResult != null)
            {
                Module1.FreeImage_Unload(Module1.sDragoResult);
                Module1.sDragoResult = null;
            }
            if (Module1.sDragoSource != null)
            {
                if (Module1.FreeImage_GetWidth(Module1.sDragoSource) != pWidth || Module1.FreeImage_GetHeight(Module1.sDragoSource) != pHeight)
                {
                    Module1.FreeImage_Unload(Module1.sDragoSource);
                    Module1.sDragoSource = null;
                }
            }
            // The input bitmap in sDragoSource is kept between calls and reallocated only when the size
            // changes. A failed allocation leaves sDragoSource null, so the next call tries again.
            if (Module1.sDragoSource == null)
            {
                Module1.sDragoSource = Module1.FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
                if (Module1.sDragoSource == null)
                {
                    return null;
                }
            }
            // Four 32-bit floats per pixel: a 640 by 480 image copies 640*480*16 = 4,915,200
            // bytes, and pData must hold at least that many.
            uint size = pWidth * pHeight * 16u;
            Module1.memcpy_s(Module1.FreeImage_GetBits(Module1.sDragoSource), size, pData, size);
            // sDragoResult is set only after a successful copy, so a null return here also leaves no result
            // to free next time.
            Module1.sDragoResult = Module1.FreeImage_TmoDrago03(Module1.sDragoSource, pGamma, pExposure);
            if (Module1.sDragoResult == null)
            {
                return null;
            }
            return Module1.FreeImage_GetBits(Module1.sDragoResult);
        }

        /// <summary>
        /// The returned pointer is owned by sReinhardResult and is freed at the start of the next
        /// ToneMapReinhard call, so it must be copied before calling again.
        /// </summary>
        internal unsafe static void* ToneMapReinhard(float* pData, uint pWidth, uint pHeight, double pIntensity, double pContrast)
		{
            // Same caching as ToneMapDrago, but this function uses its own sReinhardSource/sReinhardResult pair, so results
            // from the two operators never invalidate each other.
            if (Module1.sReinhardResult != null)
            {
                Module1.FreeImage_Unload(Module1.sReinhardResult);
                Module1.sReinhardResult = null;
            }
            if (Module1.sReinhardSource != null)
            {
                if (Module1.FreeImage_GetWidth(Module1.sReinhardSource) != pWidth || Module1.FreeImage_GetHeight(Module1.sReinhardSource) != pHeight)
                {
                    Module1.FreeImage_Unload(Module1.sReinhardSource);
                    Module1.sReinhardSource = null;
                }
            }
            if (Module1.sReinhardSource == null)
            {
                Module1.sReinhardSource = Module1.FreeImage_AllocateT(FREE_IMAGE_TYPE.FIT_RGBAF, (int)pWidth, (int)pHeight, 16, 0u, 0u, 0u);
                if (Module1.sReinhardSource == null)
                {
                    return null;
                }
            }
            // Same byte count as the Drago path: width times height times 16.
            uint size = pWidth * pHeight * 16u;
            Module1.memcpy_s(Module1.FreeImage_GetBits(Module1.sReinhardSource), size, pData, size);
            Module1.sReinhardResult = Module1.FreeImage_TmoReinhard05(Module1.sReinhardSource, pIntensity, pContrast);
            if (Module1.sReinhardResult == null)
            {
                return null;
            }
            return Module1.FreeImage_GetBits(Module1.sReinhardResult);
        }

        /// <summary>
        /// Maps 0..255 channel bytes to 0..1 floats, so 255 gives 1.0 and 128 gives about 0.502;
        /// alpha is dropped.
        /// </summary>
        internal unsafe static Vector3f ToVector3f(Color pC)
		{
            Vector3f result = default(Vector3f);
            result.x = (float)(pC.R / 255.0);
            result.y = (float)(pC.G / 255.0);
            result.z = (float)(pC.B / 255.0);
            return result;
        }

        /// <summary>
        /// Cached FreeImage bitmaps, where null means nothing is allocated. Each source/result pair
        /// is read and replaced only by its own tone-mapping function.
        /// </summary>
        internal static unsafe FIBITMAP* sDragoSource;
        internal static unsafe FIBITMAP* sDragoResult;
        internal static unsafe FIBITMAP* sReinhardSource;
        internal static unsafe FIBITMAP* sReinhardResult;

        /// <summary>
        /// Cdecl native comparison used by IsLess, which passes position 0 and the left string's
        /// full length along with the right string's characters and length.
        /// </summary>
        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe int StdStringCompare(std.basic_string* str, uint pos, uint count, sbyte* chars, uint length);

        /// <summary>
        /// Declared ThisCall with the writer as the instance; the WriteMember helpers call it
        /// before each key and before each string or boolean value.
        /// </summary>
        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void PrettyPrefix(rapidjson.PrettyWriter* writer, rapidjson.Type type);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void WriteString(rapidjson.Writer* writer, sbyte* str, uint length);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void Double(rapidjson.PrettyWriter* writer, double value);

        [DllImport("pelvitor.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static unsafe void WriteBool(rapidjson.Writer* writer, [MarshalAs(UnmanagedType.U1)] bool value);
    }

/*
 * Declares plain data types marked for data-contract serialization, so only fields tagged
 * [DataMember] are written or read: 2D and 3D float vectors, texture transforms, image
 * descriptions, materials, lights and render settings. RenderBuffer carries no contract attributes
 * and stays local. It owns a float array of three floats per pixel and reallocates it only when a
 * resize changes the needed length.
 */
using System;
using System.Runtime.Serialization;

namespace pelvitor.ospray
{
    [DataContract]
    public struct Vector2f
    {
        /// <summary>
        /// The one attribute covers every field declared on the line, so x and y are both
        /// serialized members; the same holds for x, y and z below.
        /// </summary>
        [DataMember]
        public float x, y;

        public Vector2f(float px, float py)
        { x = px; y = py; }
    }

    [DataContract]
    public struct Vector3f
    {
        [DataMember]
        public float x, y, z;

        public Vector3f(float px, float py, float pz)
        { x = px; y = py; z = pz; }
    }


    /// <summary>
    /// This is a class, not a struct, so a Material's transform fields are null until one is
    /// assigned.
    /// </summary>
    [DataContract]
    public class TextureTransform
    {
        [DataMember]
        public Vector2f Scale;
        [DataMember]
        public Vector2f Offset;
        [DataMember]
        public float Rotation;
    }

    [DataContract]
    public class ImageBuffer
    {
        [DataMember]
        public uint Width;
        [DataMember]
        public uint Height;

        [DataMember]
        public PixelFormat Format;

        [DataMember]
        public string Name;
    }

    [DataContract]
    public class Material
    {
        [DataMember]
        public MaterialType Type;

        [DataMember]
        public Vector3f DiffuseColor;
        [DataMember]
        public long DiffuseTexture;
        [DataMember]
        public bool DiffuseTextureHasAlpha;
        [DataMember]
        public TextureTransform DiffuseTextureTransform;

        [DataMember]
        public Vector3f SpecularColor;
        [DataMember]
        public float Reflectivity;
        [DataMember]
        public float Shininess;

        [DataMember]
        public Vector3f EmissiveColor;
        [DataMember]
        public float Luminance;

        [DataMember]
        public long BumpTexture;
        [DataMember]
        public TextureTransform BumpTextureTransform;

        [DataMember]
        public float Transparency;
        [DataMember]
        public float Refraction;
        [DataMember]
        public bool UseThinGlass;
    }

    [DataContract]
    public class Light
    {
        [DataMember]
        public LightType Type;
        [DataMember]
        public string Name;

        [DataMember]
        public Vector3f Color;

        [DataMember]
        public Vector3f Position;
        [DataMember]
        public Vector3f Direction;
        [DataMember]
        public Vector3f Up;
        [DataMember]
        public float Size;
        [DataMember]
        public float Intensity;
        [DataMember]
        public float PenumbraAngle;
        [DataMember]
        public float OpeningAngle;
        [DataMember]
        public Vector3f Edge1;
        [DataMember]
        public Vector3f Edge2;
        [DataMember]
        public long Texture;
    }

    [DataContract]
    public class RenderSettings
    {
        [DataMember]
        public int PathtracingDepth;
        [DataMember]
        public float VarianceThreshold;
    }

    /// <summary>
    /// Callers read Data directly; it is replaced, not resized in place, so a reference taken
    /// before UpdateSize may point to the old array.
    /// </summary>
    class RenderBuffer
    {
        public RenderBuffer(uint pWidth, uint pHeight)
        { UpdateSize(pWidth, pHeight); }
        /// <summary>
        /// A buffer built this way is 0x0 with a null Data array; UpdateSize(0, 0) then returns
        /// false and Data stays null.
        /// </summary>
        public RenderBuffer() { }

        public bool UpdateSize(uint pWidth, uint pHeight)
        {
            // Returning false on an unchanged size lets callers skip work tied to a resize.
            if (pWidth == mWidth && pHeight == mHeight) return false;

            mWidth = pWidth;
            mHeight = pHeight;

            // For example, 640x480 needs 640 * 480 * 3 = 921600 floats.
            uint neededLen = pWidth * pHeight * 3;
            // If only the shape changes, as from 640x480 to 480x640, the length matches, so the
            // old array and its contents are kept while the method still returns true.
            if (mData == null || mData.Length != neededLen)
                mData = new float[neededLen];
            return true;
        }

        public uint Width { get { return mWidth; } }
        public uint Height { get { return mHeight; } }
        public float[] Data { get { return mData; } }


        uint mWidth;
        uint mHeight;
        float[] mData;
    }
}

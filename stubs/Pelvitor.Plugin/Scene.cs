// Stand-in for the host's scene, material, light, camera and image types.
using System.Collections.Generic;
using System.Drawing;

namespace Pelvitor.Plugin
{
    public enum LengthUnit { Millimeter, Centimeter, Meter, Inch, Foot }
    public enum AcisQuality { Low, Medium, High }
    public enum MaterialType { Standard, Glass, GlassTranslucent, Metal, MetalPolished, Illuminant }
    public enum LightType { ltPoint, ltCone, ltSpot, ltSun }
    public enum CameraProjection { Orthographic, Perspective }
    public enum VectorImageFormat { Svg }

    public class GeComponent
    {
        public List<GeMesh> Meshes = new List<GeMesh>();
        public List<GePicture> Pictures = new List<GePicture>();
        public List<GePolylines> Polylines = new List<GePolylines>();
        public List<GeComponentInstance> Instances = new List<GeComponentInstance>();
    }

    public class GeComponentInstance
    {
        public string Layer;
        public GeMatrix Transform = new GeMatrix();
        public GeComponent Component;
    }

    // A triangle list: three vertices per triangle.
    public class GeMesh
    {
        public GeVec3f[] Vertices;
        public GeVec3f[] Normals;
        public GeVec2f[] TexCoords;
        public string Layer;
        public string Material;
        public Color Color;
    }

    public class GePicture
    {
        public IImage Image;
        public bool Transparent;
        public GeVec3f U, V, Origin;
    }

    // Lengths holds the vertex count of each strip; Vertices holds all strips back to back.
    public class GePolylines
    {
        public Color Color;
        public int[] Lengths;
        public GeVec3f[] Vertices;
        public string Layer;
        public double LineWidth;
    }

    public class DbMaterial
    {
        public string Id;
        public MaterialType Type;
        public bool UseDiffuseColorFromDrawable;
        public Color DiffuseColor, SpecularColor, EmissiveColor;
        public IImage DiffuseTextureImage, BumpTextureImage;
        public GeMatrix DiffuseTextureMatrix, BumpTextureMatrix;
        public float Reflectivity, Shininess, Luminance, Transparency, Refraction;
    }

    public interface ILight
    {
        string Name { get; }
        LightType Type { get; }
        bool On { get; }
        Color Color { get; }
        double Intensity { get; }
        GeVec3d Position { get; }
        GeVec3d Direction { get; }
        // Degrees.
        double OpeningAngle { get; }
        double PenumbraAngle { get; }
    }

    public interface ICamera
    {
        CameraProjection Projection { get; set; }
        // Vertical field of view in degrees (perspective).
        double Fov { get; set; }
        // Half the visible height (orthographic).
        double YMag { get; set; }
        bool DofEnabled { get; set; }
        double DofDistance { get; set; }
        double DofAperture { get; set; }
        void GetLookAt(out GeVec3d pEye, out GeVec3d pTarget, out GeVec3d pUp);
        void SetLookAt(GeVec3d pEye, GeVec3d pTarget, GeVec3d pUp);
        void CopyFrom(ICamera pOther);
    }

    public interface IImage
    {
        int Width { get; }
        int Height { get; }
        int BitsPerPixel { get; }
        bool IsTransparent();
        Bitmap ToBitmap();
    }

    public interface IVectorImage
    {
        Color DefaultLineColor { get; set; }
        double DefaultLineWidth { get; set; }
        bool OverrideLineColor { get; set; }
        bool OverrideLineWidth { get; set; }
        void Save(string pFileName, VectorImageFormat pFormat);
    }

    public interface IRenderStyle { }

    public abstract class EntityEventInfo { }
}

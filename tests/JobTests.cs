/*
 * Tests the JSON job export and the PNG saving of the latest view image. A FakeHost supplies the
 * scene, lights and renderer settings. JobExporter.Export writes a file that is parsed back with
 * JObject. The private ExportLight is reached by reflection. The image tests put a framebuffer
 * into the RenderInView singleton and read the PNG back with Bitmap. Each test uses its own random
 * temp file and deletes it afterwards.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Pelvitor.Plugin;
using pelvitor.ospray;
using Xunit;
using LightType = pelvitor.ospray.LightType;

public class JobTests
{
    /// <summary>
    /// Path.GetRandomFileName only makes a name and creates no file, so a missing file later means
    /// the code under test wrote nothing.
    /// </summary>
    static string TempFile() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

    /// <summary>
    /// The parameters must match ExportLight's signature exactly, or CreateDelegate throws instead
    /// of binding.
    /// </summary>
    delegate void LightWriter(OsprayJsonWriter json, Light pLight, string pId);

    // Runs the private ExportLight on one light; gives back what it wrote ("" for nothing).
    static string WriteLight(Light pLight)
    {
        var file = TempFile();
        var writer = new OsprayJsonWriter(file);
        // The exporter is built with a null plug-in, so these light tests pass only as long as
        // ExportLight does not use it.
        var exportLight = (LightWriter)System.Delegate.CreateDelegate(typeof(LightWriter), new JobExporter(null),
            typeof(JobExporter).GetMethod("ExportLight", BindingFlags.NonPublic | BindingFlags.Instance));
        exportLight(writer, pLight, "l1");
        // The writer is closed before the read so that everything it wrote is in the file.
        writer.Close();
        var text = File.ReadAllText(file);
        File.Delete(file);
        return text;
    }

    [Fact]
    public void ExportJobWritesCameraRendererLightsAndMeshes()
    {
        var host = new FakeHost();
        // The smallest mesh the optimizer keeps: three vertices, all normals +Z, and a red colour
        // that becomes a material.
        var mesh = new GeMesh
        {
            Vertices = new[] { new GeVec3f(0, 0, 0), new GeVec3f(1, 0, 0), new GeVec3f(0, 1, 0) },
            Normals = new[] { new GeVec3f(0, 0, 1), new GeVec3f(0, 0, 1), new GeVec3f(0, 0, 1) },
            Color = Color.Red,
        };
        var child = new GeComponent();
        child.Meshes.Add(mesh);
        // The same mesh object goes both into the root and into the child component, so the export
        // must share one mesh between two placements.
        host.Root.Meshes.Add(mesh);
        // The fourth vector is the translation (5,0,0), which appears as element 12 of the
        // exported 16-float transform.
        host.Root.Instances.Add(new GeComponentInstance
        {
            Transform = new GeMatrix(new GeVec3d(1, 0, 0), new GeVec3d(0, 1, 0), new GeVec3d(0, 0, 1), new GeVec3d(5, 0, 0)),
            Component = child,
        });
        // Left out: the camera base layer, and a mesh the optimizer rejects (under three vertices).
        host.Root.Instances.Add(new GeComponentInstance { Layer = "72_BRAMETRA_BASE_CAMERA", Component = child });
        host.Root.Meshes.Add(new GeMesh { Vertices = new[] { new GeVec3f(0, 0, 0) } });
        // The position is 1000 mm on X, which must come out as 1 m.
        host.Lights.Add(new FakeLight { Type = Pelvitor.Plugin.LightType.ltCone, Position = new GeVec3d(1000, 0, 0) });
        var plugin = host.Plugin();
        // Turning the sun on adds the distant light between ambient and the scene's spot light in
        // the exported list.
        plugin.GetRenderer().SunEnabled = true;
        var file = TempFile();

        new JobExporter(plugin).Export(file);

        var job = JObject.Parse(File.ReadAllText(file));
        File.Delete(file);
        // The camera, width 32, depth 6 and ambient 0.5 are not set here, so they come from
        // FakeHost's view and the renderer's defaults.
        Assert.Equal("perspective", (string)job["camera"]["type"]);
        Assert.Equal(new[] { 0f, -5, 0 }, job["camera"]["position"].ToObject<float[]>());
        Assert.Equal(new[] { 0f, 5, 0 }, job["camera"]["direction"].ToObject<float[]>());
        Assert.Equal(32, (int)job["renderer"]["width"]);
        Assert.Equal(6, (int)job["renderer"]["pathtracingDepth"]);
        Assert.Equal(new[] { "ambient", "distant", "spot" }, job["lights"].Select(l => (string)l["type"]));
        Assert.Equal(0.5f, (float)job["lights"][0]["intensity"]);
        // Scene lights in metres: the document is in millimetres.
        Assert.Equal(new[] { 1f, 0, 0 }, job["lights"][2]["position"].ToObject<float[]>());
        // Color.Red (255,0,0) is written as channels divided by 255: 1, 0, 0.
        Assert.Equal(new[] { 1f, 0, 0 }, job["materials"][0]["diffuseColor"].ToObject<float[]>());
        // One mesh, placed twice: at the root and through the instance.
        Assert.Single(job["meshes"]);
        // Three indices and nine floats each for vertices and normals: one triangle, with x,y,z
        // for each of its three vertices.
        Assert.Equal(3, job["meshes"][0]["indices"].Count());
        Assert.Equal(9, job["meshes"][0]["vertices"].Count());
        Assert.Equal(9, job["meshes"][0]["normals"].Count());
        // One instance per placement, in order: the root at identity (x 0), then the child through
        // its transform (x 5).
        Assert.Equal(new[] { 0f, 5 }, job["instances"].Select(i => (float)i["transform"][12]));
    }

    [Theory]
    [InlineData(LightType.Ambient, "ambient", "")]
    [InlineData(LightType.Spot, "spot", ",position,direction,openingAngle,penumbraAngle")]
    [InlineData(LightType.Point, "sphere", ",position,radius")]
    [InlineData(LightType.Directional, "distant", ",direction,angularDiameter")]
    [InlineData(LightType.Area, "quad", ",position,edge1,edge2")]
    public void ExportLightWritesEachTypeWithItsFields(LightType pType, string pName, string pFields)
    {
        // Intensity 2 keeps the light from being skipped as dark.
        var light = JObject.Parse(WriteLight(new Light { Type = pType, Intensity = 2 }));

        Assert.Equal(pName, (string)light["type"]);
        // Property names are compared in order, so the writer's field order is part of what is
        // tested.
        Assert.Equal("id,type,color,intensity" + pFields, string.Join(",", light.Properties().Select(p => p.Name)));
    }

    [Theory]
    [InlineData(LightType.Point, 0)]
    [InlineData(LightType.HDRI, 1)]
    public void ExportLightSkipsDarkAndUnlistedLights(LightType pType, float pIntensity)
    {
        // The empty string means nothing at all was written for the light, not even an empty
        // object.
        Assert.Equal("", WriteLight(new Light { Type = pType, Intensity = pIntensity }));
    }

    [Fact]
    public void SaveImageWritesTheLatestViewImageAsPng()
    {
        var plugin = new FakeHost().Plugin();
        // One column, rows top to bottom, R,G,B,A: red over half-transparent blue.
        RenderInView.GetInstance().SetFramebuffer(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, 1, 2, Pelvitor.Plugin.PixelFormat.Rgba8);
        var file = TempFile();

        plugin.SaveImage(file);

        // Bitmap holds the file open until it is disposed, so the delete comes after the using
        // block.
        using (var png = new Bitmap(file))
        {
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), png.GetPixel(0, 0));
            Assert.Equal(Color.FromArgb(128, 0, 0, 255), png.GetPixel(0, 1));
        }
        File.Delete(file);
    }

    [Fact]
    public void SaveImageClampsHdrFloatsToBytes()
    {
        var plugin = new FakeHost().Plugin();
        // Expected bytes: 2 clamps to 255, 0.5 times 255 is 127.5 and becomes 128, -1 clamps to 0,
        // and alpha 1 becomes 255.
        var floats = new float[] { 2f, 0.5f, -1f, 1f };
        var data = new byte[16];
        // 16 bytes are four floats copied raw, in the layout the RgbaFloat format reads.
        System.Buffer.BlockCopy(floats, 0, data, 0, 16);
        RenderInView.GetInstance().SetFramebuffer(data, 1, 1, Pelvitor.Plugin.PixelFormat.RgbaFloat);
        var file = TempFile();

        plugin.SaveImage(file);

        using (var png = new Bitmap(file))
            Assert.Equal(Color.FromArgb(255, 255, 128, 0), png.GetPixel(0, 0));
        File.Delete(file);
    }

    [Fact]
    public void SaveImageWritesNothingBeforeAnImage()
    {
        var plugin = new FakeHost().Plugin();
        var file = TempFile();

        plugin.SaveImage(file);

        Assert.False(File.Exists(file));
    }
}

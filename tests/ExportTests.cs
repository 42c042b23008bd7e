/*
 * Runs the Exporter over scenes built in a FakeHost and checks what it sends to a recording
 * IOSPRay: mesh deduplication and indexing, instancing with composed matrices, layer rules, reuse
 * of materials, colours and textures, lights, polylines, abort and the view camera. xUnit makes a
 * new instance per test, so each test gets a fresh host and recorder from the fields. Sent objects
 * are told apart by their recorded type: CreateMesh records a five-item tuple, CreateStreamLines a
 * three-item one, and SetCamera stores its tuple under id 0.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Pelvitor.Plugin;
using pelvitor.ospray;
using Xunit;

public class ExportTests
{
    readonly FakeHost mHost = new FakeHost();
    readonly PixelOSPRay mRec = new PixelOSPRay();

    static GeVec3f V(float x, float y, float z) { return new GeVec3f(x, y, z); }

    static GeMesh Tri(string pMaterial = null, string pLayer = null, Color? pColor = null)
    {
        return new GeMesh { Vertices = new[] { V(0, 0, 0), V(1, 0, 0), V(0, 1, 0) }, Material = pMaterial, Layer = pLayer, Color = pColor ?? Color.Red };
    }

    static GeComponentInstance Inst(GeComponent pComponent, GeMatrix pTransform, string pLayer = null)
    {
        return new GeComponentInstance { Component = pComponent, Transform = pTransform, Layer = pLayer };
    }

    /// <summary>
    /// The translation goes into elements 12 to 14, the same place the tests read offsets from each
    /// sent instance transform.
    /// </summary>
    static GeMatrix Move(double x, double y, double z)
    {
        return new GeMatrix(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });
    }

    Exporter NewExporter()
    {
        // Initialize must succeed before ExportForRendering or the camera and light updates are
        // called.
        var e = new Exporter(mHost.Plugin(), mRec);
        Assert.True(e.Initialize());
        return e;
    }

    Exporter Export()
    {
        var e = NewExporter();
        // 0 means the export finished; the abort test expects 0x80004004 instead.
        Assert.Equal(0u, e.ExportForRendering());
        return e;
    }

    Tuple<float[], float[], float[], uint[], long>[] Meshes()
    {
        // Only CreateMesh records this five-item tuple: vertices, normals, texture coordinates,
        // indices and material id.
        return mRec.Created.Values.OfType<Tuple<float[], float[], float[], uint[], long>>().ToArray();
    }

    T[] Created<T>() { return mRec.Created.Values.OfType<T>().ToArray(); }

    [Fact]
    public void MeshIsDedupedAndIndexed()
    {
        // Triangles abc, abc (again) and acd: four distinct vertices, two triangles.
        var a = V(0, 0, 0); var b = V(1, 0, 0); var c = V(1, 1, 0); var d = V(0, 1, 0);
        // Nine vertices make three triangles, the second a copy of the first.
        mHost.Root.Meshes.Add(new GeMesh { Vertices = new[] { a, b, c, a, b, c, a, c, d }, Color = Color.Red });
        Export();

        var m = Meshes().Single();
        // Four distinct vertices of three floats each: the repeated corners were merged.
        Assert.Equal(4 * 3, m.Item1.Length);
        // Maps a vertex index to its "x,y" text so triangles can be compared by position.
        Func<uint, string> pt = i => m.Item1[i * 3] + "," + m.Item1[i * 3 + 1];
        // Corners are sorted within each triangle and triangles sorted among themselves, so the
        // check ignores index order; the duplicate abc collapses, leaving two triangles.
        var tris = Enumerable.Range(0, m.Item4.Length / 3)
            .Select(t => string.Join(" ", m.Item4.Skip(t * 3).Take(3).Select(pt).OrderBy(s => s))).OrderBy(s => s);
        Assert.Equal(new[] { "0,0 0,1 1,1", "0,0 1,0 1,1" }, tris);
    }

    [Fact]
    public void RepeatedMeshIsSentOnceAndInstancedWithNestedMatrices()
    {
        // pShared is placed twice: directly, moved to z=5, and inside pTurned, moved by (1,0,0)
        // and then rotated.
        var pShared = new GeComponent();
        pShared.Meshes.Add(Tri());
        var pTurned = new GeComponent();
        pTurned.Instances.Add(Inst(pShared, Move(1, 0, 0)));
        mHost.Root.Instances.Add(Inst(pShared, Move(0, 0, 5)));
        // Child applies first, then the parent: (1,0,0) turned a quarter about Z is (0,1,0).
        mHost.Root.Instances.Add(Inst(pTurned, GeMatrix.Rotate(Math.PI / 2, 0, 0, 1)));
        Export();

        // Single fails if the shared mesh was sent more than once.
        var tId = mRec.Created.Single(p => p.Value is Tuple<float[], float[], float[], uint[], long>).Key;
        Assert.Equal(new[] { tId, tId }, mRec.InstanceMeshes);
        Assert.Equal(new float[] { 0, 0, 5 }, mRec.InstanceTransforms[0].Skip(12).Take(3));
        // Rounded to five digits because cos(π/2) in floating point is not exactly 0, leaving a
        // tiny x.
        Assert.Equal(new float[] { 0, 1, 0 }, mRec.InstanceTransforms[1].Skip(12).Take(3).Select(f => (float)Math.Round(f, 5)));
    }

    // The mesh cache's key is the host mesh: a key with other arrays of the same host mesh finds it.
    [Fact]
    public void MeshesOfOneHostMeshAreOneCacheKey()
    {
        var pMesh = Tri();
        var pCache = new System.Collections.Generic.Dictionary<MeshOptimizer.Mesh, int> { { new MeshOptimizer.Mesh { geMesh = pMesh, Vertices = pMesh.Vertices }, 1 } };
        Assert.True(pCache.ContainsKey(new MeshOptimizer.Mesh { geMesh = pMesh, Vertices = (GeVec3f[])pMesh.Vertices.Clone() }));
    }

    [Fact]
    public void CameraLayerIsSkipped()
    {
        var pComp = new GeComponent();
        pComp.Meshes.Add(Tri());
        // An instance on this layer is dropped whole: neither its mesh nor an instance is sent.
        mHost.Root.Instances.Add(Inst(pComp, new GeMatrix(), "72_BRAMETRA_BASE_CAMERA"));
        Export();

        Assert.Empty(Meshes());
        Assert.Empty(mRec.InstanceMeshes);
    }

    [Fact]
    public void MaterialsAndColourMaterialsAreReused()
    {
        mHost.Materials["Brick"] = new DbMaterial { DiffuseColor = Color.Brown };
        // Five triangles: two Brick, two with the default red and no material, one blue.
        mHost.Root.Meshes.AddRange(new[] { Tri("Brick"), Tri("Brick"), Tri(), Tri(), Tri(null, null, Color.Blue) });
        Export();

        // Worker threads create the meshes in any order: Brick twice, red twice, blue once.
        var tUses = Meshes().GroupBy(m => m.Item5).Select(g => g.Count()).OrderBy(n => n);
        Assert.Equal(new[] { 1, 2, 2 }, tUses);
        // One Material for Brick; the red and blue meshes get two colour materials, recorded as
        // their Vector3f.
        Assert.Single(Created<Material>());
        Assert.Equal(2, Created<Vector3f>().Length);
    }

    [Fact]
    public void MeshWorkersCallTheRenderProcessOneAtATime()
    {
        // Forty materials with distinct red values, so each triangle needs its own Material and
        // mesh and the workers have many calls to make.
        for (int i = 0; i < 40; i++)
        {
            mHost.Materials["M" + i] = new DbMaterial { DiffuseColor = Color.FromArgb(i, 0, 0) };
            mHost.Root.Meshes.Add(Tri("M" + i));
        }
        var pRec = new OverlapOSPRay();
        var e = new Exporter(mHost.Plugin(), pRec);
        Assert.True(e.Initialize());
        Assert.Equal(0u, e.ExportForRendering());

        // OverlapOSPRay sets this flag if a CreateMesh or CreateMaterial call starts while another
        // is still running.
        Assert.False(pRec.Overlapped);
        Assert.Equal(40, pRec.Created.Values.OfType<Material>().Count());
        Assert.Equal(40, pRec.InstanceMeshes.Length);
    }

    [Theory]
    [InlineData("72_BRAMETRA_ROOM5 walls", true)]
    [InlineData("furniture", false)]
    public void GlassIsThinOnRoomLayers(string pLayer, bool pThin)
    {
        // Glass material, so the layer alone decides whether thin glass is used.
        mHost.Materials["Window"] = new DbMaterial { Type = Pelvitor.Plugin.MaterialType.Glass };
        mHost.Root.Meshes.Add(Tri("Window", pLayer));
        Export();

        // Only the room-layer case expects thin glass.
        Assert.Equal(pThin, Created<Material>().Single().UseThinGlass);
    }

    [Fact]
    public void TextureIsSentOnceAsRgbaRowsTopToBottom()
    {
        // Pixel (1,1) is left as the bitmap's default, transparent black.
        var pBitmap = new Bitmap(2, 2);
        pBitmap.SetPixel(0, 0, Color.FromArgb(255, 255, 0, 0));
        pBitmap.SetPixel(1, 0, Color.FromArgb(128, 0, 255, 0));
        pBitmap.SetPixel(0, 1, Color.FromArgb(255, 0, 0, 255));
        var pImage = new BitmapImage(pBitmap);
        // The same image serves both materials and B's bump map, yet it must be sent once.
        mHost.Materials["A"] = new DbMaterial { DiffuseTextureImage = pImage };
        mHost.Materials["B"] = new DbMaterial { DiffuseTextureImage = pImage, BumpTextureImage = pImage };
        mHost.Root.Meshes.AddRange(new[] { Tri("A"), Tri("B") });
        Export();

        var pTexture = Created<ImageBuffer>().Single();
        Assert.Equal(new uint[] { 2, 2 }, new[] { pTexture.Width, pTexture.Height });
        // The first twelve bytes are the top row and the start of the second: red opaque, green at
        // alpha 128, then blue opaque, each as R,G,B,A.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 128, 0, 0, 255, 255 }, mRec.Pixels.Take(12));
        // The texture file handed to CreateTexture no longer exists after the export.
        Assert.False(File.Exists(pTexture.Name));
        // Both materials point at a texture, so no id is 0.
        Assert.All(Created<Material>(), m => Assert.NotEqual(0, m.DiffuseTexture));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HdriLightNeedsAReadableFile(bool pReadable)
    {
        // A fixed name, deleted first so a file from an earlier run does not count as readable.
        var tFile = Path.Combine(Path.GetTempPath(), "export-test-hdri.png");
        File.Delete(tFile);
        if (pReadable)
            new Bitmap(4, 2).Save(tFile);
        var e = NewExporter();

        // The first call sends the texture (id 1) and the light (id 2); the second only updates
        // light 2 with the new intensity.
        e.UpdateHDRILight(true, tFile, 1.0);
        e.UpdateHDRILight(true, tFile, 2.0);

        // Without a readable file neither call sends anything.
        Assert.Equal(pReadable ? 1 : 0, Created<ImageBuffer>().Length);
        Assert.Equal(pReadable ? new[] { "CreateTexture", "CreateLight", "UpdateLight 2" } : new string[0], mRec.Calls);
        File.Delete(tFile);
    }

    [Fact]
    public void SceneLightsAreScaledToMetresAndOffLightsLeftOut()
    {
        // Host units are millimetres and the fake converts to metres by dividing by 1000: (1000,
        // 2000, -500) becomes (1, 2, -0.5); pure red becomes (1, 0, 0).
        mHost.Lights.Add(new FakeLight { Name = "lamp", Type = Pelvitor.Plugin.LightType.ltCone, Position = new GeVec3d(1000, 2000, -500), Color = Color.FromArgb(255, 0, 0) });
        // A light that is off must not be sent at all.
        mHost.Lights.Add(new FakeLight { Name = "off", On = false });
        Export();

        var pLight = Created<Light>().Single();
        Assert.Equal("lamp", pLight.Name);
        Assert.Equal(pelvitor.ospray.LightType.Spot, pLight.Type);
        Assert.Equal(new Vector3f(1, 2, -0.5f), pLight.Position);
        // FakeLight's default direction (0,0,-1) and angles 30 and 5 pass through unscaled.
        Assert.Equal(new Vector3f(0, 0, -1), pLight.Direction);
        Assert.Equal(new Vector3f(1, 0, 0), pLight.Color);
        Assert.Equal(new[] { 30f, 5f }, new[] { pLight.OpeningAngle, pLight.PenumbraAngle });
    }

    [Theory]
    [InlineData(Pelvitor.Plugin.LightType.ltPoint, pelvitor.ospray.LightType.Point)]
    [InlineData(Pelvitor.Plugin.LightType.ltSpot, pelvitor.ospray.LightType.Directional)]
    [InlineData(Pelvitor.Plugin.LightType.ltSun, pelvitor.ospray.LightType.Directional)]
    public void LightTypesConvert(Pelvitor.Plugin.LightType pType, pelvitor.ospray.LightType pExpected)
    {
        // Scale 1.0 leaves positions alone; only the type mapping is checked, cone to Spot and
        // spot to Directional as listed.
        Assert.Equal(pExpected, Exporter.ConvertLight(new FakeLight { Type = pType }, 1.0).Type);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PolylinesAreStreamLinesOnlyWhenEnabled(bool pEnabled)
    {
        // Lengths 2 and 3 split the five vertices into two lines of two and three points, sent as
        // 6 and 9 floats.
        mHost.Root.Polylines.Add(new GePolylines
        {
            Color = Color.Black, Lengths = new[] { 2, 3 }, LineWidth = 0.002,
            Vertices = new[] { V(0, 0, 0), V(1, 0, 0), V(0, 0, 0), V(0, 1, 0), V(0, 1, 1) },
        });
        var e = NewExporter();
        e.SetPolylineRendering(pEnabled);
        // With a factor of 2 set, the expected radius is still 0.002, the LineWidth itself.
        e.SetPolylineWidthFactor(2);
        Assert.Equal(0u, e.ExportForRendering());

        var pLines = Created<Tuple<float[], long, float>>();
        Assert.Equal(pEnabled ? new[] { 6, 9 } : new int[0], pLines.Select(l => l.Item1.Length));
        Assert.All(pLines, l => Assert.Equal(0.002f, l.Item3));
    }

    [Fact]
    public void AbortedExportSendsNoInstances()
    {
        mHost.Root.Meshes.Add(Tri());
        var e = NewExporter();
        // Aborting before the export makes it return 0x80004004 and skips the instance call.
        e.AbortExport();

        Assert.Equal(0x80004004u, e.ExportForRendering());
        Assert.DoesNotContain("CreateMeshInstances", mRec.Calls);
    }

    [Theory]
    [InlineData(CameraProjection.Perspective, CameraType.Perspective, 60f)]
    [InlineData(CameraProjection.Orthographic, CameraType.Orthographic, 3f)]
    public void CameraIsSentFromTheView(CameraProjection pProjection, CameraType pType, float pFov)
    {
        // Eye to target is (0,4,3), length 5, so the direction is (0,0.8,0.6) and Distance 5;
        // perspective sends Fov 60 (FakeCamera's default), orthographic sends YMag 3 in the Fov
        // field.
        var pCam = new FakeCamera { Projection = pProjection, YMag = 3, Eye = new GeVec3d(0, -4, 1), Target = new GeVec3d(0, 0, 4), DofEnabled = true, DofAperture = 0.1 };
        mHost.View.AssignedCameraEntity = pCam;
        NewExporter().UpdateViewCamera();

        // SetCamera stores its tuple under key 0, which no created object uses since ids start at
        // 1.
        var c = (Tuple<Vector3f, Vector3f, Vector3f, CameraParams>)mRec.Created[0];
        Assert.Equal(new Vector3f(0, -4, 1), c.Item1);
        Assert.Equal(new Vector3f(0, 0.8f, 0.6f), c.Item2);
        Assert.Equal(new Vector3f(0, 0, 1), c.Item3);
        Assert.Equal(new CameraParams { Type = pType, Fov = pFov, Distance = 5, DofEnabled = true, DofAperture = 0.1f }, c.Item4);
    }

    // Keeps the pixels of each texture file while CreateTexture runs.
    class PixelOSPRay : RecordingOSPRay, IOSPRay
    {
        public byte[] Pixels;
        /// <summary>
        /// Reads the file during the call because the exporter deletes it afterwards.
        /// </summary>
        public new long CreateTexture(ImageBuffer pImage) { Pixels = File.ReadAllBytes(pImage.Name); return base.CreateTexture(pImage); }
    }

    // Notes when a call starts while another is still running, as two calls on one channel would.
    class OverlapOSPRay : RecordingOSPRay, IOSPRay
    {
        int mBusy;
        public bool Overlapped;

        long Call(Func<long> pCall)
        {
            // A count above 1 means another call is already inside.
            if (Interlocked.Increment(ref mBusy) > 1)
                Overlapped = true;
            // The pause widens the window so overlapping calls are likely to be caught.
            Thread.Sleep(2);
            // The lock keeps the recorder's dictionary consistent even if calls do overlap; the
            // finally lowers the count even when the call throws.
            try { lock (this) return pCall(); }
            finally { Interlocked.Decrement(ref mBusy); }
        }

        public new long CreateMesh(float[] pVertices, float[] pNormals, float[] pTexCoords, uint[] pIndices, long pMaterial)
        { return Call(() => base.CreateMesh(pVertices, pNormals, pTexCoords, pIndices, pMaterial)); }
        public new long CreateMaterial(Material pMaterial) { return Call(() => base.CreateMaterial(pMaterial)); }
    }

    class BitmapImage : IImage
    {
        readonly Bitmap mBitmap;
        public BitmapImage(Bitmap pBitmap) { mBitmap = pBitmap; }
        public int Width { get { return mBitmap.Width; } }
        public int Height { get { return mBitmap.Height; } }
        public int BitsPerPixel { get { return 32; } }
        public bool IsTransparent() { return true; }
        /// <summary>
        /// Returns a copy, so whoever receives it can dispose it without touching the test's
        /// bitmap.
        /// </summary>
        public Bitmap ToBitmap() { return (Bitmap)mBitmap.Clone(); }
    }
}

// The renderer's image path (background, tone mapping, HDR), its choice settings and the final render task.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Pelvitor.Plugin;
using pelvitor.ospray;
using Xunit;

/// <summary>
/// Records what the renderer pushes: the last framebuffer, how often one was set and how often
/// released, progress steps and the finish state.
/// </summary>
class TestCallback : IRenderCallback
{
    public byte[] Buffer;
    public int Width, Height, Frames, Released;
    public Pelvitor.Plugin.PixelFormat Format;
    public List<int> Progress = new List<int>();
    public bool? Error;
    public ManualResetEvent Started = new ManualResetEvent(false);

    public void SetFramebuffer(byte[] pBuffer, int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat)
    {
        // A null buffer counts as a release, not a frame.
        if (pBuffer == null) { Released++; return; }
        Buffer = pBuffer; Width = pWidth; Height = pHeight; Format = pFormat; Frames++;
    }
    public void FinishedRendering(bool pError) { Error = pError; }
    public void StartRenderTask(int pNumSteps, int pTask, int pTaskCount) { Started.Set(); }
    /// <summary>
    /// Locked because progress arrives on the render thread while tests read it.
    /// </summary>
    public void UpdateTaskProgress(int pStep) { lock (Progress) Progress.Add(pStep); }
}

public class ImageTests
{
    // 3x2 image (odd width: FreeImage pads its 24-bit rows), top row reddish, bottom row bluish,
    // bright to dim, alpha 1, 0.5, 0.
    static readonly float[] Pixels =
    {
        2, 0.5f, 0.5f, 1,  1, 0.25f, 0.25f, 0.5f,  0.05f, 0.0125f, 0.0125f, 0,
        0.5f, 0.5f, 2, 1,  0.25f, 0.25f, 1, 0.5f,  0.0125f, 0.0125f, 0.05f, 0,
    };

    // The renderer as the host holds it, with a recording IOSPRay in place of the render process;
    // UpdateImage is what the render loop and the update timer call.
    static TestCallback Update(Action<Renderer> pSettings)
    {
        // Builds the renderer, applies the settings, writes Pixels as raw floats to a temp file,
        // points the recorder's render image at it, puts an exporter over the recorder into the
        // private mExporter field and calls the private UpdateImage once.
        var host = new FakeHost();
        var r = host.Plugin().GetRenderer();
        var cb = new TestCallback();
        r.Callback = cb;
        pSettings(r);
        var ospray = new RecordingOSPRay();
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rgba32f");
        // Four bytes per float: 24 floats give 96 bytes.
        var bytes = new byte[Pixels.Length * 4];
        System.Buffer.BlockCopy(Pixels, 0, bytes, 0, bytes.Length);
        File.WriteAllBytes(file, bytes);
        ospray.Image = new ImageBuffer { Width = 3, Height = 2, Format = pelvitor.ospray.PixelFormat.RGBA32F, Name = file };
        // No plug-in is given; this exporter is only asked for the render image.
        var exp = new Exporter(null, ospray);
        typeof(Renderer).GetField("mExporter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(r, exp);
        typeof(Renderer).GetMethod("UpdateImage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(r, new object[] { null });
        File.Delete(file);
        return cb;
    }

    static byte[] Pixel(TestCallback pCb, int pX, int pY)
    {
        var p = new byte[4];
        // Four bytes per pixel, rows top first: pixel (x, y) starts at (y*Width + x)*4.
        Array.Copy(pCb.Buffer, (pY * pCb.Width + pX) * 4, p, 0, 4);
        return p;
    }

    [Fact]
    public void ColorBackgroundBlendsAndClamps()
    {
        var cb = Update(r => { r.TMType = ToneMappingOperator.Clamp; r.BGColor = Color.FromArgb(0, 255, 0); });
        Assert.Equal(Pelvitor.Plugin.PixelFormat.Rgba8, cb.Format);
        // Alpha 1 hides the background; clamping maps 2 to 255 and 0.5 to 128.
        Assert.Equal(new byte[] { 255, 128, 128, 255 }, Pixel(cb, 0, 0));
        // Alpha 0.5 blends the colour (1, 0.25, 0.25) with green half and half: (0.5, 0.625,
        // 0.125), or 128, 159, 32.
        Assert.Equal(new byte[] { 128, 159, 32, 255 }, Pixel(cb, 1, 0));
        // Alpha 0 leaves pure background green.
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(cb, 2, 1));
    }

    [Fact]
    public void TransparentBackgroundKeepsAlpha()
    {
        var cb = Update(r => { r.TMType = ToneMappingOperator.Clamp; r.BGType = BackgroundType.Transparent; });
        // Nothing is blended: the colour is only clamped, 1 and 0.25 give 255 and 64, alpha 0.5
        // gives 128.
        Assert.Equal(new byte[] { 255, 64, 64, 128 }, Pixel(cb, 1, 0));
        // 0.0125 and 0.05 times 255 round to 3 and 13, and alpha stays 0.
        Assert.Equal(new byte[] { 3, 3, 13, 0 }, Pixel(cb, 2, 1));
    }

    [Fact]
    public void PanoramaIsScaledAndBlended()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        using (var bmp = new Bitmap(30, 20))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(0, 0, 255));
            bmp.Save(file);
        }
        var cb = Update(r => { r.TMType = ToneMappingOperator.Clamp; r.BGType = BackgroundType.Panorama; r.BGPanoImgFile = file; });
        File.Delete(file);
        // The 30x20 blue picture is scaled to the 3x2 image: half of (1, 0.25, 0.25) plus half of
        // blue is (0.5, 0.125, 0.625), or 128, 32, 159.
        Assert.Equal(new byte[] { 128, 32, 159, 255 }, Pixel(cb, 1, 0));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(cb, 2, 0));
    }

    // Through the real FreeImage: channels come back in RGB order, rows in their order, alpha kept.
    [Theory]
    [InlineData(ToneMappingOperator.Drago03)]
    [InlineData(ToneMappingOperator.Reinhard05)]
    public void FreeImageToneMappers(ToneMappingOperator pOperator)
    {
        // The tone mappers' exact values are not asserted, only which channel is largest, brighter
        // against dimmer, and alpha.
        var cb = Update(r => { r.TMType = pOperator; r.BGType = BackgroundType.Transparent; });
        Assert.Equal(Pelvitor.Plugin.PixelFormat.Rgba8, cb.Format);
        Assert.Equal(3 * 2 * 4, cb.Buffer.Length);
        byte[] red = Pixel(cb, 0, 0), blue = Pixel(cb, 0, 1);
        Assert.True(red[0] > red[1] && red[0] > red[2], string.Join(",", red));
        Assert.True(blue[2] > blue[0] && blue[2] > blue[1], string.Join(",", blue));
        Assert.True(red[0] > Pixel(cb, 2, 0)[0]);
        // Alphas 1, 0.5 and 0 come out as 255, 128 and 0.
        Assert.Equal(new byte[] { 255, 128, 0 }, new[] { red[3], Pixel(cb, 1, 1)[3], Pixel(cb, 2, 1)[3] });
    }

    [Fact]
    public void HdrOutputKeepsTheFloats()
    {
        // With tone mapping off the floats pass through, so the output bytes read back as exactly
        // Pixels.
        var cb = Update(r => { r.TMEnabled = false; r.BGType = BackgroundType.Transparent; });
        Assert.Equal(Pelvitor.Plugin.PixelFormat.RgbaFloat, cb.Format);
        var floats = new float[Pixels.Length];
        System.Buffer.BlockCopy(cb.Buffer, 0, floats, 0, cb.Buffer.Length);
        Assert.Equal(Pixels, floats);
    }

    [Theory]
    [InlineData("ospray:Basic:StoppingCondition", "Preview")]
    [InlineData("ospray:Basic:StoppingCondition", "High")]
    [InlineData("ospray:Basic:StoppingCondition", "Unlimited")]
    [InlineData("ospray:Bg:Type", "Transparent")]
    [InlineData("ospray:Bg:Type", "Panorama")]
    [InlineData("ospray:TM:Method", "Simple")]
    [InlineData("ospray:TM:Method", "Drago")]
    [InlineData("ospray:TM:Method", "Reinhard")]
    public void ChoiceKeysRoundTrip(string pKey, string pChoice)
    {
        var r = new FakeHost().Plugin().GetRenderer();
        r.SetPropertyValue(pKey, new ChoicePropertyValue(pChoice));
        // Each choice written is read back under the same key.
        Assert.Equal(pChoice, ((ChoicePropertyValue)r.GetPropertyValue(pKey)).Key);
    }

    // A red square in the middle of the host's view camera, rendered through the render process;
    // pCopies ten times its size behind it make the render take a while.
    static Renderer FinalRenderer(TestCallback pCb, out PluginMain pPlugin, int pCopies = 0)
    {
        var host = new FakeHost();
        // A 2x2 square in the XZ plane at y=0, facing FakeCamera's default eye at (0,-5,0).
        GeVec3f a = new GeVec3f(-1, 0, -1), b = new GeVec3f(1, 0, -1), c = new GeVec3f(1, 0, 1), d = new GeVec3f(-1, 0, 1);
        var square = new GeMesh { Vertices = new[] { a, b, c, a, c, d }, Color = Color.Red };
        host.Root.Meshes.Add(square);
        var copy = new GeComponent { Meshes = { square } };
        for (int i = 1; i <= pCopies; i++)
            host.Root.Instances.Add(new GeComponentInstance { Component = copy,
                Transform = new GeMatrix(new GeVec3d(10, 0, 0), new GeVec3d(0, 1, 0), new GeVec3d(0, 0, 10), new GeVec3d(0, i * 0.001, 0)) });
        pPlugin = host.Plugin();
        var r = pPlugin.GetRenderer();
        // The renderer's camera takes the view camera's defaults.
        r.Camera.CopyFrom(host.View.Cam);
        r.Callback = pCb;
        return r;
    }

    [Fact]
    public void FinalRenderReportsProgressAndTheLastFrame()
    {
        var cb = new TestCallback();
        PluginMain p;
        var r = FinalRenderer(cb, out p);
        r.SetPropertyValue("ospray:TM:Method", new ChoicePropertyValue("Simple"));
        r.SetPropertyValue("ospray:Bg:Color", new ColorPropertyValue(Color.Blue));
        // Runs on this thread and returns when the task ends.
        r.StartRendering(8, 6);

        // 100000 is the progress reached at the end of the task.
        Assert.Equal(100000, cb.Progress[cb.Progress.Count - 1]);
        Assert.Equal(new object[] { 8, 6, Pelvitor.Plugin.PixelFormat.Rgba8 }, new object[] { cb.Width, cb.Height, cb.Format });
        // The middle pixel is the red square; the corner is the blue background.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(cb, 4, 3));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(cb, 0, 0));
        // The framebuffer is released exactly once as the task ends.
        Assert.Equal(1, cb.Released);
        Assert.Null(cb.Error);
        Assert.Null(p.GetOSPRayProcess());
    }

    // Killed while the render loop waits: the next call fails and the task ends with an error.
    [Fact]
    public void LostRenderProcessEndsTheTaskWithAnError()
    {
        var cb = new TestCallback();
        PluginMain p;
        var r = FinalRenderer(cb, out p);
        // A background thread, so a hung render cannot keep the test process alive.
        var worker = new Thread(() => r.StartRendering(8, 6)) { IsBackground = true };
        worker.Start();
        // Waits up to 30 s for the render task to start before killing the process.
        Assert.True(cb.Started.WaitOne(30000));
        p.GetOSPRayProcess().Kill();

        Assert.True(worker.Join(10000));
        Assert.True(cb.Error);
        Assert.Null(p.GetOSPRayProcess());
    }

    static void WaitFor(Func<bool> pDone)
    {
        // Up to 600 polls 50 ms apart, about 30 s, then fails if the condition still does not
        // hold.
        for (int n = 0; n < 600 && !pDone(); n++)
            Thread.Sleep(50);
        Assert.True(pDone());
    }

    // The engine starts over (its progress drops) and is paused: the task's progress holds; it
    // continues, and finishing ends the task before the render is done.
    [Fact]
    public void ProgressNeverGoesBackAndPauseContinueFinishWork()
    {
        var cb = new TestCallback();
        PluginMain p;
        // A thousand large copies at 400x300 keep the render running long enough to pause and
        // continue it.
        var r = FinalRenderer(cb, out p, 1000);
        var worker = new Thread(() => r.StartRendering(400, 300)) { IsBackground = true };
        worker.Start();
        Func<int> last = () => { lock (cb.Progress) return cb.Progress.Count == 0 ? 0 : cb.Progress[cb.Progress.Count - 1]; };
        WaitFor(() => last() >= 87500);
        IOSPRay ospray = r.GetOSPRay();
        // Restarting the engine directly drops its own progress back to the start.
        ospray.StartRendering();
        r.PauseRendering();
        int reported = last(), count = cb.Progress.Count;
        // Waits for a report made after the pause; it must repeat the last value rather than drop.
        WaitFor(() => cb.Progress.Count > count);
        Assert.Equal(reported, last());
        Assert.Equal(0f, ospray.GetRenderProgress());

        r.ContinueRendering();
        // Continuing must let the engine's own progress rise again.
        WaitFor(() => ospray.GetRenderProgress() > 0);
        r.PauseRendering();
        // Finishing while paused ends the task early, below 100000.
        r.FinishRendering();
        Assert.True(worker.Join(10000));
        Assert.True(last() < 100000);
        // The reports equal their own sorted order, so none is lower than the one before.
        Assert.Equal(cb.Progress.OrderBy(v => v), cb.Progress);
        // Finishing is not an error: Error stays null and the buffer is released once.
        Assert.Equal(new object[] { 400, 300, 1, null }, new object[] { cb.Width, cb.Height, cb.Released, cb.Error });
        Assert.Null(p.GetOSPRayProcess());
    }
}

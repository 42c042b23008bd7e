using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using pelvitor.ospray;
using Xunit;

public class ProcessTests
{
    // The plug-in starts the render process beside it, renders a triangle there and ends it.
    [Fact]
    public void StartsRendersAndExitsTheRenderProcess()
    {
        var plugin = new FakeHost().Plugin();
        var ospray = plugin.CreateProcessAndExporter().GetOSPRay();
        var process = plugin.GetOSPRayProcess();

        long red = ospray.CreateColorMaterial(new Vector3f(1, 0, 0));
        long mesh = ospray.CreateMesh(new float[] { 9, 0, -1, 11, 0, -1, 10, 0, 1 }, null, null, new uint[] { 0, 1, 2 }, red);
        ospray.CreateMeshInstances(new[] { mesh }, new[] { 0L }, new[] { new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -10, 0, 0, 1 } });
        ospray.SetCamera(new Vector3f(0, -5, 0), new Vector3f(0, 1, 0), new Vector3f(0, 0, 1), new CameraParams { Type = CameraType.Perspective, Fov = 60 });
        ospray.SetRenderResolution(8, 6);
        Assert.True(ospray.StartRendering());
        while (ospray.GetRenderProgress() < 1)
            Thread.Sleep(10);
        var image = ospray.GetRenderImage();
        var pixels = File.ReadAllBytes(image.Name);
        Func<int, int, int, float> at = (x, y, c) => BitConverter.ToSingle(pixels, ((y * 8 + x) * 4 + c) * 4);

        Assert.Equal(new object[] { 8u, 6u, PixelFormat.RGBA32F, 8 * 6 * 16 }, new object[] { image.Width, image.Height, image.Format, pixels.Length });
        Assert.Equal(new[] { 1f, 0f, 0f, 1f }, new[] { at(4, 3, 0), at(4, 3, 1), at(4, 3, 2), at(4, 3, 3) });
        Assert.Equal(0f, at(0, 0, 3));

        plugin.ExitOSPRayProcess();
        Assert.True(process.HasExited);
        Assert.Null(plugin.GetOSPRayProcess());
    }

    // A second start while the render process runs is refused with a message (the test closes it) and leaves it running.
    [Fact]
    public void ASecondStartLeavesTheRunningProcess()
    {
        var plugin = new FakeHost().Plugin();
        plugin.CreateProcessAndExporter();
        var process = plugin.GetOSPRayProcess();
        var closer = Task.Run(() => FakeHost.CloseMessage(""));
        Assert.Null(plugin.CreateProcessAndExporter());
        Assert.True(closer.Result);
        Assert.False(process.HasExited);
        Assert.Same(process, plugin.GetOSPRayProcess());
        plugin.ExitOSPRayProcess();
    }

    // A render process that died is not asked to exit: a call to it would wait a minute for its timeout.
    [Fact]
    public void EndsALostRenderProcessWithoutWaiting()
    {
        var plugin = new FakeHost().Plugin();
        plugin.CreateProcessAndExporter();
        plugin.GetOSPRayProcess().Kill();
        plugin.GetOSPRayProcess().WaitForExit();

        var watch = Stopwatch.StartNew();
        plugin.ExitOSPRayProcess();
        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 10);
        Assert.Null(plugin.GetOSPRayProcess());
    }
}

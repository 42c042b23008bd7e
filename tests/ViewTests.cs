using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Pelvitor.Plugin;
using pelvitor.ospray;
using Xunit;

public class ViewTests
{
    const string Start = "pelvitor::brametra::ospray::StartRendering", Stop = "pelvitor::brametra::ospray::StopRendering";

    // A red square facing the view's camera, over the middle of the view, and a light.
    static FakeHost Scene()
    {
        var host = new FakeHost();
        GeVec3f a = new GeVec3f(-1, 0, -1), b = new GeVec3f(1, 0, -1), c = new GeVec3f(1, 0, 1), d = new GeVec3f(-1, 0, 1);
        host.Root.Meshes.Add(new GeMesh { Vertices = new[] { a, b, c, a, c, d }, Material = "m", Color = Color.Gray });
        host.Materials["m"] = new DbMaterial { Id = "m", DiffuseColor = Color.Red };
        host.Lights.Add(new FakeLight());
        return host;
    }

    // Waits until the view's middle pixel (RGBA bytes) passes the test.
    static void WaitForMiddle(FakeHost pHost, Func<byte[], bool> pTest)
    {
        Func<bool> done = () =>
        {
            byte[] image = pHost.View.Image;
            if (image == null) return false;
            int i = ((pHost.View.Height / 2) * pHost.View.Width + pHost.View.Width / 2) * 4;
            return pTest(new[] { image[i], image[i + 1], image[i + 2] });
        };
        for (int n = 0; n < 150 && !done(); n++)
            Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void RendersInTheViewFollowsChangesAndStops()
    {
        FakeHost host = Scene();
        PluginMain p = host.Plugin();
        p.PelvitorAction(Start, "");
        p.PelvitorAction(Start, "");
        Process process = p.GetOSPRayProcess();
        try
        {
            Assert.Equal(1, host.View.Overlays);
            IChangeListener listener = Assert.Single(host.Listeners);
            WaitForMiddle(host, c => c[0] > c[2] + 100);

            host.Materials["m"].DiffuseColor = Color.Blue;
            listener.MaterialChanged("m");
            WaitForMiddle(host, c => c[2] > c[0] + 100);

            listener.LightsChanged();
            ((FakeCamera)host.View.Cam).Eye = new GeVec3d(50, -5, 0);
            ((FakeCamera)host.View.Cam).Target = new GeVec3d(50, 0, 0);
            listener.CameraChanged();
            WaitForMiddle(host, c => c[0] == c[2]);
        }
        finally
        {
            p.PelvitorAction(Stop, "");
        }
        Assert.Equal(0, host.View.Overlays);
        Assert.Empty(host.Listeners);
        Assert.True(process.WaitForExit(5000));
    }

    // The render process ends during a render in view: the image update timer takes it as lost, the render in
    // view cleans up and tells the user (the test closes the message), and a new start renders again.
    [Fact]
    public void LostRenderProcessEndsTheRenderInView()
    {
        FakeHost host = Scene();
        PluginMain p = host.Plugin();
        p.PelvitorAction(Start, "");
        p.GetOSPRayProcess().Kill();
        Assert.True(FakeHost.CloseMessage("OSPRay"));
        Assert.Equal(0, host.View.Overlays);
        Assert.Empty(host.Listeners);
        Assert.Null(p.GetOSPRayProcess());

        p.PelvitorAction(Start, "");
        Assert.Equal(1, host.View.Overlays);
        p.PelvitorAction(Stop, "");
    }

    [Fact]
    public void StopWithoutStartDoesNothing()
    {
        FakeHost host = Scene();
        host.Plugin().PelvitorAction(Stop, "");
        Assert.Equal(0, host.View.Overlays);
    }
}

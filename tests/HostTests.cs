using System;
using System.IO;
using PelvitorHost;
using Xunit;

public class HostTests
{
    // The host stand-in's own wiring, without its window: the sample scene, then the plug-in's start and end.
    [Fact]
    public void HostStartsAndFinalizesThePluginOnTheSampleScene()
    {
        var host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", "scene.json"), null);
        host.Start();
        Assert.Equal(5, host.Actions.Count);
        Assert.Same(host.Plugin.GetRenderer(), Assert.Single(host.Renderers));
        host.Stop();
        Assert.Empty(host.Renderers);
    }
}

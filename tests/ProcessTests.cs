using pelvitor.ospray;
using Xunit;

public class ProcessTests
{
    [Fact]
    public void StartsConnectsAndExitsTheRenderProcess()
    {
        var plugin = new FakeHost().Plugin();
        var exporter = plugin.CreateProcessAndExporter();
        var process = plugin.GetOSPRayProcess();
        Assert.True(exporter.GetOSPRay().Ping());
        plugin.ExitOSPRayProcess();
        Assert.True(process.HasExited);
    }
}

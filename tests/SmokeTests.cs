/*
 * Checks the plug-in's name string on a plug-in made without a host.
 */
using Xunit;

public class SmokeTests
{
    [Fact]
    public void IdentityStrings()
    {
        var p = new pelvitor.ospray.PluginMain();
        Assert.Equal("pelvitor_brametra_ospray", p.PelvitorGetName());
    }
}

/*
 * Tests the renderer settings that are reached through string keys: clamping to ranges, disabling
 * dependent settings, resetting, and the settings window. Each test builds a fresh renderer
 * through a new FakeHost plug-in. Number and Read convert between doubles and typed property
 * values. The window test opens the form through a plug-in action and finds each control by using
 * its property key as its name.
 */
using System.Linq;
using System.Windows.Forms;
using Pelvitor.Plugin;
using pelvitor.ospray;
using Xunit;

public class SettingsTests
{
    static Renderer NewRenderer() { return new FakeHost().Plugin().GetRenderer(); }

    static PropertyValue Number(string pKey, double pValue)
    {
        // RayDepth is the only integer key here. Every other key gets a DoublePropertyValue, and
        // 200.0 becomes IntPropertyValue(200).
        return pKey == "ospray:Basic:RayDepth" ? (PropertyValue)new IntPropertyValue((int)pValue) : new DoublePropertyValue(pValue);
    }

    static double Read(Renderer pRenderer, string pKey)
    {
        PropertyValue v = pRenderer.GetPropertyValue(pKey);
        // Any value that is neither an int nor a double throws InvalidCastException at this cast.
        return v is IntPropertyValue i ? i.Value : ((DoublePropertyValue)v).Value;
    }

    /// <summary>
    /// The rows show the limits: azimuth between -360 and 360, altitude at most 90, sun power at
    /// least 0, ray depth between 1 and 100, and line width factor at least 0.01.
    /// </summary>
    [Theory]
    [InlineData("ospray:Azimuth", 450, 360)]
    [InlineData("ospray:Azimuth", -450, -360)]
    [InlineData("ospray:Altitude", 100, 90)]
    [InlineData("ospray:SunPower", -2, 0)]
    [InlineData("ospray:Basic:RayDepth", 0, 1)]
    [InlineData("ospray:Basic:RayDepth", 200, 100)]
    [InlineData("ospray:Lines:WidthFactor", 0, 0.01)]
    public void ValuesOutsideTheirRangeAreClamped(string pKey, double pValue, double pExpected)
    {
        Renderer r = NewRenderer();
        r.SetPropertyValue(pKey, Number(pKey, pValue));
        Assert.Equal(pExpected, Read(r, pKey));
    }

    /// <summary>
    /// With HDR output off, the Reinhard contrast is disabled while the Drago gamma is not, so a
    /// setting can depend on the chosen tone-mapping method as well as on HDR.
    /// </summary>
    [Theory]
    [InlineData("ospray:SunEnabled", false, "ospray:SunColor", true)]
    [InlineData("ospray:SunEnabled", true, "ospray:Azimuth", false)]
    [InlineData("ospray:Light:HDRI:Enabled", false, "ospray:Light:HDRI:Power", true)]
    [InlineData("ospray:Output:HDR", true, "ospray:TM", true)]
    [InlineData("ospray:Output:HDR", false, "ospray:TM", false)]
    [InlineData("ospray:Output:HDR", false, "ospray:TM:ReinhardContrast", true)]
    [InlineData("ospray:Output:HDR", false, "ospray:TM:DragoGamma", false)]
    [InlineData("ospray:Output:HDR", false, "ospray:Bg:Pano", true)]
    public void DependentSettingsAreDisabled(string pSetKey, bool pValue, string pKey, bool pDisabled)
    {
        Renderer r = NewRenderer();
        r.SetPropertyValue(pSetKey, new BoolPropertyValue(pValue));
        // Anything not disabled must be exactly Default, not some other state.
        Assert.Equal(pDisabled ? PropertyState.Disabled : PropertyState.Default, r.GetPropertyState(pKey));
    }

    [Fact]
    public void HdrOutputIsToneMappingOffAndResetRestoresDefaults()
    {
        Renderer r = NewRenderer();
        r.SetPropertyValue("ospray:Output:HDR", new BoolPropertyValue(true));
        r.SetPropertyValue("ospray:Azimuth", new DoublePropertyValue(10));
        // HDR output turns tone mapping off even though TM was never set directly.
        Assert.False(r.TMEnabled);
        r.ResetSettings();
        Assert.False(((BoolPropertyValue)r.GetPropertyValue("ospray:Output:HDR")).Value);
        // Reset brings the azimuth from 10 back to 180 and switches HDR back off.
        Assert.Equal(180, Read(r, "ospray:Azimuth"));
    }

    [Fact]
    public void ShowSettingsOpensOneWindowThatEditsTheRenderer()
    {
        PluginMain p = new FakeHost().Plugin();
        p.PelvitorAction("pelvitor::brametra::ospray::ShowSettings", "");
        p.PelvitorAction("pelvitor::brametra::ospray::ShowSettings", "");
        // Single throws unless exactly one window is open, so the second action must not open
        // another one.
        SettingsForm form = Application.OpenForms.OfType<SettingsForm>().Single();
        try
        {
            Renderer r = p.GetRenderer();
            // The search includes nested controls, and Single requires exactly one control with
            // that key.
            T Find<T>(string pKey) where T : Control { return (T)form.Controls.Find(pKey, true).Single(); }

            Find<NumericUpDown>("ospray:Azimuth").Value = 450;
            Assert.Equal(360, Find<NumericUpDown>("ospray:Azimuth").Value);
            // The value 450 is clamped to 360 both in the box and in the renderer.
            Assert.Equal(360, r.SunAzimuth);

            Assert.False(Find<Button>("ospray:SunColor").Enabled);
            Find<CheckBox>("ospray:SunEnabled").Checked = true;
            Assert.True(Find<Button>("ospray:SunColor").Enabled);

            // The combo item "Reinhard" maps to Reinhard05, which enables its contrast box.
            Find<ComboBox>("ospray:TM:Method").SelectedItem = "Reinhard";
            Assert.Equal(ToneMappingOperator.Reinhard05, r.TMType);
            Assert.True(Find<NumericUpDown>("ospray:TM:ReinhardContrast").Enabled);

            Find<CheckBox>("ospray:Output:HDR").Checked = true;
            Assert.False(Find<ComboBox>("ospray:TM:Method").Enabled);

            // The Reset button is found by its text among the direct children of the form's first
            // control.
            form.Controls[0].Controls.OfType<Button>().Single(b => b.Text == "Reset").PerformClick();
            Assert.False(Find<CheckBox>("ospray:SunEnabled").Checked);
            Assert.Equal(180, Find<NumericUpDown>("ospray:Azimuth").Value);
        }
        finally
        {
            // The form is closed even after a failed assertion, so the OpenForms check in a later
            // test still finds exactly one window.
            form.Close();
        }
    }
}

// Stand-in for the host's renderer interface, its callback and the settings values.
using System.Drawing;

namespace Pelvitor.Plugin
{
    public enum PixelFormat { Rgb8, Rgba8, Gray8, RgbFloat, RgbaFloat }
    public enum PropertyState { Default, Disabled }

    public interface IRenderer
    {
        string Name { get; }
        string Description { get; }
        ICamera Camera { get; }
        IRenderCallback Callback { get; set; }
        void StartRendering(int pWidth, int pHeight);
        void PauseRendering();
        void ContinueRendering();
        void FinishRendering();
        PropertyValue GetPropertyValue(string pKey);
        void SetPropertyValue(string pKey, PropertyValue pValue);
        PropertyState GetPropertyState(string pKey);
        void ResetSettings();
    }

    public interface IRenderCallback
    {
        void SetFramebuffer(byte[] pBuffer, int pWidth, int pHeight, PixelFormat pFormat);
        void FinishedRendering(bool pError);
        void StartRenderTask(int pNumSteps, int pTask, int pTaskCount);
        void UpdateTaskProgress(int pStep);
    }

    // A setting the renderer offers: its key and label.
    public interface IProperty
    {
        string Key { get; }
        string Label { get; }
    }

    public abstract class PropertyValue { }

    public class BoolPropertyValue : PropertyValue { public bool Value; public BoolPropertyValue(bool pValue) { Value = pValue; } }
    public class IntPropertyValue : PropertyValue { public int Value; public IntPropertyValue(int pValue) { Value = pValue; } }
    public class DoublePropertyValue : PropertyValue { public double Value; public DoublePropertyValue(double pValue) { Value = pValue; } }
    public class StringPropertyValue : PropertyValue { public string Value; public StringPropertyValue(string pValue) { Value = pValue; } }
    public class ColorPropertyValue : PropertyValue { public Color Value; public ColorPropertyValue(Color pValue) { Value = pValue; } }
    public class ChoicePropertyValue : PropertyValue { public string Key; public ChoicePropertyValue(string pKey) { Key = pKey; } }
}

// Stand-in for the host's plug-in API: the base class the host loads and the managers it hands in.
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Pelvitor.Plugin
{
    public abstract class Plugin
    {
        public abstract string PelvitorGetGlobalIdentifier();
        public abstract string PelvitorGetName();
        public abstract string PelvitorGetVendor();
        public abstract string PelvitorGetDescription();
        public abstract string PelvitorGetVersion();
        public abstract bool PelvitorInitialize(string pPluginPath);
        public abstract void PelvitorFinalize();
        public abstract void PelvitorAction(string pActionKey, string pArguments);

        // Set by the host before PelvitorInitialize.
        public IActionManager PelvitorActions { get; set; }
        public IRenderManager PelvitorRender { get; set; }
        public IAppManager PelvitorApp { get; set; }
        public ICameraManager PelvitorCameras { get; set; }
        public IDocumentManager PelvitorDocument { get; set; }
        public IGeometryManager PelvitorGeometry { get; set; }
        public ILightManager PelvitorLights { get; set; }
        public IMaterialManager PelvitorMaterials { get; set; }
        public IUtilities PelvitorUtils { get; set; }
        public IViewManager PelvitorViews { get; set; }

        // Runs the callback on the host's UI thread; pWait blocks until it has run.
        public void Invoke(SendOrPostCallback pCallback, object pState, bool pWait)
        {
            var context = PelvitorApp.UIContext;
            if (pWait) context.Send(pCallback, pState);
            else context.Post(pCallback, pState);
        }
    }

    public interface IActionManager { void RegisterAction(string pActionKey); }

    public interface IRenderManager
    {
        void RegisterRenderer(IRenderer pRenderer);
        void UnregisterRenderer(IRenderer pRenderer);
    }

    public interface IAppManager
    {
        void BeginShowOperationDelay();
        void EndShowOperationDelay();
        IWin32Window GetMainWindow();
        SynchronizationContext UIContext { get; }
        void AddChangeListener(IChangeListener pListener);
        void RemoveChangeListener(IChangeListener pListener);
    }

    // Notices of scene changes the host sends to registered listeners.
    public interface IChangeListener
    {
        void CameraChanged();
        void LightsChanged();
        void MaterialChanged(string pName);
    }

    public interface ICameraManager { }

    public interface IGeometryManager { GeComponent GetRootComponent(); }

    public interface IDocumentManager { LengthUnit DocumentLengthUnit { get; } }

    public interface ILightManager
    {
        double AmbientIntensity { get; }
        List<ILight> GetAllLights();
    }

    public interface IMaterialManager { DbMaterial GetMaterial(string pName); }

    public interface IUtilities { double convertLengthUnit(double pValue, LengthUnit pFrom, LengthUnit pTo); }

    public interface IViewManager
    {
        int SelectedView { get; }
        IView getView(int pIndex);
    }

    public interface IView
    {
        ICamera AssignedCameraEntity { get; }
        ICamera Camera { get; }
        int Width { get; }
        int Height { get; }
        pelvitor.gui.IRenderOverlay AddRenderOverlay();
        void RemoveRenderOverlay(pelvitor.gui.IRenderOverlay pOverlay);
    }
}

namespace pelvitor.gui
{
    // An image the host draws over a view.
    public interface IRenderOverlay
    {
        void SetImage(byte[] pData, int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat);
    }
}

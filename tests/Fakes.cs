// Test doubles shared by the tests: a host with a scene in memory, and an IOSPRay that records its calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelvitor.Plugin;
using pelvitor.gui;
using pelvitor.ospray;

/// <summary>
/// One object plays every host manager the plug-in asks for, so all its calls reach the same
/// in-memory scene, materials, lights and view.
/// </summary>
class FakeHost : IActionManager, IRenderManager, IAppManager, ICameraManager, IGeometryManager, IDocumentManager,
    ILightManager, IMaterialManager, IUtilities, IViewManager
{
    public readonly List<string> Actions = new List<string>();
    public readonly List<IRenderer> Renderers = new List<IRenderer>();
    public readonly List<IChangeListener> Listeners = new List<IChangeListener>();
    public GeComponent Root = new GeComponent();
    public Dictionary<string, DbMaterial> Materials = new Dictionary<string, DbMaterial>();
    public List<ILight> Lights = new List<ILight>();
    public FakeView View = new FakeView();
    public double Ambient = 0.5;
    /// <summary>
    /// Begin and End of the operation delay move this counter up and down; a balanced run leaves it
    /// where it started.
    /// </summary>
    public int OperationDelay;

    // A plug-in wired to this host as the host wires it; Invoke runs callbacks at once.
    public PluginMain Plugin(string pPath = null)
    {
        var p = new PluginMain
        {
            PelvitorActions = this, PelvitorRender = this, PelvitorApp = this, PelvitorCameras = this,
            PelvitorDocument = this, PelvitorGeometry = this, PelvitorLights = this, PelvitorMaterials = this,
            PelvitorUtils = this, PelvitorViews = this,
        };
        // Without a path the plug-in starts from the test assembly's folder.
        p.PelvitorInitialize(pPath ?? AppDomain.CurrentDomain.BaseDirectory);
        return p;
    }

    public void RegisterAction(string pActionKey) { Actions.Add(pActionKey); }
    public void RegisterRenderer(IRenderer pRenderer) { Renderers.Add(pRenderer); }
    public void UnregisterRenderer(IRenderer pRenderer) { Renderers.Remove(pRenderer); }
    public void BeginShowOperationDelay() { OperationDelay++; }
    public void EndShowOperationDelay() { OperationDelay--; }
    public IWin32Window GetMainWindow() { return null; }
    /// <summary>
    /// Callbacks posted to the UI context run at once on the calling thread.
    /// </summary>
    public SynchronizationContext UIContext { get; } = new ImmediateContext();
    public void AddChangeListener(IChangeListener pListener) { Listeners.Add(pListener); }
    public void RemoveChangeListener(IChangeListener pListener) { Listeners.Remove(pListener); }
    public GeComponent GetRootComponent() { return Root; }
    public LengthUnit DocumentLengthUnit { get { return LengthUnit.Millimeter; } }
    public double AmbientIntensity { get { return Ambient; } }
    public List<ILight> GetAllLights() { return Lights; }
    /// <summary>
    /// A null or unknown name gives null rather than throwing.
    /// </summary>
    public DbMaterial GetMaterial(string pName) { DbMaterial m; return pName != null && Materials.TryGetValue(pName, out m) ? m : null; }
    public double convertLengthUnit(double pValue, LengthUnit pFrom, LengthUnit pTo)
    {
        // Only identity and millimetres to metres are supported, e.g. 1000 mm gives 1 m; any other
        // pair throws NotSupportedException.
        return pFrom == pTo ? pValue : pFrom == LengthUnit.Millimeter && pTo == LengthUnit.Meter ? pValue / 1000.0 : throw new NotSupportedException();
    }
    public int SelectedView { get { return 0; } }
    /// <summary>
    /// Only view 0 exists, and it is the selected one.
    /// </summary>
    public IView getView(int pIndex) { return pIndex == 0 ? View : null; }

    // Closes the message box with this caption once it shows (MessageBox.Show is modal); false if none shows in 10 s.
    public static bool CloseMessage(string pCaption)
    {
        Form box = null;
        // Polls up to 100 times with 100 ms pauses, about 10 s in all.
        for (int n = 0; n < 100 && box == null; n++, Thread.Sleep(100))
            box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == pCaption);
        // Close is invoked on the form's own thread, since the box runs its modal loop on the
        // thread that showed it.
        box?.Invoke((Action)box.Close);
        return box != null;
    }

    class ImmediateContext : SynchronizationContext
    {
        /// <summary>
        /// Unlike the base SynchronizationContext, which queues Post to the thread pool, both calls
        /// run the callback at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { d(state); }
        public override void Send(SendOrPostCallback d, object state) { d(state); }
    }
}

class FakeView : IView, IRenderOverlay
{
    /// <summary>
    /// Cam is the view's own camera; AssignedCameraEntity stays null until a test sets it.
    /// </summary>
    public ICamera Cam = new FakeCamera();
    public ICamera AssignedCameraEntity { get; set; }
    public ICamera Camera { get { return Cam; } }
    public int Width { get; set; } = 32;
    public int Height { get; set; } = 24;
    public int Overlays;
    public byte[] Image;
    /// <summary>
    /// The view is its own overlay; Overlays counts adds minus removes.
    /// </summary>
    public IRenderOverlay AddRenderOverlay() { Overlays++; return this; }
    public void RemoveRenderOverlay(IRenderOverlay pOverlay) { Overlays--; }
    /// <summary>
    /// Only the data is kept; size and format are dropped.
    /// </summary>
    public void SetImage(byte[] pData, int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat) { Image = pData; }
}

class FakeCamera : ICamera
{
    public CameraProjection Projection { get; set; } = CameraProjection.Perspective;
    public double Fov { get; set; } = 60;
    public double YMag { get; set; } = 1;
    public bool DofEnabled { get; set; }
    public double DofDistance { get; set; }
    public double DofAperture { get; set; }
    /// <summary>
    /// The eye sits 5 units down -Y from the origin, looking at it with +Z up.
    /// </summary>
    public GeVec3d Eye = new GeVec3d(0, -5, 0), Target = new GeVec3d(0, 0, 0), Up = new GeVec3d(0, 0, 1);
    public void GetLookAt(out GeVec3d pEye, out GeVec3d pTarget, out GeVec3d pUp) { pEye = Eye; pTarget = Target; pUp = Up; }
    public void SetLookAt(GeVec3d pEye, GeVec3d pTarget, GeVec3d pUp) { Eye = pEye; Target = pTarget; Up = pUp; }
    /// <summary>
    /// Only reading this camera is supported; copying into it throws.
    /// </summary>
    public void CopyFrom(ICamera pOther) { throw new NotSupportedException(); }
}

class FakeLight : ILight
{
    public string Name { get; set; } = "light";
    public Pelvitor.Plugin.LightType Type { get; set; }
    public bool On { get; set; } = true;
    public Color Color { get; set; } = Color.White;
    public double Intensity { get; set; } = 1;
    public GeVec3d Position { get; set; }
    public GeVec3d Direction { get; set; } = new GeVec3d(0, 0, -1);
    public double OpeningAngle { get; set; } = 30;
    public double PenumbraAngle { get; set; } = 5;
}

// Records what the plug-in sends; ids count up from 1.
class RecordingOSPRay : IOSPRay
{
    public readonly List<string> Calls = new List<string>();
    /// <summary>
    /// Maps each id to the argument it was created from; key 0 is left for SetCamera.
    /// </summary>
    public readonly Dictionary<long, object> Created = new Dictionary<long, object>();
    public long[] InstanceMeshes, InstanceMaterials;
    public float[][] InstanceTransforms;
    public ImageBuffer Image;
    long mNextId = 1;

    /// <summary>
    /// Records the call, stores the item under the next id and returns that id before counting up.
    /// </summary>
    long Add(string pCall, object pItem) { Calls.Add(pCall); Created[mNextId] = pItem; return mNextId++; }

    public bool Ping() { return true; }
    public bool Init() { Calls.Add("Init"); return true; }
    public void Exit() { Calls.Add("Exit"); }
    public bool NewScene() { Calls.Add("NewScene"); return true; }
    public void SetRenderResolution(int pWidth, int pHeight) { Calls.Add("SetRenderResolution " + pWidth + "x" + pHeight); }
    public void SetRenderSettings(RenderSettings pSettings) { Calls.Add("SetRenderSettings"); }
    /// <summary>
    /// Mesh, colour material, material and texture calls lock the recorder because the exporter's
    /// mesh workers make them from several threads.
    /// </summary>
    public long CreateMesh(float[] pVertices, float[] pNormals, float[] pTexCoords, uint[] pIndices, long pMaterial)
    { lock (this) return Add("CreateMesh", Tuple.Create(pVertices, pNormals, pTexCoords, pIndices, pMaterial)); }
    public bool CreateMeshInstance(long pMesh, long pMaterial, float[] pTransform) { Calls.Add("CreateMeshInstance"); return true; }
    public void CreateMeshInstances(long[] pMeshes, long[] pMaterials, float[][] pTransforms)
    { Calls.Add("CreateMeshInstances"); InstanceMeshes = pMeshes; InstanceMaterials = pMaterials; InstanceTransforms = pTransforms; }
    public long CreateStreamLines(float[] pVertices, long pMaterial, float pRadius) { return Add("CreateStreamLines", Tuple.Create(pVertices, pMaterial, pRadius)); }
    public long CreateColorMaterial(Vector3f pColor) { lock (this) return Add("CreateColorMaterial", pColor); }
    public long CreateMaterial(Material pMaterial) { lock (this) return Add("CreateMaterial", pMaterial); }
    /// <summary>
    /// Replaces the stored material under its existing id.
    /// </summary>
    public void UpdateMaterial(long pMatId, Material pMaterial) { Calls.Add("UpdateMaterial " + pMatId); Created[pMatId] = pMaterial; }
    public long CreateTexture(ImageBuffer pImage) { lock (this) return Add("CreateTexture", pImage); }
    public long CreateLight(Light pLight) { return Add("CreateLight", pLight); }
    public void UpdateLight(long pLightId, Light pLight) { Calls.Add("UpdateLight " + pLightId); Created[pLightId] = pLight; }
    /// <summary>
    /// Erasing removes the light from Created, so later type queries no longer see it.
    /// </summary>
    public void EraseLight(long pLightId) { Calls.Add("EraseLight " + pLightId); Created.Remove(pLightId); }
    public void SetCamera(Vector3f pPos, Vector3f pDir, Vector3f pUp, CameraParams pParams)
    { Calls.Add("SetCamera"); Created[0] = Tuple.Create(pPos, pDir, pUp, pParams); }
    public bool StartRendering() { Calls.Add("StartRendering"); return true; }
    public void PauseRendering() { Calls.Add("PauseRendering"); }
    public void ContinueRendering() { Calls.Add("ContinueRendering"); }
    public void StopRendering() { Calls.Add("StopRendering"); }
    /// <summary>
    /// Returns whatever the test put in Image; progress always reads 0.
    /// </summary>
    public ImageBuffer GetRenderImage() { return Image; }
    public float GetRenderProgress() { return 0; }
    public void SaveCurrentImage(string pName) { Calls.Add("SaveCurrentImage " + pName); }
}

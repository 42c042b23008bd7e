// Stands in for the host's plug-in side: the managers it hands a plug-in over the loaded scene, and the plug-in's start and end.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Pelvitor.Plugin;
using pelvitor.gui;
using pelvitor.ospray;

namespace PelvitorHost
{
	public class Host : IActionManager, IRenderManager, IAppManager, ICameraManager, IGeometryManager, IDocumentManager,
		ILightManager, IMaterialManager, IUtilities, IViewManager
	{
		public readonly List<string> Actions = new List<string>();
		public readonly List<IRenderer> Renderers = new List<IRenderer>();
		public readonly List<IChangeListener> Listeners = new List<IChangeListener>();
		public readonly HostView View;
		public Scene Scene;
		public PluginMain Plugin;
		private readonly string mSceneFile;
		private readonly Control mWindow;

		// pWindow is the main window (null without one); the UI context is the one current on the calling thread.
		public Host(string pSceneFile, Control pWindow)
		{
			mSceneFile = pSceneFile;
			mWindow = pWindow;
			UIContext = SynchronizationContext.Current ?? new SynchronizationContext();
			Scene = Scene.Load(pSceneFile);
			View = new HostView(this);
		}

		// Creates the plug-in, hands it the managers and initializes it with its own folder.
		public void Start()
		{
			Plugin = new PluginMain {
				PelvitorActions = this, PelvitorRender = this, PelvitorApp = this, PelvitorCameras = this,
				PelvitorDocument = this, PelvitorGeometry = this, PelvitorLights = this, PelvitorMaterials = this,
				PelvitorUtils = this, PelvitorViews = this,
			};
			Plugin.PelvitorInitialize(Path.GetDirectoryName(typeof(PluginMain).Assembly.Location));
		}

		public void Stop()
		{
			Plugin.PelvitorFinalize();
		}

		// Re-reads the scene file and tells the listeners that lights, each material and the camera changed.
		public void Reload()
		{
			Scene = Scene.Load(mSceneFile);
			foreach (var listener in Listeners.ToArray()) {
				listener.LightsChanged();
				foreach (var material in Scene.Materials)
					listener.MaterialChanged(material.Id);
				listener.CameraChanged();
			}
			View.Repaint();
		}

		public void RegisterAction(string pActionKey) { Actions.Add(pActionKey); }
		public void RegisterRenderer(IRenderer pRenderer) { Renderers.Add(pRenderer); }
		public void UnregisterRenderer(IRenderer pRenderer) { Renderers.Remove(pRenderer); }

		public void BeginShowOperationDelay() { SetWaitCursor(true); }
		public void EndShowOperationDelay() { SetWaitCursor(false); }

		private void SetWaitCursor(bool pOn)
		{
			if (mWindow != null)
				UIContext.Post(s => mWindow.UseWaitCursor = pOn, null);
		}

		public IWin32Window GetMainWindow() { return mWindow; }
		public SynchronizationContext UIContext { get; }
		public void AddChangeListener(IChangeListener pListener) { Listeners.Add(pListener); }
		public void RemoveChangeListener(IChangeListener pListener) { Listeners.Remove(pListener); }
		public GeComponent GetRootComponent() { return Scene.Root; }
		public LengthUnit DocumentLengthUnit { get { return Scene.LengthUnit; } }
		public double AmbientIntensity { get { return Scene.Ambient; } }
		public List<ILight> GetAllLights() { return new List<ILight>(Scene.Lights); }
		public DbMaterial GetMaterial(string pName) { return Scene.Materials.Find(m => m.Id == pName); }

		public double convertLengthUnit(double pValue, LengthUnit pFrom, LengthUnit pTo)
		{
			return pValue * Meters(pFrom) / Meters(pTo);
		}

		private static double Meters(LengthUnit pUnit)
		{
			switch (pUnit) {
				case LengthUnit.Millimeter: return 0.001;
				case LengthUnit.Centimeter: return 0.01;
				case LengthUnit.Inch: return 0.0254;
				case LengthUnit.Foot: return 0.3048;
				default: return 1;
			}
		}

		public int SelectedView { get { return 0; } }
		public IView getView(int pIndex) { return pIndex == 0 ? View : null; }
	}

	// The host's one view: its camera is the scene's; an overlay shows the image last set on it.
	public class HostView : IView, IRenderOverlay
	{
		private readonly Host mHost;
		public byte[] OverlayData;
		public int OverlayWidth, OverlayHeight;
		public Pelvitor.Plugin.PixelFormat OverlayFormat;
		public bool HasOverlay;
		public event Action Changed;

		public HostView(Host pHost) { mHost = pHost; }

		public ICamera AssignedCameraEntity { get { return null; } }
		public ICamera Camera { get { return mHost.Scene.Camera; } }
		public int Width { get; set; } = 640;
		public int Height { get; set; } = 480;

		public IRenderOverlay AddRenderOverlay()
		{
			HasOverlay = true;
			return this;
		}

		public void RemoveRenderOverlay(IRenderOverlay pOverlay)
		{
			HasOverlay = false;
			OverlayData = null;
			Repaint();
		}

		public void SetImage(byte[] pData, int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat)
		{
			OverlayData = pData;
			OverlayWidth = pWidth;
			OverlayHeight = pHeight;
			OverlayFormat = pFormat;
			Repaint();
		}

		public void Repaint() { Changed?.Invoke(); }

		// A bitmap of a buffer of rows top to bottom: Rgba8 bytes, or RgbaFloat clamped to bytes.
		public static Bitmap ToBitmap(byte[] pData, int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat)
		{
			var bgra = new byte[pWidth * pHeight * 4];
			for (int i = 0; i < bgra.Length; i++) {
				int c = i % 2 == 0 ? i ^ 2 : i;
				bgra[i] = pFormat == Pelvitor.Plugin.PixelFormat.RgbaFloat
					? (byte)(Math.Min(Math.Max(BitConverter.ToSingle(pData, c * 4), 0f), 1f) * 255f + 0.5f)
					: pData[c];
			}
			var bitmap = new Bitmap(pWidth, pHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			var bits = bitmap.LockBits(new Rectangle(0, 0, pWidth, pHeight), ImageLockMode.WriteOnly, bitmap.PixelFormat);
			Marshal.Copy(bgra, 0, bits.Scan0, bgra.Length);
			bitmap.UnlockBits(bits);
			return bitmap;
		}
	}
}

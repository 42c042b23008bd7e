using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.Threading;
using Pelvitor.Plugin;
using pelvitor.gui;

namespace pelvitor.ospray
{
	/// <summary>
	/// Render callback implementation.
	/// </summary>
	partial class RenderInView : IRenderCallback
	{
		/// <summary>
		/// Last instance built; the static timer handlers reach the plugin through it, so at most
		/// one instance is expected at a time.
		/// </summary>
		private static RenderInView sInstance;
		
		private PluginMain mMain;
		private Renderer mRenderer;
		private System.Timers.Timer mCommitChangesTimer;
		private System.Timers.Timer mLockCameraTimer;
		private byte[] mFramebuffer;
		private byte[] mLatestImageData;
		private int mLatestImageWidth;
		private int mLatestImageHeight;
		private IRenderOverlay mRenderOverlay;
		private ChangeListener mChangeListener;
		private IView mActiveView;
		private Boolean mShowOverlayOnNextUpdate;
		/// <summary>
		/// Set only by the lock-camera timer, which edits restart, so the lock returns only after
		/// the scene has been quiet for a full timer interval.
		/// </summary>
		private Boolean mCameraLocked;  /// Indicates whether the plugin currently has a UI lock on the Pelvitor camera.
		private GeVec2d mAreaMin;
		private GeVec2d mAreaMax;
		
		public unsafe RenderInView (PluginMain pMain, Renderer pRenderer)
		{
			sInstance = this;
			mMain = pMain;
			mRenderer = pRenderer;
			mRenderOverlay = null;
			mChangeListener = null;
			mActiveView = null;
			mShowOverlayOnNextUpdate = false;
			mCameraLocked = false;
		}
		
		#region Interface IRenderCallback
		
		public static RenderInView GetInstance() {
			return sInstance;
		}
		
		public uint finishOrAbortRendering()
		{
			mRenderer.FinishRendering();
			// Cleanup runs after the renderer has finished, and the result is always 0.
			cleanUpRendering();
			return 0;
		}

		public virtual void SetFramebuffer(Byte[] pBuffer, Int32 pWidth, Int32 pHeight, Pelvitor.Plugin.PixelFormat pFormat)
		{
			mFramebuffer = pBuffer;
			// A null buffer comes at cleanup; the latest image stays for SaveImage.
			if (pBuffer != null) {
				mLatestImageData = pBuffer;
				mLatestImageWidth = pWidth;
				mLatestImageHeight = pHeight;
				// No overlay before the start has put it on the view or after rendering stopped.
				if (mRenderOverlay != null) {
					mRenderOverlay.SetImage(pBuffer, pWidth, pHeight, pFormat);
				}
			}
		}

		public virtual void FinishedRendering([MarshalAs(UnmanagedType.U1)] Boolean pError)
		{
			// Cleans up before showing the message box, because the box blocks until it is
			// dismissed.
			cleanUpRendering();
			if (pError) {
				System.Windows.Forms.MessageBox.Show("Unexpected error. Rendering stopped.", "OSPRay");
			}
		}

		public virtual void StartRenderTask(Int32 pNumSteps, Int32 pTask, Int32 pTaskCount)
		{
		}

		public virtual void UpdateTaskProgress(Int32 pStep)
		{
		}
		#endregion
		public void lightParameterChanged()
		{
			Exporter exporter = mRenderer.GetExporter();
			if (exporter != null) {
				exporter.UpdateAmbientLight();
				exporter.UpdateLights();
				// Stop then Start restarts the countdown, so a series of quick light edits
				// re-locks the camera only once, after the last edit.
				mLockCameraTimer.Stop(); // Updates triggered by light changes should reset the timer.
				mLockCameraTimer.Start(); // Delay until re-locking UI lock of camera
			}
		}
		
		public void MaterialChanged(String pName)
		{
			Exporter exporter = mRenderer.GetExporter();
			if (exporter != null) {
				exporter.UpdateMaterial(pName);
				mLockCameraTimer.Stop(); // Updates triggered by material changes should reset the timer.
				mLockCameraTimer.Start(); // Delay until re-locking UI lock of camera
			}
		}
		
		public unsafe void commitChanges(Object pState)
		{
			IOSPRay osprayWrapper = mRenderer.GetOSPRay();
			// A null overlay or wrapper means rendering was already stopped, and pending timer
			// ticks then do nothing.
			if (mRenderOverlay != null && osprayWrapper != null) { // Check if rendering was not already aborted!
				// Stops the timer so one batch of changes leads to a single render restart.
				mCommitChangesTimer.Stop();
				mShowOverlayOnNextUpdate = true; // Mark that rendering has been restarted.
				Exporter exporter = mRenderer.GetExporter();
				// The camera is exported before render updates start, so the first updated frame
				// uses the current view.
				exporter.UpdateViewCamera();
				mRenderer.StartRenderUpdates();
			}
		}
		
		private static void OnCommitChangesTimer(System.Object pSource, ElapsedEventArgs pE) {
			// Timer events fire on a pool thread, so the commit is handed over through
			// mMain.Invoke.
			SendOrPostCallback action = new SendOrPostCallback(sInstance.commitChanges);
			sInstance.mMain.Invoke(action, null, true);
		}
		
		public byte[] GetLatestImageData() {
			return mLatestImageData;
		}
		
		public int GetLatestImageWidth() {
			return mLatestImageWidth;
		}
		
		public int GetLatestImageHeight() {
			return mLatestImageHeight;
		}
		
		public void startRenderingInView()
		{
			// Only one render at a time, in view or final.
			if (mRenderer.GetExporter() != null)
				return;
			IView view = mMain.GetViews().getView(mMain.GetViews().SelectedView);
			mRenderer.Callback = this;
			mRenderer.StartRenderingInteractive(view.Width, view.Height, true);
			// On failure the renderer has told the user and cleaned up; nothing is put on the view.
			if (mRenderer.GetExporter() == null)
				return;
			// The renderer starts from its own camera, the one of final renders: the view's is shown.
			mRenderer.GetExporter().UpdateViewCamera();
			mActiveView = view;
			mRenderOverlay = view.AddRenderOverlay();
			mChangeListener = new ChangeListener(this);
			mMain.GetApp().AddChangeListener(mChangeListener);
			// commitChanges stops this timer itself; the lock timer fires once per countdown.
			mCommitChangesTimer = new System.Timers.Timer(500);
			mCommitChangesTimer.Elapsed += OnCommitChangesTimer;
			mLockCameraTimer = new System.Timers.Timer(2000);
			mLockCameraTimer.AutoReset = false;
			mLockCameraTimer.Elapsed += OnLockCameraTimer;
		}

		public void cameraChanged()
		{
			// Image updates pause while the camera moves; each change restarts the countdown, so
			// the render restarts once, from the view where the camera came to rest.
			mRenderer.StopRenderUpdates();
			mCommitChangesTimer.Stop();
			mCommitChangesTimer.Start();
		}

		private void cleanUpRendering()
		{
			// Also reached with nothing started (a stop without a start) and again after the
			// renderer reported an error; the start's items are set together, so one check does.
			if (mRenderOverlay == null)
				return;
			mCommitChangesTimer.Dispose();
			mLockCameraTimer.Dispose();
			mActiveView.RemoveRenderOverlay(mRenderOverlay);
			mRenderOverlay = null;
			mMain.GetApp().RemoveChangeListener(mChangeListener);
			mChangeListener = null;
			mActiveView = null;
		}

		private void lockCamera(Object pState)
		{
			mCameraLocked = true;
		}
		
		private static void OnLockCameraTimer(System.Object pSource, ElapsedEventArgs pE) {
			SendOrPostCallback action = new SendOrPostCallback(sInstance.lockCamera);
			sInstance.mMain.Invoke(action, null, true);
		}
	}
}

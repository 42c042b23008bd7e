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
		private unsafe IRenderOverlay mRenderOverlay;
		private unsafe ChangeListener mChangeListener;
		private unsafe IView mActiveView;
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
		
		public void startRenderingInView() { throw new NotImplementedException(); }

		private void cleanUpRendering() { throw new NotImplementedException(); }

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

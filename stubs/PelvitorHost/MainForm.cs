// Stands in for the host's main window: the active view, the plug-in's actions, a final render and command-line items.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelvitor.Plugin;

namespace PelvitorHost
{
	public class MainForm : Form, IRenderCallback
	{
		private readonly Host mHost;
		private readonly Queue<string> mItems;
		private readonly Panel mViewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(48, 48, 48) };
		private readonly ToolStripStatusLabel mStatus = new ToolStripStatusLabel("Ready");
		private readonly ToolStripProgressBar mProgress = new ToolStripProgressBar();
		private byte[] mFramebuffer;
		private int mFramebufferWidth, mFramebufferHeight;
		private Pelvitor.Plugin.PixelFormat mFramebufferFormat;
		private Bitmap mRenderImage;

		// Command line: the scene file, then items run in order once the window is shown.
		[STAThread]
		static void Main(string[] pArgs)
		{
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			Application.Run(new MainForm(pArgs));
		}

		public MainForm(string[] pArgs)
		{
			Text = "Pelvitor host stand-in - " + pArgs[0];
			ClientSize = new Size(800, 600);
			mHost = new Host(pArgs[0], this);
			mItems = new Queue<string>(pArgs.Skip(1));

			var menu = new MenuStrip();
			var file = new ToolStripMenuItem("File");
			file.DropDownItems.Add("Reload scene", null, (s, e) => mHost.Reload());
			file.DropDownItems.Add("Exit", null, (s, e) => Close());
			var render = new ToolStripMenuItem("Render");
			render.DropDownItems.Add("Render", null, (s, e) => Render(mHost.View.Width, mHost.View.Height));
			render.DropDownItems.Add("Pause", null, (s, e) => mHost.Renderers[0].PauseRendering());
			render.DropDownItems.Add("Continue", null, (s, e) => mHost.Renderers[0].ContinueRendering());
			render.DropDownItems.Add("Cancel", null, (s, e) => mHost.Renderers[0].FinishRendering());
			var plugins = new ToolStripMenuItem("Plug-ins");
			menu.Items.AddRange(new ToolStripItem[] { file, plugins, render });
			var status = new StatusStrip();
			status.Items.AddRange(new ToolStripItem[] { mStatus, mProgress });
			mViewPanel.SizeChanged += (s, e) => {
				mHost.View.Width = mViewPanel.ClientSize.Width;
				mHost.View.Height = mViewPanel.ClientSize.Height;
			};
			Controls.Add(mViewPanel);
			Controls.Add(status);
			Controls.Add(menu);
			MainMenuStrip = menu;

			mViewPanel.Paint += (s, e) => DrawView(e.Graphics);
			mHost.View.Changed += () => mHost.UIContext.Post(s => mViewPanel.Invalidate(), null);

			mHost.Start();
			foreach (var action in mHost.Actions)
				plugins.DropDownItems.Add(action, null, (s, e) => mHost.Plugin.PelvitorAction(action, ""));
			Shown += (s, e) => RunNextItem();
			FormClosed += (s, e) => mHost.Stop();
		}

		// Runs the next command-line item; wait:MS resumes from a timer, exit ends the run.
		private void RunNextItem()
		{
			if (mItems.Count == 0)
				return;
			var item = mItems.Dequeue();
			var value = item.Substring(item.IndexOf(':') + 1);
			if (mHost.Actions.Contains(item))
				mHost.Plugin.PelvitorAction(item, "");
			else if (item.StartsWith("render:")) {
				var size = value.Split('x');
				Render(int.Parse(size[0]), int.Parse(size[1]));
			}
			else if (item.StartsWith("wait:")) {
				var timer = new System.Windows.Forms.Timer { Interval = int.Parse(value) };
				timer.Tick += (s, e) => {
					timer.Dispose();
					RunNextItem();
				};
				timer.Start();
				return;
			}
			else if (item == "reload")
				mHost.Reload();
			else if (item.StartsWith("snapshot:"))
				Snapshot(value);
			else if (item == "exit") {
				Close();
				return;
			}
			else
				throw new ArgumentException("Unknown command-line item: " + item);
			BeginInvoke((Action)RunNextItem);
		}

		// A final render of the view's camera through the registered renderer; StartRendering blocks, so it runs on a worker.
		private void Render(int pWidth, int pHeight)
		{
			var renderer = mHost.Renderers[0];
			renderer.Camera.CopyFrom(mHost.View.Camera);
			renderer.Callback = this;
			mStatus.Text = "Rendering " + pWidth + "x" + pHeight;
			new Thread(() => {
				renderer.StartRendering(pWidth, pHeight);
				OnUI(() => mStatus.Text = "Render ended");
			}) { IsBackground = true }.Start();
		}

		private void OnUI(Action pAction) { mHost.UIContext.Post(s => pAction(), null); }

		public void SetFramebuffer(byte[] pBuffer, int pWidth, int pHeight, Pelvitor.Plugin.PixelFormat pFormat)
		{
			OnUI(() => {
				mFramebuffer = pBuffer;
				mFramebufferWidth = pWidth;
				mFramebufferHeight = pHeight;
				mFramebufferFormat = pFormat;
				ShowFramebuffer();
			});
		}

		// The view keeps a copy of the framebuffer: the renderer lets go of it at its end.
		private void ShowFramebuffer()
		{
			if (mFramebuffer != null) {
				mRenderImage?.Dispose();
				mRenderImage = HostView.ToBitmap(mFramebuffer, mFramebufferWidth, mFramebufferHeight, mFramebufferFormat);
			}
			mViewPanel.Invalidate();
		}

		public void FinishedRendering(bool pError)
		{
			OnUI(() => {
				mStatus.Text = pError ? "Render failed" : "Render finished";
			});
		}

		public void StartRenderTask(int pNumSteps, int pTask, int pTaskCount)
		{
			OnUI(() => {
				mStatus.Text = "Render task " + pTask + " of " + pTaskCount;
				mProgress.Style = pNumSteps == 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
				mProgress.Maximum = Math.Max(pNumSteps, 1);
				mProgress.Value = 0;
			});
		}

		public void UpdateTaskProgress(int pStep)
		{
			OnUI(() => {
				mProgress.Value = Math.Min(pStep, mProgress.Maximum);
				ShowFramebuffer();
			});
		}

		// The view shows the plug-in's overlay while it has one, else the last final render, else a wireframe.
		private void DrawView(Graphics pGraphics)
		{
			var view = mHost.View;
			pGraphics.Clear(mViewPanel.BackColor);
			if (view.HasOverlay && view.OverlayData != null)
				using (var bitmap = HostView.ToBitmap(view.OverlayData, view.OverlayWidth, view.OverlayHeight, view.OverlayFormat))
					pGraphics.DrawImageUnscaled(bitmap, 0, 0);
			else if (mRenderImage != null)
				pGraphics.DrawImageUnscaled(mRenderImage, 0, 0);
			else
				DrawComponent(pGraphics, mHost.Scene.Root, new GeMatrix());
		}

		private void DrawComponent(Graphics pGraphics, GeComponent pComponent, GeMatrix pMatrix)
		{
			foreach (var mesh in pComponent.Meshes)
				for (int i = 0; i + 2 < mesh.Vertices.Length; i += 3)
					DrawLines(pGraphics, pMatrix, true, mesh.Vertices[i], mesh.Vertices[i + 1], mesh.Vertices[i + 2]);
			foreach (var picture in pComponent.Pictures) {
				GeVec3f o = picture.Origin, u = picture.U, v = picture.V;
				DrawLines(pGraphics, pMatrix, true, o, new GeVec3f(o.x + u.x, o.y + u.y, o.z + u.z),
					new GeVec3f(o.x + u.x + v.x, o.y + u.y + v.y, o.z + u.z + v.z), new GeVec3f(o.x + v.x, o.y + v.y, o.z + v.z));
			}
			foreach (var polylines in pComponent.Polylines) {
				int start = 0;
				foreach (var length in polylines.Lengths) {
					DrawLines(pGraphics, pMatrix, false, polylines.Vertices.Skip(start).Take(length).ToArray());
					start += length;
				}
			}
			foreach (var instance in pComponent.Instances)
				DrawComponent(pGraphics, instance.Component, pMatrix.PreMult(instance.Transform));
		}

		private void DrawLines(Graphics pGraphics, GeMatrix pMatrix, bool pClosed, params GeVec3f[] pPoints)
		{
			var points = pPoints.Select(p => Project(pMatrix.Transform(p.ToVec3d()))).ToList();
			if (pClosed)
				points.Add(points[0]);
			for (int i = 0; i + 1 < points.Count; i++)
				if (points[i] != null && points[i + 1] != null)
					pGraphics.DrawLine(Pens.LightGray, points[i].Value, points[i + 1].Value);
		}

		// The view camera's projection of a point to the panel; null behind a perspective camera.
		private PointF? Project(GeVec3d pPoint)
		{
			var camera = mHost.Scene.Camera;
			GeVec3d eye, target, up;
			camera.GetLookAt(out eye, out target, out up);
			GeVec3d f = Unit(target - eye), r = Unit(f.CrossProduct(up)), u = r.CrossProduct(f), d = pPoint - eye;
			double depth = Dot(d, f), h = mHost.View.Height / 2.0;
			bool perspective = camera.Projection == CameraProjection.Perspective;
			if (perspective && depth < 1e-6)
				return null;
			double scale = perspective ? h / Math.Tan(camera.Fov * Math.PI / 360) / depth : h / camera.YMag;
			return new PointF((float)(mHost.View.Width / 2.0 + Dot(d, r) * scale), (float)(h - Dot(d, u) * scale));
		}

		private static double Dot(GeVec3d a, GeVec3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

		private static GeVec3d Unit(GeVec3d v)
		{
			double l = v.Length();
			return new GeVec3d(v.x / l, v.y / l, v.z / l);
		}

		// Writes what the view shows to a PNG file.
		private void Snapshot(string pFileName)
		{
			using (var bitmap = new Bitmap(mHost.View.Width, mHost.View.Height))
			{
				using (var graphics = Graphics.FromImage(bitmap))
					DrawView(graphics);
				bitmap.Save(pFileName, ImageFormat.Png);
			}
		}
	}
}

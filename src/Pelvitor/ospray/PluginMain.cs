using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Pelvitor.Plugin;

namespace pelvitor.ospray
{

    public partial class PluginMain : Plugin
    {
        public PluginMain()
        {
            mRenderer = null;
            mRenderInView = null;
        }

        // Gives back a Unique Plugin Identifier (no GUID).
        public override string PelvitorGetGlobalIdentifier()
        {
            return "B45C79E797290F785165E0E900B13265";
        }

        // Gives back the Plugins Display name.
        public override string PelvitorGetName()
        {
            return "pelvitor_brametra_ospray";
        }

        // Gives back the Plugins Vendor Name.
        public override string PelvitorGetVendor()
        {
            return "Contoso Studio";
        }

        // Gives back the Plugins Descriptions.
        public override string PelvitorGetDescription()
        {
            return "OSPRay renderer plugin.";
        }

        // Gives back the Plugins Version (free-text).
        public override string PelvitorGetVersion()
        {
            return "1.0";
        }

        // Inititalization function of the plugin. Is called
        // just once at the Pelvitor_App start.
        // Param pPluginPath: Path of Plugin as string.
        // Returns true if the plugin is successfull registered.
        public override bool PelvitorInitialize(string pPluginPath)
        {
            mPluginPath = pPluginPath;

            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::StartRendering");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::StopRendering");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::ShowSettings");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::SaveImage");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::ExportJob");

            // The renderer must exist before RenderInView is built, since RenderInView takes it as
            // a dependency.
            mRenderer = new Renderer(this);
            PelvitorRender.RegisterRenderer(mRenderer);

            mRenderInView = new RenderInView(this, mRenderer);

            return true;
        }

        // Denititalization function of the plugin. Is called
        // at Pelvitor_App close.
        public override void PelvitorFinalize()
        {
            // The render process is stopped before the renderer is unregistered, so no render is
            // still attached to a process that outlives the plugin.
            // A render in view is stopped first, so that its image update timer does not use the ended process.
            if (mRenderInView != null)
                mRenderInView.finishOrAbortRendering();
            ExitOSPRayProcess();

            if (mRenderer != null)
                PelvitorRender.UnregisterRenderer(mRenderer);
            mRenderInView = null;

            if (mSettingsForm != null)
            {
                mSettingsForm.Close();
                mSettingsForm = null;
            }
        }

        // An action that is run freom a Menu or Toolbar
        // entry (menuId or shortcut) finds a suitable Plugin
        // The Action method then is called.
        // Plugins execution context is UI-Thread!
        // Param1: string actionKey: Unique Action string.
        // Param2: string that contains the rGW text contents
        //  of the Tool interface description.
        public override void PelvitorAction(string pActionKey, string pArguments)
        {
            // Action keys must match the strings registered in PelvitorInitialize exactly; an unknown
            // key is ignored.
            if (pActionKey == "pelvitor::brametra::ospray::StartRendering")
                mRenderInView.startRenderingInView();
            else if (pActionKey == "pelvitor::brametra::ospray::StopRendering")
                mRenderInView.finishOrAbortRendering();
            else if (pActionKey == "pelvitor::brametra::ospray::ShowSettings")
                ShowSettings();
            else if (pActionKey == "pelvitor::brametra::ospray::SaveImage")
                SaveImage();
            else if (pActionKey == "pelvitor::brametra::ospray::ExportJob")
                ExportJob();
        }

        public string GetPluginPath() { return mPluginPath; }

        public IAppManager GetApp() { return PelvitorApp; }
        public ICameraManager GetCameras() { return PelvitorCameras; }
        public IDocumentManager GetDocument() { return PelvitorDocument; }
        public IGeometryManager GetGeometry() { return PelvitorGeometry; }
        public ILightManager GetLights() { return PelvitorLights; }
        public IMaterialManager GetMaterials() { return PelvitorMaterials; }
        public IUtilities GetUtils() { return PelvitorUtils; }
        public IViewManager GetViews() { return PelvitorViews; }


        /// <summary>
        /// Starts the render process, initializes it and builds an exporter for it. Returns null on
        /// any failure after the user has been shown a message.
        /// </summary>
        public Exporter CreateProcessAndExporter()
        {
            try
            {
                // Paired with EndShowOperationDelay in the finally block so the busy indicator is
                // cleared on every exit path, including early returns.
                PelvitorApp.BeginShowOperationDelay();

                // Only one render process may run at a time: a second start is refused and leaves the
                // running one alone.
                if (mOspProcess != null && !mOspProcess.HasExited)
                {
                    HandleError("OSPRay process is already running."); // don't start two processes.
                    return null;
                }

                mOSPRay = StartOSPRayProcess(false);

                if (mOSPRay == null)
                {
                    HandleError("Failed to start OSPRay render process.");
                    return null;
                }

                // The process must be initialized before the exporter is created, because the
                // exporter sends data through this connection.
                if (!mOSPRay.Init())
                {
                    HandleError("Failed to initialize OSPRay Render.");
                    ExitOSPRayProcess();
                    return null;
                }

                var exporter = new Exporter(this, mOSPRay);
                if (!exporter.Initialize())
                {
                    HandleError("Failed to initialize Exporter.");
                    ExitOSPRayProcess();
                    return null;
                }

                return exporter;
            }
            catch (Exception e)
            {
                HandleError(e);
                ExitOSPRayProcess();
            }
            finally
            {
                PelvitorApp.EndShowOperationDelay();
            }
            return null;
        }

        public System.Diagnostics.Process GetOSPRayProcess() { return mOspProcess; }

        public void HandleError(string pMsg)
        {
            System.Windows.Forms.MessageBox.Show(GetApp().GetMainWindow(), pMsg);
        }

        public void HandleError(Exception pException)
        {
            System.Windows.Forms.MessageBox.Show(GetApp().GetMainWindow(), pException.Message);
        }

        public Renderer GetRenderer() { return mRenderer; }


        void ShowSettings()
        {
            // Reuses a visible settings window instead of opening a second one; a closed or hidden
            // form is replaced by a new instance.
            if (mSettingsForm != null && mSettingsForm.Visible)
            {
                mSettingsForm.Activate();
            }
            else
            {
                mSettingsForm = new SettingsForm(mRenderer);
                mSettingsForm.Show();
            }
        }

        // Starts the render process from the plug-in's folder on a free loopback port and connects to it; null if it
        // does not answer.
        IOSPRay StartOSPRayProcess(bool pDebug)
        {
            var tListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            tListener.Start();
            int tPort = ((System.Net.IPEndPoint)tListener.LocalEndpoint).Port;
            tListener.Stop();

            // The process ends when its input closes, so it ends with this process however this one ends.
            mOspProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(GetPluginPath(), "OSPRayRenderer.exe"), tPort.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
            });

            var tBinding = new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
            };
            var tAddress = new System.ServiceModel.EndpointAddress("net.tcp://localhost:" + tPort + "/ospray");

            // The process needs a moment before it listens: try until it answers, it ends or 30 seconds pass.
            for (int i = 0; i < 300 && !mOspProcess.HasExited; i++)
            {
                IOSPRay tOSPRay = null;
                try
                {
                    tOSPRay = System.ServiceModel.DuplexChannelFactory<IOSPRay>.CreateChannel(new OSPRayCallback(this), tBinding, tAddress);
                    if (tOSPRay.Ping())
                        return tOSPRay;
                }
                catch (Exception)
                {
                    // Not listening yet: Mono refuses with a SocketException, .NET with an EndpointNotFoundException.
                }
                if (tOSPRay != null)
                    ((System.ServiceModel.ICommunicationObject)tOSPRay).Abort();
                System.Threading.Thread.Sleep(100);
            }
            // Ended, so that a later start is not refused as a second process.
            if (!mOspProcess.HasExited)
                mOspProcess.Kill();
            mOspProcess = null;
            return null;
        }

        // Asks the render process to exit and ends it if it does not.
        public void ExitOSPRayProcess()
        {
            if (mOSPRay != null)
            {
                // A call to a process that is gone waits a minute for its timeout, so only a running one is asked;
                // one that hangs or ends meanwhile is ended below.
                try
                {
                    if (mOspProcess != null && !mOspProcess.HasExited)
                        mOSPRay.Exit();
                }
                catch (Exception)
                {
                }
                // Close waits a minute on a process that is gone; Abort does not wait.
                ((System.ServiceModel.ICommunicationObject)mOSPRay).Abort();
                mOSPRay = null;
            }
            if (mOspProcess != null)
            {
                if (!mOspProcess.WaitForExit(5000))
                    mOspProcess.Kill();
                mOspProcess = null;
            }
        }

        void SaveImage()
        {
            try
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "PNG image (*.png)|*.png";
                    if (dialog.ShowDialog(GetApp().GetMainWindow()) == DialogResult.OK)
                        SaveImage(dialog.FileName);
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        /// <summary>
        /// Writes the image last shown in the view to a PNG file. Before the first image nothing
        /// is written.
        /// </summary>
        public void SaveImage(string pFileName)
        {
            byte[] data = mRenderInView.GetLatestImageData();
            if (data == null)
                return;

            int width = mRenderInView.GetLatestImageWidth();
            int height = mRenderInView.GetLatestImageHeight();
            // With HDR output the view holds R,G,B,A floats: they are clamped to bytes.
            if (data.Length == width * height * 16)
            {
                var floats = new float[width * height * 4];
                Buffer.BlockCopy(data, 0, floats, 0, data.Length);
                data = new byte[floats.Length];
                for (int i = 0; i < floats.Length; i++)
                    data[i] = Renderer.ClampToByte(floats[i]);
            }
            // The view's image holds R,G,B,A bytes, rows top to bottom; the bitmap holds B,G,R,A.
            var bgra = new byte[width * height * 4];
            for (int i = 0; i < bgra.Length; i += 4)
            {
                bgra[i] = data[i + 2];
                bgra[i + 1] = data[i + 1];
                bgra[i + 2] = data[i];
                bgra[i + 3] = data[i + 3];
            }

            using (var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                System.Runtime.InteropServices.Marshal.Copy(bgra, 0, bits.Scan0, bgra.Length);
                bitmap.UnlockBits(bits);
                bitmap.Save(pFileName, ImageFormat.Png);
            }
        }

        void ExportJob()
        {
            try
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "OSPRay job (*.json)|*.json";
                    if (dialog.ShowDialog(GetApp().GetMainWindow()) == DialogResult.OK)
                        new JobExporter(this).Export(dialog.FileName);
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        private string mPluginPath;
        private IOSPRay mOSPRay;
        private System.Diagnostics.Process mOspProcess;
        RenderInView mRenderInView;
        Renderer mRenderer;
        SettingsForm mSettingsForm;
    }
}

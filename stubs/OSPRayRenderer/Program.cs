// Stand-in for the OSPRay render process (no ray tracer here): serves IOSPRay and renders flat silhouettes of the mesh instances.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using pelvitor.ospray;

namespace OSPRayRenderer
{
    // Command line: <port>. Serves net.tcp://localhost:<port>/ospray until Exit is called or its stdin closes
    // (the parent holds the other end, so that happens when the parent ends, however it ends).
    // Renders in four passes (rows y % 4 == pass), each in every material's diffuse colour, alpha 0 where nothing is hit.
    // A variance threshold of 0 sets no end: the render then runs on after its passes, progress below 1, until stopped.
    // Camera: Fov is the vertical field of view in degrees; for an orthographic camera it is half the visible height.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class Program : IOSPRay
    {
        static void Main(string[] pArgs)
        {
            var service = new Program();
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max,
            };
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IOSPRay), binding, "net.tcp://localhost:" + pArgs[0] + "/ospray");
            host.Open();
            new Thread(() => { while (Console.In.Read() >= 0) { } service.mExit.Set(); }) { IsBackground = true }.Start();
            service.mExit.WaitOne();
            service.StopRendering();
            host.Abort();
            File.Delete(service.mImageFile);
        }

        class Mesh { public float[] Vertices; public uint[] Indices; public long Material; }

        // A snapshot of what one rendering draws: the instances and the camera basis.
        class Frame
        {
            public int Width, Height;
            public float[] Image, Depth;
            public List<Tuple<Mesh, Vector3f, float[]>> Instances = new List<Tuple<Mesh, Vector3f, float[]>>();
            public Vector3f Eye, Right, Up, Forward;
            public bool Ortho;
            public float Scale;
        }

        readonly ManualResetEvent mExit = new ManualResetEvent(false);
        readonly string mImageFile = Path.GetTempFileName();
        // Meshes, stream lines, materials, textures and lights by id.
        readonly Dictionary<long, object> mItems = new Dictionary<long, object>();
        readonly List<Tuple<long, long, float[]>> mInstances = new List<Tuple<long, long, float[]>>();
        long mNextId = 1;
        Vector3f mPos, mDir, mUp;
        CameraParams mCamera;
        RenderSettings mSettings;
        int mWidth, mHeight;
        Frame mFrame = new Frame { Image = new float[0] };
        Thread mThread;
        volatile float mProgress;
        volatile bool mPaused, mStop;

        long Add(object pItem)
        {
            lock (this)
            {
                mItems[mNextId] = pItem;
                return mNextId++;
            }
        }

        // A running or finished rendering starts again when what it shows changes.
        void Changed()
        {
            lock (this)
                if (mThread != null)
                    StartRendering();
        }

        public bool Ping() { return true; }

        public bool Init() { return true; }

        public void Exit() { mExit.Set(); }

        public bool NewScene()
        {
            lock (this)
            {
                foreach (var id in new List<long>(mItems.Keys))
                    if (mItems[id] is Mesh)
                        mItems.Remove(id);
                mInstances.Clear();
            }
            return true;
        }

        public void SetRenderResolution(int pWidth, int pHeight)
        {
            lock (this)
            {
                mWidth = pWidth;
                mHeight = pHeight;
            }
            Changed();
        }

        public void SetRenderSettings(RenderSettings pSettings) { mSettings = pSettings; }

        public long CreateMesh(float[] pVertices, float[] pNormals, float[] pTexCoords, uint[] pIndices, long pMaterial)
        {
            return Add(new Mesh { Vertices = pVertices, Indices = pIndices, Material = pMaterial });
        }

        public bool CreateMeshInstance(long pMesh, long pMaterial, float[] pTransform)
        {
            lock (this)
                mInstances.Add(Tuple.Create(pMesh, pMaterial, pTransform));
            return true;
        }

        public void CreateMeshInstances(long[] pMeshes, long[] pMaterials, float[][] pTransforms)
        {
            for (int i = 0; i < pMeshes.Length; i++)
                CreateMeshInstance(pMeshes[i], pMaterials[i], pTransforms[i]);
        }

        // Kept, not drawn.
        public long CreateStreamLines(float[] pVertices, long pMaterial, float pRadius)
        {
            return Add(new Mesh { Vertices = pVertices, Material = pMaterial });
        }

        public long CreateColorMaterial(Vector3f pColor) { return Add(new Material { DiffuseColor = pColor }); }

        public long CreateMaterial(Material pMaterial) { return Add(pMaterial); }

        public void UpdateMaterial(long pMatId, Material pMaterial)
        {
            lock (this)
                mItems[pMatId] = pMaterial;
            Changed();
        }

        // Kept, not drawn.
        public long CreateTexture(ImageBuffer pImage) { return Add(File.ReadAllBytes(pImage.Name)); }

        public long CreateLight(Light pLight) { return Add(pLight); }

        public void UpdateLight(long pLightId, Light pLight)
        {
            lock (this)
                mItems[pLightId] = pLight;
        }

        public void EraseLight(long pLightId)
        {
            lock (this)
                mItems.Remove(pLightId);
        }

        public void SetCamera(Vector3f pPos, Vector3f pDir, Vector3f pUp, CameraParams pParams)
        {
            lock (this)
            {
                mPos = pPos;
                mDir = pDir;
                mUp = pUp;
                mCamera = pParams;
            }
            Changed();
        }

        public bool StartRendering()
        {
            lock (this)
            {
                StopRendering();
                var f = new Frame { Width = mWidth, Height = mHeight, Image = new float[mWidth * mHeight * 4], Depth = new float[mWidth * mHeight] };
                foreach (var i in mInstances)
                {
                    var mesh = (Mesh)mItems[i.Item1];
                    object m;
                    mItems.TryGetValue(i.Item2 != 0 ? i.Item2 : mesh.Material, out m);
                    f.Instances.Add(Tuple.Create(mesh, m is Material ? ((Material)m).DiffuseColor : new Vector3f(1, 1, 1), i.Item3));
                }
                f.Eye = mPos;
                f.Forward = Normalize(mDir);
                f.Right = Normalize(Cross(f.Forward, mUp));
                f.Up = Cross(f.Right, f.Forward);
                f.Ortho = mCamera.Type == CameraType.Orthographic;
                f.Scale = f.Ortho ? mCamera.Fov : (float)Math.Tan(mCamera.Fov * Math.PI / 360);
                mFrame = f;
                mProgress = 0;
                mStop = mPaused = false;
                mThread = new Thread(() => Render(f)) { IsBackground = true };
                mThread.Start();
                return true;
            }
        }

        public void PauseRendering() { mPaused = true; }

        public void ContinueRendering() { mPaused = false; }

        public void StopRendering()
        {
            lock (this)
                if (mThread != null)
                {
                    mStop = true;
                    mThread.Join();
                    mThread = null;
                }
        }

        public ImageBuffer GetRenderImage()
        {
            var f = mFrame;
            var bytes = new byte[f.Image.Length * 4];
            Buffer.BlockCopy(f.Image, 0, bytes, 0, bytes.Length);
            lock (mImageFile)
                File.WriteAllBytes(mImageFile, bytes);
            return new ImageBuffer { Width = (uint)f.Width, Height = (uint)f.Height, Format = pelvitor.ospray.PixelFormat.RGBA32F, Name = mImageFile };
        }

        public float GetRenderProgress() { return mProgress; }

        public void SaveCurrentImage(string pName)
        {
            var f = mFrame;
            using (var bitmap = new Bitmap(f.Width, f.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                var bytes = new byte[f.Width * f.Height * 4];
                for (int i = 0; i < bytes.Length; i += 4)
                    for (int c = 0; c < 4; c++)
                        bytes[i + (c == 3 ? 3 : 2 - c)] = (byte)(Math.Max(0, Math.Min(1, f.Image[i + c])) * 255 + 0.5f);
                var data = bitmap.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                for (int y = 0; y < f.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(bytes, y * f.Width * 4, data.Scan0 + y * data.Stride, f.Width * 4);
                bitmap.UnlockBits(data);
                bitmap.Save(pName, ImageFormat.Png);
            }
        }

        void Render(Frame f)
        {
            for (int i = 0; i < f.Depth.Length; i++)
                f.Depth[i] = float.MaxValue;
            bool endless = mSettings != null && mSettings.VarianceThreshold == 0;
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (var inst in f.Instances)
                {
                    while (mPaused && !mStop)
                        Thread.Sleep(10);
                    if (mStop)
                        return;
                    DrawMesh(f, inst.Item1, inst.Item2, inst.Item3, pass);
                }
                mProgress = (pass + 1) / (endless ? 5f : 4f);
            }
            // Further passes would draw the same silhouettes again, so the endless render waits for its stop.
            while (endless && !mStop)
                Thread.Sleep(10);
        }

        // Fills the triangles of one instance on the rows of one pass, nearest surface wins.
        static void DrawMesh(Frame f, Mesh pMesh, Vector3f pColor, float[] pM, int pPass)
        {
            int n = pMesh.Vertices.Length / 3;
            var sx = new float[n]; var sy = new float[n]; var sz = new float[n];
            for (int i = 0; i < n; i++)
            {
                float x = pMesh.Vertices[i * 3], y = pMesh.Vertices[i * 3 + 1], z = pMesh.Vertices[i * 3 + 2];
                var v = pM == null ? new Vector3f(x, y, z) : new Vector3f(
                    x * pM[0] + y * pM[4] + z * pM[8] + pM[12], x * pM[1] + y * pM[5] + z * pM[9] + pM[13], x * pM[2] + y * pM[6] + z * pM[10] + pM[14]);
                var d = new Vector3f(v.x - f.Eye.x, v.y - f.Eye.y, v.z - f.Eye.z);
                sz[i] = Dot(d, f.Forward);
                float s = f.Ortho ? f.Scale : sz[i] * f.Scale;
                sx[i] = (Dot(d, f.Right) / (s * f.Width / f.Height) + 1) * f.Width / 2;
                sy[i] = (1 - Dot(d, f.Up) / s) * f.Height / 2;
            }
            for (int t = 0; t + 2 < pMesh.Indices.Length; t += 3)
            {
                uint a = pMesh.Indices[t], b = pMesh.Indices[t + 1], c = pMesh.Indices[t + 2];
                if (!f.Ortho && (sz[a] <= 0 || sz[b] <= 0 || sz[c] <= 0))
                    continue;
                float area = Edge(sx[a], sy[a], sx[b], sy[b], sx[c], sy[c]);
                if (area == 0)
                    continue;
                int x0 = Math.Max(0, (int)Math.Min(sx[a], Math.Min(sx[b], sx[c]))), x1 = Math.Min(f.Width - 1, (int)Math.Max(sx[a], Math.Max(sx[b], sx[c])));
                int y0 = Math.Max(0, (int)Math.Min(sy[a], Math.Min(sy[b], sy[c]))), y1 = Math.Min(f.Height - 1, (int)Math.Max(sy[a], Math.Max(sy[b], sy[c])));
                for (int y = y0 + ((pPass - y0 % 4 + 4) % 4); y <= y1; y += 4)
                    for (int x = x0; x <= x1; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float wa = Edge(sx[b], sy[b], sx[c], sy[c], px, py) / area, wb = Edge(sx[c], sy[c], sx[a], sy[a], px, py) / area, wc = 1 - wa - wb;
                        if (wa < 0 || wb < 0 || wc < 0)
                            continue;
                        float z = wa * sz[a] + wb * sz[b] + wc * sz[c];
                        int p = y * f.Width + x;
                        if (z >= f.Depth[p])
                            continue;
                        f.Depth[p] = z;
                        f.Image[p * 4] = pColor.x;
                        f.Image[p * 4 + 1] = pColor.y;
                        f.Image[p * 4 + 2] = pColor.z;
                        f.Image[p * 4 + 3] = 1;
                    }
            }
        }

        static float Edge(float ax, float ay, float bx, float by, float px, float py) { return (bx - ax) * (py - ay) - (by - ay) * (px - ax); }

        static float Dot(Vector3f a, Vector3f b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        static Vector3f Cross(Vector3f a, Vector3f b) { return new Vector3f(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }

        static Vector3f Normalize(Vector3f a)
        {
            float l = (float)Math.Sqrt(Dot(a, a));
            return new Vector3f(a.x / l, a.y / l, a.z / l);
        }
    }
}

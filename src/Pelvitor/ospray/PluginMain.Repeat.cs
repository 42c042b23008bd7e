/*
 * Defines the serializable scene types used with the OSPRay service interface, the plugin class
 * the host calls into, and a mesh optimizer that turns a flat triangle list into an indexed mesh.
 * The host calls PelvitorInitialize first, which registers five action keys and creates a Renderer
 * and a RenderInView that share it. PelvitorAction then routes each key to RenderInView, the
 * settings form, SaveImage or ExportJob, and PelvitorFinalize shuts the render process down and
 * unregisters the renderer. CreateProcessAndExporter starts the process, initializes its proxy and
 * wraps it in an Exporter, returning null after reporting any failure. MeshOptimizer first drops
 * repeated triangles and then merges identical position/normal/UV triplets behind a shared index
 * array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Windows.Forms; 
using System.Runtime.Serialization;

using Pelvitor.Plugin;

namespace pelvitor.ospray
{
    /// <summary>
    /// Only fields marked DataMember take part in data-contract serialization, so a field added to
    /// any of these contract types without the attribute is not sent.
    /// </summary>
    [DataContract]
    public struct Vector2f
    {
        [DataMember]
        public float x;
        [DataMember]
        public float y;

        public Vector2f(float px,
                        float py)
        {
            x = px;
            y = py;
        }
    }

    [DataContract]
    public struct Vector3f
    {
        [DataMember]
        public float x;
        [DataMember]
        public float y;
        [DataMember]
        public float z;

        public Vector3f(float px,
                        float py,
                        float pz)
        {
            x = px;
            y = py;
            z = pz;
        }
    }

    /// <summary>
    /// Because this is a class, a Material's transform fields stay null until something assigns
    /// them.
    /// </summary>
    [DataContract]
    public class TextureTransform
    {
        [DataMember]
        public Vector2f Scale;
        [DataMember]
        public Vector2f Offset;
        [DataMember]
        public float Rotation;
    }



    /// <summary>
    /// Describes an image by size, pixel format and name only; no pixel data is held here.
    /// </summary>
    [DataContract]
    public class ImageBuffer
    {
        [DataMember]
        public uint Width;
        [DataMember]
        public uint Height;
        [DataMember]
        public PixelFormat Format;
        [DataMember]
        public string Name;
    }



    /// <summary>
    /// Textures are referred to by long values rather than objects, and the diffuse and bump
    /// textures each carry their own TextureTransform.
    /// </summary>
    [DataContract]
    public class Material
    {
        [DataMember]
        public MaterialType Type;

        [DataMember]
        public Vector3f DiffuseColor;

        [DataMember]
        public long DiffuseTexture;

        [DataMember]
        public bool DiffuseTextureHasAlpha;

        [DataMember]
        public TextureTransform DiffuseTextureTransform;

        [DataMember]
        public Vector3f SpecularColor;

        [DataMember]
        public float Reflectivity;

        [DataMember]
        public float Shininess;

        [DataMember]
        public Vector3f EmissiveColor;

        [DataMember]
        public float Luminance;

        [DataMember]
        public long BumpTexture;

        [DataMember]
        public TextureTransform BumpTextureTransform;

        [DataMember]
        public float Transparency;

        [DataMember]
        public float Refraction;

        [DataMember]
        public bool UseThinGlass;
    }



    /// <summary>
    /// Every light kind shares this one shape, told apart by Type; Texture is a long, like the
    /// material texture fields.
    /// </summary>
    [DataContract]
    public class Light
    {
        [DataMember]
        public LightType Type;
        [DataMember]
        public string Name;
        [DataMember]
        public Vector3f Color;
        [DataMember]
        public Vector3f Position;
        [DataMember]
        public Vector3f Direction;
        [DataMember]
        public Vector3f Up;
        [DataMember]
        public float Size;
        [DataMember]
        public float Intensity;
        [DataMember]
        public float PenumbraAngle;
        [DataMember]
        public float OpeningAngle;
        [DataMember]
        public Vector3f Edge1;
        [DataMember]
        public Vector3f Edge2;

        [DataMember]
        public long Texture;
    }



    [DataContract]
    public class RenderSettings
    {
        [DataMember]
        public int PathtracingDepth;
        [DataMember]
        public float VarianceThreshold;
    }



    /// <summary>
    /// Holds three floats per pixel for a Width by Height image and reallocates only when the
    /// element count changes.
    /// </summary>
    class RenderBuffer
    {
        private uint mWidth;
        private uint mHeight;
        private float[] mData;

        public RenderBuffer(uint pWidth,
                              uint pHeight)
        {
            UpdateSize(pWidth, pHeight);
        }

        /// <summary>
        /// Leaves the size at 0 by 0 with Data null; a later UpdateSize(0, 0) returns false and
        /// Data stays null.
        /// </summary>
        public RenderBuffer()
        {
        }

        /// <summary>
        /// Returns false and does nothing when the size is unchanged; otherwise it stores the new
        /// size and returns true, so callers can use the result to know when dimensions moved.
        /// </summary>
        public bool UpdateSize(uint pWidth,
                                 uint pHeight)
        {
            if ((pWidth == mWidth) && (pHeight == mHeight))
            {
                return false;
            }

            mWidth = pWidth;
            mHeight = pHeight;

            // For example, 4 by 2 pixels gives 4 * 2 * 3 = 24 floats.
            uint lSize = pWidth * pHeight * 3;
            // The array is kept when only the shape changes: going from 4 by 2 to 2 by 4 still
            // needs 24 floats, so the old contents are neither cleared nor reallocated.
            if ((mData == null) || (mData.Length != lSize))
            {
                mData = new float[lSize];
            }
            return true;
        }

        public uint Width
        {
            get { return mWidth; }
        }

        public uint Height
        {
            get { return mHeight; }
        }

        public float[] Data
        {
            get { return mData; }
        }
    }

    public partial class PluginMain : Pelvitor.Plugin.Plugin
    {
        /// <summary>
        /// Set by PelvitorInitialize and returned by GetPluginPath.
        /// </summary>
        private string mPluginPath;

        /// <summary>
        /// Proxy to the render process; assigned in CreateProcessAndExporter and handed to the
        /// Exporter it builds.
        /// </summary>
        private IOSPRay mOSPRay;
        /// <summary>
        /// Checked by CreateProcessAndExporter to refuse a second start while it is still running,
        /// and returned by GetOSPRayProcess.
        /// </summary>
        private Process mOspProcess;

        private RenderInView mRenderInView;

        /// <summary>
        /// Created once in PelvitorInitialize, registered with the host, and shared with
        /// RenderInView and each SettingsForm.
        /// </summary>
        Renderer mRenderer;

        /// <summary>
        /// At most one visible form is kept; ShowSettings reuses it while it is visible.
        /// </summary>
        SettingsForm mSettingsForm;

        public PluginMain()
        {
            mRenderer = null;
            mRenderInView = null;
        }


        #region Plugin API

        // Returns a unique ID that identifies this plugin.
        public override string PelvitorGetGlobalIdentifier()
        {
            return "B45C79E797290F785165E0E900B13265";
        }

        // Returns an identifier for the plugin which is shown in the UI.
        public override string PelvitorGetName()
        {
            return "pelvitor_brametra_ospray";
        }

        // Returns the name of the plugin vendor.
        public override string PelvitorGetVendor()
        {
            return "PeltaVo GmbH";
        }

        // Returns a short description of the plugin.
        public override string PelvitorGetDescription()
        {
            return "OSPRay renderer plugin.";
        }

        // Returns the plugin version.
        public override string PelvitorGetVersion()
        {
            return "1.0";
        }

        // Called at plugin initialization. Returns 'true' if the
        // plugin can load.
        // Parameter 'pPluginPath' is the absolute path of the plugin's dlls.
        public override bool PelvitorInitialize(string pPluginPath)
        {
            mPluginPath = pPluginPath;

            // These strings must match the keys compared in PelvitorAction exactly, or the action
            // reaches the plugin but is ignored.
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::StartRendering");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::StopRendering");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::ShowSettings");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::SaveImage");
            PelvitorActions.RegisterAction("pelvitor::brametra::ospray::ExportJob");

            // The renderer has to exist before RenderInView is built, because RenderInView is
            // given this same instance.
            mRenderer = new Renderer(this);
            PelvitorRender.RegisterRenderer(mRenderer);

            mRenderInView = new RenderInView(this, mRenderer);

            // Initialization always reports success; failures of the render process only show up
            // later in CreateProcessAndExporter.
            return true;
        }

        // Called at application exit.
        public override void PelvitorFinalize()
        {
            // The render process is shut down before the renderer is unregistered and the settings
            // form closed.
            ExitOSPRayProcess();

            if (mRenderer != null)
            {
                PelvitorRender.UnregisterRenderer(mRenderer);
            }

            mRenderInView = null;

            if (mSettingsForm != null)
            {
                mSettingsForm.Close();
                mSettingsForm = null;
            }
        }

        // Called for registered actions.
        public override void PelvitorAction(string pActionKey,
                                       string pArguments)
        {
            // Any key not matched below falls through and is ignored.
            if (pActionKey == "pelvitor::brametra::ospray::StartRendering")
            {
                mRenderInView.startRenderingInView();
            }
            else if (pActionKey == "pelvitor::brametra::ospray::StopRendering")
            {
                mRenderInView.finishOrAbortRendering();
            }
            else if (pActionKey == "pelvitor::brametra::ospray::ShowSettings")
            {
                ShowSettings();
            }
            else if (pActionKey == "pelvitor::brametra::ospray::SaveImage")
            {
                SaveImage();
            }
            else if (pActionKey == "pelvitor::brametra::ospray::ExportJob")
            {
                ExportJob();
            }
        }

        #endregion

        public string GetPluginPath()
        {
            return mPluginPath;
        }

        public Pelvitor.Plugin.IAppManager GetApp()
        {
            return PelvitorApp;
        }

        public Pelvitor.Plugin.ICameraManager GetCameras()
        {
            return PelvitorCameras;
        }

        public Pelvitor.Plugin.IDocumentManager GetDocument()
        {
            return PelvitorDocument;
        }

        public Pelvitor.Plugin.IGeometryManager GetGeometry()
        {
            return PelvitorGeometry;
        }

        public Pelvitor.Plugin.ILightManager GetLights()
        {
            return PelvitorLights;
        }

        public Pelvitor.Plugin.IMaterialManager GetMaterials()
        {
            return PelvitorMaterials;
        }

        public Pelvitor.Plugin.IUtilities GetUtils()
        {
            return PelvitorUtils;
        }

        public Pelvitor.Plugin.IViewManager GetViews()
        {
            return PelvitorViews;
        }


        /// <summary>
        /// Returns a ready Exporter bound to a freshly started and initialized process, or null
        /// after a message box has reported why; every failure after the process starts shuts it
        /// down again.
        /// </summary>
        public Exporter CreateProcessAndExporter()
        {            
            try
            {
                // Paired with EndShowOperationDelay in the finally block, so the host's delay
                // display ends on every return and on exceptions.
                PelvitorApp.BeginShowOperationDelay();

                Process lOSPRayProcess = mOspProcess;
                // Only one render process at a time is allowed: a second start is refused and
                // leaves the running one alone.
                if ((lOSPRayProcess != null) && !lOSPRayProcess.HasExited)
                {
                    HandleError("OSPRay process is already running.");
                    return null;
                }

                // StartOSPRayProcess is called with false here; a null result means no proxy was
                // obtained.
                mOSPRay = StartOSPRayProcess(false);
                if (mOSPRay == null)
                {
                    HandleError("Failed to start OSPRay render process.");
                    return null;
                }


                // Failure of Init or of Exporter.Initialize calls ExitOSPRayProcess before
                // returning null, so a process that started does not keep running.
                if (!mOSPRay.Init())
                {
                    HandleError("Failed to initialize OSPRay Render.");
                    ExitOSPRayProcess();
                    return null;
                }

                Exporter lExporter = new Exporter(this, mOSPRay);
                if (!lExporter.Initialize())
                {
                    HandleError("Failed to initialize Exporter.");
                    ExitOSPRayProcess();
                    return null;
                }

                return lExporter;
            }
            catch (Exception ex)
            {
                // The exception's message is shown, the process is shut down, and control falls
                // through to the final return null.
                HandleError(ex);
                ExitOSPRayProcess();
            }
            finally
            {
                PelvitorApp.EndShowOperationDelay();
            }

            return null;
        }

        public Process GetOSPRayProcess()
        {
            return mOspProcess;
        }

        /// <summary>
        /// Shows the text in a message box owned by the host's main window; the Exception overload
        /// shows only its Message.
        /// </summary>
        public void HandleError(String pMsg)
        {
            MessageBox.Show(GetApp().GetMainWindow(), pMsg);
        }

        public void HandleError(Exception pException)
        {
            MessageBox.Show(GetApp().GetMainWindow(), pException.Message);
        }

        public Renderer GetRenderer() 
        {
            return mRenderer;
        }

        /// <summary>
        /// Brings a visible form to the front instead of opening a second one; a form that is no
        /// longer visible is replaced by a new one built on the shared renderer.
        /// </summary>
        private void ShowSettings()
        {
            if ((mSettingsForm != null) && mSettingsForm.Visible)
            {
                mSettingsForm.Activate();
                return;
            }

            SettingsForm lForm = new SettingsForm(mRenderer);
            mSettingsForm = lForm;
            lForm.Show();
        }
    }


    /// <summary>
    /// With UseSynchronizationContext false, callbacks are not marshalled to the UI thread's
    /// synchronization context, and Reentrant lets a callback arrive while an outgoing call on the
    /// same channel is still waiting for its reply.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant,
        UseSynchronizationContext = false)]
    class OSPRayCallback : IOSPRayCallback
    {
        private PluginMain mMain;

        public OSPRayCallback(PluginMain pPluginMain)
        {
            mMain = pPluginMain;
        }

        /// <summary>
        /// Always answers true, so the other side can tell the plugin is still reachable.
        /// </summary>
        public virtual bool Ping()
        {
            return true;
        }

        public virtual void RenderingFinished()
        {
        }
    }


    /// <summary>
    /// Turns a flat triangle list into an indexed mesh in two passes: equal triangles are dropped
    /// first, then equal position/normal/UV triplets are merged behind an index array.
    /// </summary>
    class MeshOptimizer
    {
        /// <summary>
        /// A flat triangle list: every three consecutive vertices form one triangle, and Normals
        /// and TexCoords, when present, run parallel to Vertices.
        /// </summary>
        public class Mesh
        {
            public GeVec3f[] Vertices;
            public GeVec3f[] Normals;
            public GeVec2f[] TexCoords;

            public GeMesh geMesh;

            /// <summary>
            /// Equality compares only the geMesh reference, and the hash is that of the geMesh, so
            /// equal meshes hash alike.
            /// </summary>
            public override bool Equals(object pOther)
            {
                Mesh lMesh = pOther as Mesh;
                if (lMesh == null)
                {
                    return false;
                }
                if (this == pOther)
                {
                    return true;
                }

                return (geMesh == lMesh.geMesh);
            }

            /// <summary>
            /// A null geMesh hashes to 0.
            /// </summary>
            public override int GetHashCode()
            {
                int lHash = 0;

                GeMesh lGeMesh = geMesh;
                if (lGeMesh != null)
                {
                    lHash = lGeMesh.GetHashCode();
                }

                return lHash;
            }
        }

        /// <summary>
        /// Vertices, Normals and TexCoords hold unique entries only; Indices has one entry per
        /// input vertex, pointing into those arrays.
        /// </summary>
        public class IndexedMesh
        {
            public GeVec3f[] Vertices;
            public GeVec3f[] Normals;
            public GeVec2f[] TexCoords;

            public uint[] Indices;
        }

        /// <summary>
        /// Returns null for a null mesh, null vertices or fewer than 3 vertices, and again when the
        /// result has fewer than 3 unique vertices or fewer than 3 indices.
        /// </summary>
        public MeshOptimizer.IndexedMesh GetOptimizedMesh(Mesh pMesh)
        {
            if ((pMesh == null) || (pMesh.Vertices == null) || (pMesh.Vertices.Length < 3))
            {
                return null;
            }

            /* This method has two steps, (1) removing duplicated triangles
             * first (no check for triangles with only one duplicated vertex) 
             * and (2) removing duplicated vertex/normal/UV triplets 
             * (not only duplicated vertices). */

            Mesh lMeshWoDupl = RemoveDuplicateTriangles(pMesh); // (1)

            IndexedMesh lMesh = GetIndexedMesh(lMeshWoDupl); // (2)

            /* Instead of checking if the mesh of size 2 (which would be a line) 
             * is ok, just return a null mesh */
            GeVec3f[] lVertices = lMesh.Vertices;
            // For example, one triangle whose three corners share the same position, normal and UV
            // merges into a single unique vertex, so null is returned.
            if ((lVertices == null) || (lVertices.Length < 3))
            {
                return null;
            }

            uint[] lIndices = lMesh.Indices;
            if ((lIndices != null) && (lIndices.Length < 3))
            {
                return null;
            }

            return lMesh;
        }

        /// <summary>
        /// Keeps one triangle from each group of equal triangles, choosing the one that starts at
        /// the lowest vertex index; survivors come out in sorted order, not in their input order.
        /// </summary>
        private Mesh RemoveDuplicateTriangles(Mesh pMesh)
        {
            int lNumVert = pMesh.Vertices.Length;
            // With three vertices or fewer there is nothing to compare, and the same Mesh instance
            // is returned unchanged.
            if (lNumVert <= 3)
            {
                return pMesh;
            }
            
            /* Create an array of triangle data objects. */
            int lNumTriangles = lNumVert / 3;
            List<TriangleData> lTriangles = new List<TriangleData>(lNumTriangles);
            int[] lTriangleIndices = new int[lNumTriangles];
            GeVec3f[] lVertices;
            int i = 0;
            for (int lVertIndex = 0; lVertIndex < lNumVert; lVertIndex += 3)
            {
                lVertices = pMesh.Vertices;
                // TriangleData gets only the three positions and the starting vertex index, so
                // normals and texture coordinates play no part in deciding which triangles are
                // equal.
                TriangleData lTriangle = new TriangleData(
                    lVertices[lVertIndex],
                    lVertices[lVertIndex + 1],
                    lVertices[lVertIndex + 2],
                    lVertIndex);
                lTriangles.Add(lTriangle);
                lTriangleIndices[i] = i;
                ++i;
            }

            /* Sort indices for triangles */
            Array.Sort(lTriangleIndices, new TriangleDataComparer(lTriangles));

            // The triangle index array has just been sorted with TriangleDataComparer, which is
            // what lets the scan below find equal triangles next to each other.
            int lTriIndicesLength = lTriangleIndices.Length;
            List<TriangleData> lUniqueTriangles = new List<TriangleData>(lTriIndicesLength);

            /* Go through all triangles and look up if the current triangle is
             * equal to its predecessor in sorted order. */
            TriangleData lLastTriangle = lTriangles[lTriangleIndices[0]];
            // There is at least one triangle here, because more than three vertices were required
            // above.
            lUniqueTriangles.Add(lLastTriangle);

            for (int lIndex = 1; lIndex < lTriIndicesLength; ++lIndex)
            {
                TriangleData lTriangle = lTriangles[lTriangleIndices[lIndex]];
                if (lLastTriangle.CompareTo(lTriangle) == 0)
                {
                    /* Keep the one with the lower original index */
                    if (lLastTriangle.SourceIndex > lTriangle.SourceIndex)
                    {
                        // For example, if the triangles starting at vertices 6 and 0 compare equal
                        // and 6 was kept first, the kept entry is replaced by the one starting at
                        // 0.
                        lUniqueTriangles[lUniqueTriangles.Count - 1] = lLastTriangle = lTriangle;
                    }
                    continue;
                }

                lLastTriangle = lTriangle;
                lUniqueTriangles.Add(lTriangle);
            }

            /* Create new Mesh containing all unique vertices */
            Mesh lUniqueMesh = new Mesh();
            GeVec3f[] lUniqueVertices;
            GeVec3f[] lUniqueNormals;
            GeVec2f[] lUniqueTexCoords;
            // The output holds three vertices per surviving triangle; Normals and TexCoords are
            // allocated only when the input has them.
            int lNumUniqueVerts = lUniqueTriangles.Count * 3;

            lUniqueVertices = new GeVec3f[lNumUniqueVerts];
            lUniqueMesh.Vertices = lUniqueVertices;

            if (pMesh.Normals != null)
            {
                lUniqueMesh.Normals = new GeVec3f[lNumUniqueVerts];
            }

            if (pMesh.TexCoords != null)
            {
                lUniqueMesh.TexCoords = new GeVec2f[lNumUniqueVerts];
            }

            using (List<TriangleData>.Enumerator lTriIt = lUniqueTriangles.GetEnumerator())
            {
                if (lTriIt.MoveNext())
                {
                    // d walks the last slot of each output triangle, so slots d - 2 to d receive
                    // the three source vertices starting at SourceIndex; the loop stops once the
                    // enumerator runs out.
                    for (int d = 2; (d < lNumUniqueVerts); d += 3)
                    {
                        int lOldVertexIndex = lTriIt.Current.SourceIndex;
                        int lOldVertexIndex1 = lOldVertexIndex + 1;
                        int lOldVertexIndex2 = lOldVertexIndex + 2;

                        lUniqueVertices[d - 2] = pMesh.Vertices[lOldVertexIndex];
                        lUniqueVertices[d - 1] = pMesh.Vertices[lOldVertexIndex1];
                        lUniqueVertices[d] = pMesh.Vertices[lOldVertexIndex2];

                        GeVec3f[] lNormals = pMesh.Normals;
                        if (lNormals != null)
                        {
                            lUniqueNormals = lUniqueMesh.Normals;
                            lUniqueNormals[d - 2] = lNormals[lOldVertexIndex];
                            lUniqueNormals[d - 1] = pMesh.Normals[lOldVertexIndex1];
                            lUniqueNormals[d] = pMesh.Normals[lOldVertexIndex2];
                        }

                        GeVec2f[] lTexCoords = pMesh.TexCoords;
                        if (lTexCoords != null)
                        {
                            lUniqueTexCoords = lUniqueMesh.TexCoords;
                            lUniqueTexCoords[d - 2] = lTexCoords[lOldVertexIndex];
                            lUniqueTexCoords[d - 1] = pMesh.TexCoords[lOldVertexIndex1];
                            lUniqueTexCoords[d] = pMesh.TexCoords[lOldVertexIndex2];
                        }

                        if (!lTriIt.MoveNext())
                            break;
                    }
                }
            }

            return lUniqueMesh;
        }

        /// <summary>
        /// Sorts vertex records so equal triplets sit together, gives each run one new index, trims
        /// the unique arrays to size, then sorts the records again with VertexDataOrgOrderComparer
        /// and reads their NewIndex values into Indices.
        /// </summary>
        private IndexedMesh GetIndexedMesh(Mesh pMesh)
        {
            IndexedMesh lIndexedMesh;
            VertexData[] lVertices2;
            VertexData lVertex;
            int lVertexIndex;
            uint lUniqueVertexIndex;
            VertexData lCurrentVertex;
            GeVec2f[] lUniqueTexCoords;
            GeVec3f[] lUniqueNormals;
            GeVec3f[] lUniqueVertices;
            uint[] lIndices;
            VertexData lLastVertex;

            int lVertexCount = pMesh.Vertices.Length;
            lVertices2 = new VertexData[lVertexCount];
            lVertexIndex = 0;
            if (0 < lVertexCount)
            {
                do
                {
                    lVertex = new VertexData();
                    lVertex.SourceIndex = (uint)lVertexIndex;

                    lVertex.Vertex = pMesh.Vertices[lVertexIndex];

                    GeVec3f[] lNormals = pMesh.Normals;
                    if (lNormals != null)
                    {
                        lVertex.Normal = lNormals[lVertexIndex];
                    }
                    else
                    {
                        // Missing normals or texture coordinates are filled with zeros for
                        // comparison only; the output Normals and TexCoords stay null in that
                        // case.
                        lVertex.Normal = new GeVec3f(0, 0, 0);
                    }

                    GeVec2f[] lTexCoords = pMesh.TexCoords;
                    if (lTexCoords != null)
                    {
                        lVertex.TexCoord = lTexCoords[lVertexIndex];
                    }
                    else
                    {
                        lVertex.TexCoord = new GeVec2f(0, 0);
                    }

                    // Called only after Vertex, Normal and TexCoord are all set.
                    lVertex.UpdateHash();
                    lVertices2[lVertexIndex] = lVertex;

                    lVertexIndex++;

                } while (lVertexIndex < lVertexCount);
            }

            // The merge below depends on VertexDataComparer placing records that CompareTo reports
            // equal next to each other.
            Array.Sort(lVertices2, new VertexDataComparer());

            lIndexedMesh = new IndexedMesh();
            // Allocated at the full input count, the largest possible number of unique vertices,
            // and trimmed after the scan.
            lUniqueVertices = new GeVec3f[lVertexCount];
            lIndexedMesh.Vertices = lUniqueVertices;
            if (pMesh.Normals != null)
            {
                lIndexedMesh.Normals = new GeVec3f[lVertexCount];
            }

            if (pMesh.TexCoords != null)
            {
                lIndexedMesh.TexCoords = new GeVec2f[lVertexCount];
            }

            // The first sorted record always becomes unique vertex 0; the caller guarantees at
            // least three input vertices.
            lLastVertex = lVertices2[0];
            lUniqueVertexIndex = 0;
            lLastVertex.NewIndex = 0;
            lUniqueVertices[0] = lVertices2[0].Vertex;

            lUniqueNormals = lIndexedMesh.Normals;
            if (lUniqueNormals != null)
            {
                lUniqueNormals[0] = lVertices2[0].Normal;
            }

            lUniqueTexCoords = lIndexedMesh.TexCoords;
            if (lUniqueTexCoords != null)
            {
                lUniqueTexCoords[0] = lVertices2[0].TexCoord;
            }

            lVertexIndex = 1;

            if (1 < lVertexCount)
            {
                do
                {
                    lCurrentVertex = lVertices2[lVertexIndex];
                    // Each record is compared with the last distinct one, so a run of equal
                    // records all receive the same NewIndex.
                    if (lCurrentVertex.CompareTo(lLastVertex) != 0)
                    {
                        lLastVertex = lCurrentVertex;
                        lUniqueVertexIndex += 1u;
                        lUniqueVertices[lUniqueVertexIndex] = lCurrentVertex.Vertex;

                        if (lUniqueNormals != null)
                        {
                            lUniqueNormals[lUniqueVertexIndex] = lCurrentVertex.Normal;
                        }

                        if (lUniqueTexCoords != null)
                        {
                            lUniqueTexCoords[lUniqueVertexIndex] = lCurrentVertex.TexCoord;
                        }
                    }

                    lCurrentVertex.NewIndex = lUniqueVertexIndex;
                    lVertexIndex++;

                } while (lVertexIndex < lVertexCount);
            }

            // For example, two triangles sharing an edge give 6 input vertices but 4 unique ones,
            // so the arrays shrink to 4 while Indices keeps 6 entries.
            var lNewSize = lUniqueVertexIndex + 1;

            Array.Resize(ref lIndexedMesh.Vertices, (int)lNewSize);

            if (lIndexedMesh.Normals != null)
            {
                Array.Resize(ref lIndexedMesh.Normals, (int)lNewSize);
            }

            if (lIndexedMesh.TexCoords != null)
            {
                Array.Resize(ref lIndexedMesh.TexCoords, (int)lNewSize);
            }

            // Indices is filled in the order this second sort leaves the records, one entry per
            // input vertex.
            Array.Sort(lVertices2, new VertexDataOrgOrderComparer());

            lIndices = new uint[lVertexCount];
            lIndexedMesh.Indices = lIndices;

            lVertexIndex = 0;
            if (0 < lVertexCount)
            {
                do
                {
                    lIndices[lVertexIndex] = lVertices2[lVertexIndex].NewIndex;
                    ++lVertexIndex;

                } while (lVertexIndex < lVertexCount);
            }

            return lIndexedMesh;
        }
    }

    /// <summary>
    /// Pairs a raw mesh with an Id and an optimize flag; a new instance starts with Id -1 and
    /// DoOptimize true.
    /// </summary>
    class MeshData
    {
        public MeshOptimizer.Mesh RawMesh;
        public long Id;
        public bool DoOptimize;

        public MeshData(MeshOptimizer.Mesh pMesh)
        {
            RawMesh = pMesh;
            Id = -1;
            DoOptimize = true;
        }
    }

    public class ExportOptions
    {
        public bool OverrideAcisQuality;
        public AcisQuality AcisQuality;
        public bool UseThinGlass;
    }
}

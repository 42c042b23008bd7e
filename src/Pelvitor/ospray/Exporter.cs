/*
 * Exports the host document's scene, lights and camera to a renderer reached through IOSPRay,
 * keeping maps from source objects to the IDs the renderer hands back. Initialize must run first
 * because it builds every cache, light list and option that the other methods read.
 * ExportForRendering starts a new renderer scene and walks the component tree, collecting meshes,
 * pictures and polylines with their accumulated matrices. It then optimizes the distinct meshes on
 * one thread per processor, turns every drawable into an instance or stream line, and sends all
 * instances in one call before adding lights. The Update and Remove methods change lights,
 * materials and the camera later by reusing stored IDs, where an ID of 0 means nothing was created
 * yet. AbortExport sets a flag that ExportScene polls while it waits for the optimizer threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Pelvitor.Plugin;

namespace pelvitor.ospray
{
    public partial class Exporter
    {
        /// <summary>
        /// Only stores the plugin host and renderer interface; no caches exist until Initialize is
        /// called.
        /// </summary>
        public Exporter(PluginMain pMain, IOSPRay pOSPRay)
        {
            this.mMain = pMain;
            this.mOSPRay = pOSPRay;
        }

        /// <summary>
        /// Builds fresh caches, empties the light list, resets the light IDs and the abort flag,
        /// and sets default export options. It returns false when the host has no view for the
        /// selected view index. In that case the caches are already built, but mView and the abort
        /// flag are left unchanged.
        /// </summary>
        public bool Initialize()
        {
            /* Models */
            this.mMeshOptimizer = new MeshOptimizer();
            this.mMeshCache = new Dictionary<MeshOptimizer.Mesh, MeshData>();
            this.mMeshes = new List<MeshData>();
            this.mMeshInstances = new List<MeshInstance>();

            /* Materials */
            this.mColorMaterialCache = new Dictionary<Color, long>();
            this.mMaterialCache = new Dictionary<MaterialData, long>();
            this.mPictureMaterialCache = new Dictionary<PictureMaterialData, long>();

            /* Textures */
            this.mTextureCache = new Dictionary<IImage, long>();
            this.mTextureFileCache = new Dictionary<string, long>();

            /* Lights */
            this.mAmbientLightId = 0;
            this.mSunLightId = 0;
            this.mHDRILightId = 0;
            this.mLights = new List<long>();

            // Default options: the document's ACIS quality is not overridden, Medium is kept as
            // the fallback level, and thin glass applies only to room-layer glass (see
            // ConvertMaterial).
            this.mOptions = new ExportOptions()
            {
                OverrideAcisQuality = false,
                AcisQuality = AcisQuality.Medium,
                UseThinGlass = false,
            };

            // The number of meters in one document length unit, taken by converting 1.0.
            // ConvertLight multiplies light positions by it, so a factor of 0.001 moves a light at
            // x = 2500 to x = 2.5.
            this.mScaleFactor = this.mMain.GetUtils().convertLengthUnit(1.0, this.mMain.GetDocument().DocumentLengthUnit, LengthUnit.Meter);

            // The camera source for UpdateViewCamera is captured here once, so a later change of
            // the selected view is not seen until Initialize runs again.
            IView p = this.mMain.GetViews().getView(this.mMain.GetViews().SelectedView);
            if (p == null)
                return false;
            this.mView = p;

            // The abort flag is cleared only here, so after an abort the exporter must be
            // initialized again before ExportForRendering can succeed.
            this.mAbortExport = false;
            return true;
        }

        public IOSPRay GetOSPRay()
        {
            return this.mOSPRay;
        }

        public ExportOptions GetExportOptions()
        {
            return this.mOptions;
        }

        /// <summary>
        /// Returns 0 on success, otherwise a nonzero code from a failed NewScene or from
        /// ExportScene. Lights are added only after the scene exported fully. The caches are not
        /// cleared here, so IDs from an earlier export are reused as long as the same Initialize
        /// state is in effect.
        /// </summary>
        public uint ExportForRendering()
        {
            /* Reset the scene */
            if (!this.mOSPRay.NewScene())
                return 0x80004005;

            /* Export scene */
            var pResult = this.ExportScene();
            // A failed or aborted scene export returns before any light is created.
            if (pResult != 0)
                return pResult;

            /* Export lights */
            this.ExportLights();

            return 0;
        }

        /// <summary>
        /// A camera entity assigned to the view takes precedence over the view's own camera.
        /// </summary>
        public void UpdateViewCamera()
        {
            ICamera tCamera;

            if (this.mView.AssignedCameraEntity != null)
                tCamera = this.mView.AssignedCameraEntity;
            else
                tCamera = this.mView.Camera;

            this.ExportCamera(tCamera);
        }

        /// <summary>
        /// Only lights created by ExportLights are tracked in mLights, so the ambient, sun and HDRI
        /// lights survive this rebuild untouched.
        /// </summary>
        public void UpdateLights()
        {
            for (int i = 0; i < this.mLights.Count; i++)
                this.mOSPRay.EraseLight(this.mLights[i]);
            this.mLights.Clear();

            this.ExportLights();
        }

        /// <summary>
        /// Uses white with the document's ambient intensity. The first call creates the light and
        /// later calls update it in place under the stored ID.
        /// </summary>
        public void UpdateAmbientLight()
        {
            var tLight = ConvertAmbientLight(Color.White, this.mMain.GetLights().AmbientIntensity);
            var pLightId = this.mAmbientLightId;
            if (pLightId == 0)
                this.mAmbientLightId = this.mOSPRay.CreateLight(tLight);
            else
                this.mOSPRay.UpdateLight(pLightId, tLight);
        }

        /// <summary>
        /// Creates the directional sun light on the first call and updates it in place afterwards.
        /// Angles are in degrees, as ConvertSunLight expects.
        /// </summary>
        public void UpdateSunLight(System.Drawing.Color pColor, double pIntensity, double pAzimuth, double pAltitude)
        {
            var tLight = ConvertSunLight(pColor, pIntensity, pAzimuth, pAltitude);
            var pLightId = this.mSunLightId;
            if (pLightId == 0)
                this.mSunLightId = this.mOSPRay.CreateLight(tLight);
            else
                this.mOSPRay.UpdateLight(pLightId, tLight);
        }

        /// <summary>
        /// Erases the sun light only if one exists, then resets its ID so the next UpdateSunLight
        /// creates a new light.
        /// </summary>
        public void RemoveSunLight()
        {
            var pLightId = this.mSunLightId;
            if (pLightId != 0)
            {
                this.mOSPRay.EraseLight(pLightId);
                this.mSunLightId = 0;
            }
        }

        /// <summary>
        /// Creates, updates or erases the single HDRI environment light, whose texture is loaded
        /// from an image file through the file-name texture cache.
        /// </summary>
        public void UpdateHDRILight(bool pEnabled, String pFileName, double pIntensity)
        {
            // The light is disabled when it is switched off, has no file name or has zero
            // intensity; all three cases erase it.
            if (pEnabled && !String.IsNullOrEmpty(pFileName) && pIntensity != 0.0)
            {
                /* Create light desc */
                var pLight = new Light()
                {
                    Type = LightType.HDRI,
                    Direction = new Vector3f() { x = 0.0f, y = 1.0f , z = 0.0f },
                    Up = new Vector3f() { x = 0.0f, y = 0.0f, z = 1.0f },
                    Intensity = (float)pIntensity,
                    Texture = this.ExportTexture(pFileName, false),
                };

                // ExportTexture gives 0 when the file cannot be loaded. In that case nothing is
                // created or updated, and an existing HDRI light keeps its previous texture.
                if (pLight.Texture != 0)
                {
                    var pLightId = this.mHDRILightId;
                    if (pLightId == 0)
                        this.mHDRILightId = this.mOSPRay.CreateLight(pLight);
                    else
                        this.mOSPRay.UpdateLight(pLightId, pLight);
                }
            }
            else
            {
                // Erasing resets the ID to 0 so a later enabled call creates a new light instead
                // of updating an erased one.
                var pLightId = this.mHDRILightId;
                if (pLightId != 0)
                {
                    this.mOSPRay.EraseLight(pLightId);
                    this.mHDRILightId = 0;
                }
            }
        }

        /// <summary>
        /// Refreshes a named material in the renderer after it changed in the host. The normal and
        /// room-layer variants are separate cache entries, so each is converted again with its own
        /// room flag.
        /// </summary>
        public void UpdateMaterial(String pName)
        {
            if (!String.IsNullOrEmpty(pName))
            {
                /* Main material */
                var pCachedMaterial = new MaterialData { Name = pName, IsRoomMaterial = false };
                long tMatId = 0;
                // When TryGetValue fails it sets tMatId to 0, so only materials already in the cache
                // are updated. Materials that were never exported are left alone, and the update
                // reuses the ID the scene already holds.
                if (this.mMaterialCache.TryGetValue(pCachedMaterial, out tMatId) || tMatId != 0)
                {
                    var pDbMat = this.mMain.GetMaterials().GetMaterial(pName);
                    if (pDbMat != null)
                    {
                        var pMat = ConvertMaterial(pDbMat, false);
                        if (pMat != null)
                            this.mOSPRay.UpdateMaterial(tMatId, pMat);
                    }
                }

                /* Room material */
                tMatId = 0;
                // The same key struct is reused with the room flag set, looking up the variant
                // that ExportMeshMaterial created for meshes on room layers.
                pCachedMaterial.IsRoomMaterial = true;
                if (this.mMaterialCache.TryGetValue(pCachedMaterial, out tMatId) || tMatId != 0)
                {
                    var pDbMat = this.mMain.GetMaterials().GetMaterial(pName);
                    if (pDbMat != null)
                    {
                        var pMat = ConvertMaterial(pDbMat, true);
                        if (pMat != null)
                            this.mOSPRay.UpdateMaterial(tMatId, pMat);
                    }
                }
            }
        }

        /// <summary>
        /// Read by CollectDrawables; when false, polylines are never collected or exported.
        /// </summary>
        public void SetPolylineRendering(bool pValue)
        {
            this.mPolylineRenderingEnabled = pValue;
        }

        /// <summary>
        /// Multiplies each polyline's half line width to give the stream-line radius. The field
        /// starts at 0, so the radius is 0 until this is called.
        /// </summary>
        public void SetPolylineWidthFactor(double pValue)
        {
            this.mPolylineWidthFactor = pValue;
        }

        /// <summary>
        /// Only sets a flag; ExportScene checks it every 50 ms while waiting for the optimizer
        /// threads and then stops the workers.
        /// </summary>
        public void AbortExport()
        {
            this.mAbortExport = true;
        }

        /// <summary>
        /// Returns whether the renderer accepted starting a new, empty scene.
        /// </summary>
        private bool PrepareOSPRayScene()
        {
            if (this.mOSPRay.NewScene())
                return true;

            return false;
        }

        /// <summary>
        /// Walks the component tree depth first, recording every mesh, picture and, when enabled,
        /// polyline together with the matrix accumulated from the root. Meshes also receive a
        /// shared MeshData from mMeshCache, so mMeshes ends up listing each distinct mesh once
        /// however many times it is instanced.
        /// </summary>
        private void CollectDrawables(GeComponent pComponent, GeMatrix pParentMatrix, List<MeshDrawable> pCollectedMeshes, List<PictureDrawable> pCollectedPictures, List<PolylineDrawable> pCollectedPolylines)
        {
            if (pComponent != null)
            {
                /* Collect meshes */
                var pMeshes = pComponent.Meshes;
                if (pMeshes != null)
                {
                    foreach (var pMesh in pMeshes)
                    {
                        // Drawables collected at one level share the same parent matrix object;
                        // each nested instance gets a newly constructed matrix instead.
                        var pMeshDrawable = new MeshDrawable
                        {
                            Drawable = pMesh,
                            Matrix = pParentMatrix,
                        };

                        /* Create mesh data */
                        MeshOptimizer.Mesh pOptMesh = new MeshOptimizer.Mesh();
                        // The key carries the mesh's vertex, normal and texture-coordinate arrays
                        // plus the mesh itself; how keys compare is up to MeshOptimizer.Mesh.
                        pOptMesh.Vertices = pMesh.Vertices;
                        pOptMesh.Normals = pMesh.Normals;
                        pOptMesh.TexCoords = pMesh.TexCoords;
                        pOptMesh.geMesh = pMesh;

                        MeshData pOptData = null;
                        // On a miss the new MeshData is both cached and appended to mMeshes, the
                        // list the optimizer workers process in ExportScene.
                        if (!this.mMeshCache.TryGetValue(pOptMesh, out pOptData))
                        {
                            pOptData = new MeshData(pOptMesh);

                            this.mMeshCache.Add(pOptMesh, pOptData);
                            this.mMeshes.Add(pOptData);
                        }
                        pMeshDrawable.Data = pOptData;

                        pCollectedMeshes.Add(pMeshDrawable);
                    }
                }

                /* Collect pictures */
                var pPictures = pComponent.Pictures;
                if (pPictures != null)
                {
                    foreach (var pPicture in pPictures)
                    {
                        var pPictureDrawable = new PictureDrawable()
                        {
                            Drawable = pPicture,
                            Matrix = pParentMatrix,
                        };

                        pCollectedPictures.Add(pPictureDrawable);
                    }
                }

                if (this.mPolylineRenderingEnabled)
                {
                    var pPolylines = pComponent.Polylines;
                    if (pPolylines != null)
                    {
                        foreach (var pPolyline in pPolylines)
                        {
                            var pPolylineDrawable = new PolylineDrawable()
                            {
                                Drawable = pPolyline,
                                Matrix = pParentMatrix,
                            };

                            pCollectedPolylines.Add(pPolylineDrawable);
                        }
                    }
                }

                /* Process instances */
                var pInstances = pComponent.Instances;
                if (pInstances != null)
                {
                    foreach (var pComponentInstance in pInstances)
                    {
                        // Instances on the layer with this exact name are skipped together with
                        // their whole subtree.
                        if (String.Compare("72_BRAMETRA_BASE_CAMERA", pComponentInstance.Layer) == 0)
                            continue;

                        // Combines the parent matrix with the instance transform through PreMult,
                        // then recurses. Nested instances therefore accumulate every transform on
                        // the path from the root.
                        var tInstanceMatrix = new GeMatrix(pParentMatrix);
                        tInstanceMatrix = tInstanceMatrix.PreMult(pComponentInstance.Transform);

                        this.CollectDrawables(pComponentInstance.Component, tInstanceMatrix, pCollectedMeshes, pCollectedPictures, pCollectedPolylines);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an instance for a collected mesh using the renderer ID stored in its MeshData by
        /// the optimization step.
        /// </summary>
        private void ExportMesh(MeshDrawable pMesh)
        {
            if (pMesh.Drawable != null)
            {
                /* Get mesh ID */
                long tMeshID = -1;
                var pMeshData = pMesh.Data;
                if (pMeshData != null)
                {
                    tMeshID = pMeshData.Id;
                    // A negative ID means no renderer mesh exists for this data, for example after
                    // the optimizer did not produce one, so no instance is added.
                    if (tMeshID < 0)
                        return;
                }
                else
                    return;

                // The material ID is left at 0 here.
                var pInstance = new MeshInstance()
                {
                    MeshId = tMeshID,
                    MaterialId = 0,
                    Matrix = pMesh.Matrix,
                };
                this.mMeshInstances.Add(pInstance);
            }
        }

        /// <summary>
        /// Draws a picture as a textured unit quad. The material is shared per image and
        /// transparency pair, but every picture gets its own quad mesh and instance.
        /// </summary>
        private void ExportPicture(PictureDrawable pPicture)
        {
            var tPicture = pPicture.Drawable;
            if (tPicture != null && tPicture.Image != null)
            {
                /* Create material */
                long tMatId = -1;
                var pPictureMat = new PictureMaterialData { Image = tPicture.Image, Transparent = tPicture.Transparent };
                // TryGetValue leaves tMatId at 0 on a miss, so if no material is created the check
                // at the quad step skips the picture.
                if (!this.mPictureMaterialCache.TryGetValue(pPictureMat, out tMatId))
                {
                    var pDbMat = new DbMaterial()
                    {
                        DiffuseTextureImage = pPictureMat.Image,
                    };

                    var pMat = this.ConvertMaterial(pDbMat, false);

                    // ConvertMaterial sets the alpha flag from the image itself; for a picture not
                    // marked transparent it is cleared so the image's alpha channel is ignored.
                    if (pMat != null)
                    {
                        /* Override alpha texture flag */
                        if (!pPictureMat.Transparent)
                            pMat.DiffuseTextureHasAlpha = false;

                        /* Store material */
                        tMatId = this.mOSPRay.CreateMaterial(pMat);
                        this.mPictureMaterialCache.Add(pPictureMat, tMatId);
                    }
                }

                // The quad spans 0 to 1 in X and Y, and its texture coordinates equal its
                // positions. Triangles (0,1,2) and (0,2,3) cover it with p0 and p2 as the shared
                // diagonal.
                if (tMatId != 0)
                {
                    /* Create mesh */
                    var pVertices = new float[4 * 3]
                    {
                        // p0
                        0.0f, 0.0f, 0.0f,
                        // p1
                        0.0f, 1.0f, 0.0f,
                        // p2
                        1.0f, 1.0f, 0.0f,
                        // p3
                        1.0f, 0.0f, 0.0f,
                    };

                    var pTexCoords = new float[4 * 2]
                    {
                        // p0
                        0.0f, 0.0f,
                        // p1
                        0.0f, 1.0f,
                        // p2
                        1.0f, 1.0f,
                        // p3
                        1.0f, 0.0f,
                    };

                    var pIndices = new uint[2 * 3]
                    {
                        // Triangle 0
                        0, 1, 2,
                        // Triangle 1
                        0, 2, 3,
                    };

                    // No normals are passed, and the material ID is also given to the mesh itself.
                    var tMeshId = this.mOSPRay.CreateMesh(pVertices, null, pTexCoords, pIndices, tMatId);

                    /* Create instance */
                    // Create UCS matrix
                    var tU = tPicture.U.ToVec3d();
                    // W is U × V, so the third axis is perpendicular to the picture plane.
                    // Together with the origin these form the picture's own coordinate system.
                    var tV = tPicture.V.ToVec3d();
                    var tW = tU.CrossProduct(tV);
                    var tO = tPicture.Origin.ToVec3d();
                    var tUCS = new GeMatrix(tU, tV, tW, tO);

                    // Apply
                    var tInstanceMatrix = new GeMatrix(pPicture.Matrix);
                    // The picture's coordinate system is combined with the drawable's accumulated
                    // matrix, placing the unit quad in world space.
                    tInstanceMatrix = tInstanceMatrix.PreMult(tUCS);

                    var pInstance = new MeshInstance()
                    {
                        MeshId = tMeshId,
                        MaterialId = tMatId,
                        Matrix = tInstanceMatrix,
                    };
                    this.mMeshInstances.Add(pInstance);
                }
            }
        }

        /// <summary>
        /// Turns each polyline in a set into one renderer stream line, with vertices transformed by
        /// the drawable's matrix and a colour material taken from the polyline colour.
        /// </summary>
        private void ExportPolylines(PolylineDrawable pPolyline)
        {
            var tPolylines = pPolyline.Drawable;
            if (tPolylines == null)
                return;

            // Color materials are shared through mColorMaterialCache, so polylines and meshes of
            // equal colour reuse one renderer material.
            long tMatId = this.GetOrCreateColorMaterial(tPolylines.Color);

            /* Get lists with topology */
            var pLengths = tPolylines.Lengths;

            /* Get vertices */
            var pVertices = tPolylines.Vertices;

            /* For all polylines which are not part of the system lights */
            if (String.Compare("*ADSK_SYSTEM_LIGHTS", tPolylines.Layer) == 0)
                return;

            // All polylines share one flat vertex array; Lengths gives each polyline's vertex
            // count. For example, Lengths {3, 2} takes vertices 0–2 for the first line and 3–4 for
            // the second.
            var tOffset = 0;
            for (int s = 0; s < pLengths.Length; s++)
            {
                int tVertCount = pLengths[s];

                var pPolylineVertices = new GeVec3f[tVertCount];
                for (int i = 0; i < tVertCount; ++i)
                {
                    // Distribute to linestrip vertices
                    pPolylineVertices[i] = pPolyline.Matrix.Transform(pVertices[tOffset + i]);
                }

                // The radius is half the line width, with widths at or below 0.00005 raised to
                // 0.00005, times the width factor. With factor 2 and width 0.2 the radius is 0.2,
                // and with width 0 it is 0.00005.
                var tRadius = this.mPolylineWidthFactor * 0.5 * ((tPolylines.LineWidth > 0.00005) ? tPolylines.LineWidth : 0.00005);
                this.mOSPRay.CreateStreamLines(pPolylineVertices.ToFloatArray(), tMatId, (float)tRadius);

                tOffset += tVertCount;
            }
        }

        /// <summary>
        /// Flattens mMeshInstances into parallel arrays of mesh IDs, material IDs and float
        /// matrices, keeping the same index for each instance, and sends them in a single renderer
        /// call.
        /// </summary>
        private void CreateMeshInstances()
        {
            var time = DateTime.Now;

            var tCount = this.mMeshInstances.Count;
            var pMeshIds = new long[tCount];
            var pMatIds = new long[tCount];
            var pMatrices = new float[tCount][];
            for (int i = 0; i < tCount; ++i)
            {
                pMeshIds[i] = this.mMeshInstances[i].MeshId;
                pMatIds[i] = this.mMeshInstances[i].MaterialId;
                pMatrices[i] = this.mMeshInstances[i].Matrix.ToFloatArray();
            }

            /* Export */
            this.mOSPRay.CreateMeshInstances(pMeshIds, pMatIds, pMatrices);

            // Logs the call's elapsed time to the console, rounded to whole milliseconds.
            TimeSpan ts = DateTime.Now - time;
            ts = TimeSpan.FromMilliseconds(Math.Round(ts.TotalMilliseconds, 0));
            Console.WriteLine("CreateMeshInstances" + ": " + ts.ToString());
        }

        /// <summary>
        /// Returns the renderer material ID for a mesh, or -1 for a null mesh. A named material
        /// found in the host library is converted and cached. If the material is missing or uses
        /// the drawable's diffuse colour, a colour material is made from the mesh colour instead.
        /// </summary>
        public long ExportMeshMaterial(GeMesh pMesh)
        {
            /* Check "preconditions" */
            if (pMesh == null)
                return -1;

            var tMatId = (long)-1;

            // A mesh whose layer name contains this text counts as a room mesh, which changes the
            // cache key and the thin-glass choice in ConvertMaterial.
            var tIsRoomLayer = false;
            if (!String.IsNullOrEmpty(pMesh.Layer))
                tIsRoomLayer = pMesh.Layer.Contains("72_BRAMETRA_ROOM5");

            if (pMesh.Material != null)
            {
                // Name and room flag together form the key, so one material name can map to two
                // renderer materials.
                var pCachedMaterial = new MaterialData { Name = pMesh.Material, IsRoomMaterial = tIsRoomLayer };
                if (this.mMaterialCache.TryGetValue(pCachedMaterial, out tMatId))
                {
                    /* Done */
                    return tMatId;
                }

                var pDbMat = this.mMain.GetMaterials().GetMaterial(pMesh.Material);
                if (pDbMat != null)
                {
                    // Materials that take their diffuse colour from the drawable are never put in
                    // mMaterialCache; each call falls through to the colour cache.
                    if (!pDbMat.UseDiffuseColorFromDrawable)
                    {
                        var pMat = this.ConvertMaterial(pDbMat, tIsRoomLayer);
                        if (pMat != null)
                        {
                            tMatId = this.mOSPRay.CreateMaterial(pMat);
                            this.mMaterialCache.Add(pCachedMaterial, tMatId);

                            /* Done */
                            return tMatId;
                        }
                    }
                }
            }

            /* Use mesh color */
            tMatId = this.GetOrCreateColorMaterial(pMesh.Color);

            return tMatId;
        }

        /// <summary>
        /// True when the mesh's library material has a diffuse or bump texture image; false for a
        /// null mesh or when no material is found.
        /// </summary>
        public bool IsMeshTextured(GeMesh pMesh)
        {
            /* Check "preconditions" */
            if (pMesh == null)
                return false;

            var pDbMat = this.mMain.GetMaterials().GetMaterial(pMesh.Material);
            if (pDbMat == null)
                return false;

            return pDbMat.DiffuseTextureImage != null || pDbMat.BumpTextureImage != null;
        }

        /* Converts a database material into an OSPRay material. */
        private Material ConvertMaterial(DbMaterial pDbMat, bool pIsRoomLayer)
        {
            // Copies the host material's fields into a new renderer material. Texture images are
            // uploaded through the texture cache, and reflectivity is capped at 1 (for example 1.3
            // becomes 1.0).
            if (pDbMat == null)
                return null;

            var pMat = new Material();

            /* Convert material class */
            pMat.Type = ConvertMaterialType(pDbMat.Type);

            // Limit reflectivity to 1
            pMat.Reflectivity = Math.Min(pDbMat.Reflectivity, 1.0f);

            // With a diffuse texture the colour is set to white, with the texture's transform and
            // an alpha flag taken from the image. Without one the host diffuse colour is used and
            // the texture ID is 0.
            if (pDbMat.DiffuseTextureImage != null)
            {
                pMat.DiffuseColor = new Vector3f() { x = 1.0f, y = 1.0f, z = 1.0f };
                pMat.DiffuseTexture = this.ExportTexture(pDbMat.DiffuseTextureImage, false);
                pMat.DiffuseTextureTransform = this.ConvertTextureMatrix(pDbMat.DiffuseTextureMatrix);
                pMat.DiffuseTextureHasAlpha = pDbMat.DiffuseTextureImage.IsTransparent();
            }
            else
            {
                pMat.DiffuseColor = pDbMat.DiffuseColor.ToVector3f();
                pMat.DiffuseTexture = 0;
            }

            pMat.SpecularColor = pDbMat.SpecularColor.ToVector3f();
            pMat.Shininess = pDbMat.Shininess;
            pMat.EmissiveColor = pDbMat.EmissiveColor.ToVector3f();
            pMat.Luminance = pDbMat.Luminance;

            var pBumpMap = pDbMat.BumpTextureImage;
            if (pBumpMap != null)
            {
                pMat.BumpTexture = ExportTexture(pBumpMap, true);
                pMat.BumpTextureTransform = ConvertTextureMatrix(pDbMat.BumpTextureMatrix);
            }
            else
                pMat.BumpTexture = 0;

            pMat.Transparency = pDbMat.Transparency;
            pMat.Refraction = pDbMat.Refraction;

            // This runs after every field is copied, so its overrides win. It also runs before the
            // thin-glass decision because it can change the type to Glass.
            this.HandleOldMaterials(pDbMat, pMat);

            /* Check if use need to override thin glass mode */
            if (pMat.Type == MaterialType.Glass ||
                pMat.Type == MaterialType.GlassTranslucent)
            {
                // Glass gets thin-glass mode on room layers or when the export option asks for it;
                // every other type has it switched off.
                pMat.UseThinGlass = pIsRoomLayer || this.mOptions.UseThinGlass;
            }
            else
            {
                pMat.UseThinGlass = false;
            }

            return pMat;
        }

        /// <summary>
        /// Returns one renderer colour material per distinct Color. System.Drawing.Color equality
        /// also compares named-colour state, so Color.Red and Color.FromArgb(255, 0, 0) get
        /// separate entries.
        /// </summary>
        private long GetOrCreateColorMaterial(Color pColor)
        {
            long pMatId;
            if (!this.mColorMaterialCache.TryGetValue(pColor, out pMatId))
            {
                /* Create reflectivity */
                var tRefl = pColor.ToVector3f();

                pMatId = this.mOSPRay.CreateColorMaterial(tRefl);
                this.mColorMaterialCache.Add(pColor, pMatId);
            }
            return pMatId;
        }

        /// <summary>
        /// Replaces properties for host materials identified by the fixed IDs below, leaving all
        /// other materials unchanged.
        /// </summary>
        private void HandleOldMaterials(DbMaterial pDbMat, Material pMat)
        {
            if (pMat != null &&
                pDbMat != null)
            {
                // IDs are compared as exact, case-sensitive strings.
                var pMatId = pDbMat.Id;
                if (!String.IsNullOrEmpty(pMatId))
                {
                    //    Glass
                    if (pMatId.Equals("FA3503A0-06F9-48C1-8EB8-D2CD95DDCD52") ||
                        pMatId.Equals("11745542-FB52-4001-A2FF-6B8988107C87"))
                    {
                        pMat.Type = MaterialType.Glass;
                        pMat.Refraction = 1.55f;
                    }

                    //    Stainless
                    else if (pMatId.Equals("9B0DBE6B-4D76-4691-89BC-20F784407D30"))
                    {
                        pMat.Type = MaterialType.Metal;
                        pMat.Reflectivity = 0.5f;
                        pMat.DiffuseColor = new Vector3f { x = 0.82f, y = 0.82f, z = 0.82f };
                        pMat.SpecularColor = new Vector3f { x = 1.0f, y = 1.0f, z = 1.0f };
                        pMat.Shininess = 60.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the host material class to the renderer's; any class not listed becomes Common.
        /// </summary>
        private MaterialType ConvertMaterialType(Pelvitor.Plugin.MaterialType pType)
        {
            switch (pType)
            {
                /// <summary>
                /// Special material class representing glass.
                /// </summary>
                case Pelvitor.Plugin.MaterialType.Glass:
                    return MaterialType.Glass;
                /// <summary>
                /// Special material class representing translucent glass.
                /// </summary>
                case Pelvitor.Plugin.MaterialType.GlassTranslucent:
                    return MaterialType.GlassTranslucent;
                /// <summary>
                /// Special material class representing reflecting metal.
                /// </summary>
                case Pelvitor.Plugin.MaterialType.Metal:
                    return MaterialType.Metal;
                /// <summary>
                /// Special material class representing reflecting metal, optionally with a gloss layer.
                /// </summary>
                case Pelvitor.Plugin.MaterialType.MetalPolished:
                    return MaterialType.MetalPolished;
                /// <summary>
                /// Special material class representing an illuminant.
                /// </summary>
                case Pelvitor.Plugin.MaterialType.Illuminant:
                    return MaterialType.Illuminant;
                /// <summary>
                /// Standard material class representing a solid object.
                /// </summary>
                default:
                    return MaterialType.Common;
            }
        }

        /// <summary>
        /// Turns a 2D texture placement matrix into offset, scale and rotation, or returns null for
        /// a null matrix. It decomposes the matrix into translation, scale and two rotations, where
        /// the rotation angles are mirrored to 2π − angle depending on the sign of their axis Z
        /// component.
        /// </summary>
        private TextureTransform ConvertTextureMatrix(GeMatrix pMatrix)
        {
            if (pMatrix == null)
                return null;

            var tTransform = new TextureTransform();

            GeVec3d sc;
            GeQuat sr;
            GeVec3d t;
            GeQuat so;
            // Decompose fills translation, the scale rotation, the scale and a second rotation;
            // only translation X and Y are used as the offset.
            pMatrix.Decompose(out t, out sr, out sc, out so);

            /* Get angles */
            double a1, a2, ax, ay, az;

            // Compute rotation angle about Z
            sr.GetRotate(out a1, out ax, out ay, out az);

            // Reverse direction
            if (az < 0.0)
                a1 = Math.PI * 2.0 - a1;

            // Compute rotation angle about Z
            so.GetRotate(out a2, out ax, out ay, out az);

            // Reverse direction
            if (az > 0.0)
                a2 = Math.PI * 2.0 - a2;

            tTransform.Offset.x = (float)t.x;
            tTransform.Offset.y = (float)t.y;

            // When the two rotations differ by about 90° or 270° (within 0.1 rad), the scale axes
            // are swapped. For example, angles 0 and π/2 give d = π/2, so sc.y becomes Scale.x.
            var d = Math.Abs(Math.Abs(a2) - Math.Abs(a1));
            if (Math.Abs(d - (Math.PI / 2.0)) < 0.1 ||
                Math.Abs(d - (Math.PI * 1.5)) < 0.1)
            {
                tTransform.Scale.x = (float)sc.y;
                tTransform.Scale.y = (float)sc.x;
            }
            else
            {
                tTransform.Scale.x = (float)sc.x;
                tTransform.Scale.y = (float)sc.y;
            }

            // Rotation is the first angle in radians after the direction adjustment.
            tTransform.Rotation = (float)a1;

            return tTransform;
        }

        /// <summary>
        /// A mesh to instance, its accumulated world matrix and the shared MeshData holding its
        /// renderer ID.
        /// </summary>
        private struct MeshDrawable
        {
            public GeMesh Drawable;
            public GeMatrix Matrix;
            public MeshData Data;
        }

        private struct PolylineDrawable
        {
            public GePolylines Drawable;
            public GeMatrix Matrix;
        }

        private struct PictureDrawable
        {
            public GePicture Drawable;
            public GeMatrix Matrix;
        }

        /// <summary>
        /// Cache key for picture materials: the same image used as transparent and as opaque gives
        /// two materials.
        /// </summary>
        private struct PictureMaterialData
        {
            public IImage Image;
            public bool Transparent;
        }

        /// <summary>
        /// Cache key for named materials; the room flag separates the variants that differ in
        /// thin-glass mode.
        /// </summary>
        private struct MaterialData
        {
            public String Name;
            public bool IsRoomMaterial;
        }

        /// <summary>
        /// One placement sent in CreateMeshInstances.
        /// </summary>
        private struct MeshInstance
        {
            public long MeshId;
            public long MaterialId;
            public GeMatrix Matrix;
        }

        /// <summary>
        /// Creates a renderer light for every host light that ConvertLight accepts and records its
        /// ID so UpdateLights can erase it.
        /// </summary>
        private void ExportLights()
        {
            var lights = this.mMain.GetLights().GetAllLights();

            if (lights != null)
            {
                foreach (ILight pLight in lights)
                {
                    var tLight = ConvertLight(pLight, this.mScaleFactor);
                    if (tLight != null)
                        this.mLights.Add(this.mOSPRay.CreateLight(tLight));
                }
            }
        }

        /// <summary>
        /// Channels are scaled from 0–255 to 0–1; Color.White gives (1, 1, 1).
        /// </summary>
        public static Light ConvertAmbientLight(Color pColor, double pIntensity)
        {
            var tLight = new Light()
            {
                Type = LightType.Ambient,
                Color = new Vector3f()
                {
                    x = (float)(pColor.R / 255.0),
                    y = (float)(pColor.G / 255.0),
                    z = (float)(pColor.B / 255.0),
                },
                Intensity = (float)pIntensity,
            };

            return tLight;
        }

        /// <summary>
        /// Builds a directional light from degrees of azimuth and altitude. The direction starts on
        /// +Y, is rotated by altitude about X and by azimuth about −Z, then negated. With both
        /// angles at 0 the light points along −Y.
        /// </summary>
        public static Light ConvertSunLight(Color pColor, double pIntensity, double pAzimuth, double pAltitude)
        {
            var tLight = new Light()
            {
                Type = LightType.Directional,
            };

            tLight.Color = pColor.ToVector3f();
            tLight.Intensity = (float)pIntensity;

            var tDir = new GeVec3d(0, 1, 0);
            tDir = GeMatrix.Rotate((pAltitude / 180.0) * Math.PI, 1, 0, 0).Transform(tDir);

            tDir = GeMatrix.Rotate((pAzimuth / 180.0) * Math.PI, 0, 0, -1).Transform(tDir);
            tDir = -tDir;

            tLight.Position = new Vector3f
            {
                x = 0.0f,
                y = 0.0f,
                z = 0.0f,
            };
            tLight.Direction = new Vector3f
            {
                x = (float)tDir.x,
                y = (float)tDir.y,
                z = (float)tDir.z,
            };
            tLight.Size = 0.53f;

            return tLight;
        }

        /// <summary>
        /// Cone maps to Spot, Spot and Sun both map to Directional, and every other type maps to
        /// Point.
        /// </summary>
        private static LightType ConvertLightType(Pelvitor.Plugin.LightType pType)
        {
            switch (pType)
            {
                case Pelvitor.Plugin.LightType.ltCone: return LightType.Spot;
                case Pelvitor.Plugin.LightType.ltSpot: return LightType.Directional;
                case Pelvitor.Plugin.LightType.ltSun: return LightType.Directional;
            }

            return LightType.Point;
        }

        /// <summary>
        /// Returns 0 on success or a nonzero code after an abort. Drawables are exported only after
        /// every optimizer thread has ended, because ExportMesh reads the mesh IDs those threads
        /// set.
        /// </summary>
        private uint ExportScene()
        {
            /* Collect drawables */
            var pMeshes = new List<MeshDrawable>();
            var pPictures = new List<PictureDrawable>();
            var pPolylines = new List<PolylineDrawable>();
            // Collection starts from the root component with a default-constructed matrix.
            this.CollectDrawables(this.mMain.GetGeometry().GetRootComponent(), new GeMatrix(), pMeshes, pPictures, pPolylines);

            /* Optimize and create meshes */
            // Every worker walks the whole of mMeshes; each mesh is taken by the first worker
            // that reaches it.
            var pWorkers = new OptimizeMeshWorker[Environment.ProcessorCount];
            // One worker and thread per processor. Each worker gets the shared mesh list, the
            // optimizer, the renderer and this exporter.
            var pThreads = new Thread[pWorkers.Length];
            for (int i = 0; i < pWorkers.Length; i++)
            {
                pWorkers[i] = new OptimizeMeshWorker(this.mMeshOptimizer, this.mMeshes, this.mOSPRay, this);
                pThreads[i] = new Thread(pWorkers[i].DoOptimize);
                pThreads[i].Start();
            }
            foreach (var t in pThreads)
            {
                // Joining with a 50 ms timeout lets the loop see AbortExport. After an abort it
                // keeps joining, so the method returns only once every thread has ended.
                while (!t.Join(50))
                {
                    if (this.mAbortExport)
                    {
                        foreach (var w in pWorkers)
                            w.DoAbort = true;
                    }
                }
            }

            // After an abort no drawable, instance or light is exported.
            if (this.mAbortExport)
                return 0x80004004;

            /* Export drawables */
            foreach (var tMesh in pMeshes)
                this.ExportMesh(tMesh);
            foreach (var tPicture in pPictures)
                this.ExportPicture(tPicture);
            foreach (var tPolylines in pPolylines)
                this.ExportPolylines(tPolylines);

            // Instances gathered from meshes and pictures are sent together; polylines were
            // already created directly.
            this.CreateMeshInstances();

            return 0;
        }

        /// <summary>
        /// Sends the camera's eye position, normalized view direction and up vector with projection
        /// and depth-of-field settings.
        /// </summary>
        public void ExportCamera(ICamera pCamera)
        {
            GeVec3d tEye, tTarget, tUp;
            pCamera.GetLookAt(out tEye, out tTarget, out tUp);

            // Distance is the eye-to-target length; the direction is divided by it below to give a
            // unit vector.
            var tDir = tTarget - tEye;
            var tDistance = tDir.Length();

            var pParams = new CameraParams()
            {
                Type = pCamera.Projection == CameraProjection.Orthographic ? CameraType.Orthographic : CameraType.Perspective,
                // Perspective: the vertical field of view in degrees. Orthographic: half the
                // visible height (YMag), so the view shows 2 * Fov from bottom to top.
                Fov = (float)(pCamera.Projection == CameraProjection.Orthographic ? pCamera.YMag : pCamera.Fov),
                Distance = (float)tDistance,
                DofEnabled = pCamera.DofEnabled,
                DofDistance = (float)pCamera.DofDistance,
                DofAperture = (float)pCamera.DofAperture,
            };

            var pDir = new Vector3f((float)(tDir.x / tDistance), (float)(tDir.y / tDistance), (float)(tDir.z / tDistance));
            this.mOSPRay.SetCamera(OspRayModule.ToVector3f(tEye), pDir, OspRayModule.ToVector3f(tUp), pParams);
        }

        /// <summary>
        /// Uploads each IImage once and caches its ID by image. The bump-map flag does not change
        /// the upload.
        /// </summary>
        private long ExportTexture(IImage pImage, bool pIsBumpMap)
        {
            long tTexId;
            // The bitmap from ToBitmap is disposed right after its pixels are handed over.
            if (!this.mTextureCache.TryGetValue(pImage, out tTexId))
            {
                using (var pBitmap = pImage.ToBitmap())
                    tTexId = this.CreateTexture(pBitmap);
                this.mTextureCache.Add(pImage, tTexId);
            }
            return tTexId;
        }

        /// <summary>
        /// Loads an image file once per file name. A load failure gives ID 0, and that 0 is cached
        /// too, so the same name is not retried until Initialize runs again.
        /// </summary>
        private long ExportTexture(String pFileName, bool pIsBumpMap)
        {
            long tTexId;
            if (!this.mTextureFileCache.TryGetValue(pFileName, out tTexId))
            {
                Bitmap pBitmap;
                try
                {
                    pBitmap = new Bitmap(pFileName);
                }
                catch (Exception)
                {
                    // A missing or unreadable file gives no texture.
                    pBitmap = null;
                }

                // A using block on a null reference disposes nothing, so a failed load still
                // reaches CreateTexture, which returns 0.
                using (pBitmap)
                    tTexId = this.CreateTexture(pBitmap);
                this.mTextureFileCache.Add(pFileName, tTexId);
            }
            return tTexId;
        }

        /* Hands the bitmap's pixels to the renderer through a temporary RGBA file, rows top to bottom. */
        private long CreateTexture(Bitmap pBitmap)
        {
            // Returns ID 0 for a null bitmap; callers treat 0 as having no texture.
            if (pBitmap == null)
                return 0;

            var tWidth = pBitmap.Width;
            var tHeight = pBitmap.Height;
            var pPixels = new byte[tWidth * tHeight * 4];
            // The bitmap is locked as 32-bit ARGB whatever its own format, so every pixel is 4
            // bytes.
            var pData = pBitmap.LockBits(new Rectangle(0, 0, tWidth, tHeight), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < tHeight; y++)
                Marshal.Copy(pData.Scan0 + y * pData.Stride, pPixels, y * tWidth * 4, tWidth * 4);
            pBitmap.UnlockBits(pData);

            // Format32bppArgb lies in memory as B, G, R, A.
            for (int i = 0; i < pPixels.Length; i += 4)
            {
                // Swapping bytes 0 and 2 of each pixel turns B, G, R, A into R, G, B, A. For
                // example, 10, 20, 30, 255 becomes 30, 20, 10, 255.
                var b = pPixels[i];
                pPixels[i] = pPixels[i + 2];
                pPixels[i + 2] = b;
            }

            var pImage = new ImageBuffer()
            {
                Width = (uint)tWidth,
                Height = (uint)tHeight,
                Format = PixelFormat.RGBA,
                Name = Path.GetTempFileName(),
            };
            // Rows are copied through Stride into a tightly packed buffer of width × 4 bytes per
            // row, so the file holds exactly width × height × 4 bytes.
            File.WriteAllBytes(pImage.Name, pPixels);
            try
            {
                return this.mOSPRay.CreateTexture(pImage);
            }
            finally
            {
                // The temporary file is deleted as soon as CreateTexture returns or throws, so the
                // renderer must read it within that call.
                File.Delete(pImage.Name);
            }
        }

        /// <summary>
        /// Returns null for a switched-off light, and ExportLights skips it.
        /// </summary>
        public static Light ConvertLight(ILight pLight, double pScaleFactor)
        {
            // Switched-off lights are not exported.
            if (!pLight.On)
                return null;

            var tLight = new Light()
            {
                Type = ConvertLightType(pLight.Type),
                Name = pLight.Name,
            };

            tLight.Color = pLight.Color.ToVector3f();
            tLight.Intensity = (float)pLight.Intensity;

            // Only the position is scaled from document units to meters; the direction and angles
            // are passed through unchanged.
            var tPos = pLight.Position;
            tLight.Position = new Vector3f
            {
                x = (float)(tPos.x * pScaleFactor),
                y = (float)(tPos.y * pScaleFactor),
                z = (float)(tPos.z * pScaleFactor),
            };
            tLight.Direction = OspRayModule.ToVector3f(pLight.Direction);
            tLight.OpeningAngle = (float)pLight.OpeningAngle;
            tLight.PenumbraAngle = (float)pLight.PenumbraAngle;

            return tLight;
        }

        /* Private members */
        private IOSPRay mOSPRay;
        /// <summary>
        /// The host entry point used to reach the document, geometry, materials, lights, views and
        /// unit conversion.
        /// </summary>
        private PluginMain mMain;

        private MeshOptimizer mMeshOptimizer;

        /// <summary>
        /// Set by AbortExport from another caller while ExportScene polls it; cleared only in
        /// Initialize.
        /// </summary>
        private bool mAbortExport;
        private double mScaleFactor;

        private bool mPolylineRenderingEnabled;
        private double mPolylineWidthFactor;

        private IView mView;

        /* Models */
        private Dictionary<MeshOptimizer.Mesh, MeshData> mMeshCache;
        /// <summary>
        /// Each distinct MeshData once, in first-seen order; this is the work list handed to the
        /// optimizer workers.
        /// </summary>
        private List<MeshData> mMeshes;
        /// <summary>
        /// Instances gathered during one export and sent in CreateMeshInstances.
        /// </summary>
        private List<MeshInstance> mMeshInstances;

        /* Materials */
        private Dictionary<Color, long> mColorMaterialCache;
        /// <summary>
        /// Named materials keyed by name and room flag, read again by UpdateMaterial to update in
        /// place.
        /// </summary>
        private Dictionary<MaterialData, long> mMaterialCache;
        private Dictionary<PictureMaterialData, long> mPictureMaterialCache;

        /* Textures */
        private Dictionary<IImage, long> mTextureCache;
        /// <summary>
        /// Textures loaded from files, including failed loads stored as 0.
        /// </summary>
        private Dictionary<String, long> mTextureFileCache;

        /* Lights */
        private long mAmbientLightId;
        /// <summary>
        /// Renderer IDs of the sun and HDRI lights; 0 means no such light exists.
        /// </summary>
        private long mSunLightId;
        private long mHDRILightId;

        private ExportOptions mOptions;

        /// <summary>
        /// IDs of the host lights created by ExportLights, erased and rebuilt by UpdateLights.
        /// </summary>
        private List<long> mLights;
    }
}

/*
 * Translates the host document's components, materials and lights into an OSPRay scene through
 * IOSPRay, and keeps that scene in step with later edits. Initialize must run after the
 * constructor and before anything else: it creates every cache, resets the light ids, sets default
 * export options, computes the millimetre scale factor and captures the selected view.
 * CollectDrawables walks the component tree depth-first and pairs each mesh, picture and polyline
 * with its accumulated matrix. ExportMesh and ExportPicture queue MeshInstance records that
 * CreateMeshInstances sends in one batch, while ExportPolylines sends stream lines at once. Caches
 * keyed by color, material name plus room flag, picture image and mesh content let repeated data
 * share one OSPRay id. The Update methods use stored ids to create a light or material the first
 * time and update it in place afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.InteropServices;

using Pelvitor.Plugin;

namespace pelvitor.ospray
{
	public partial class Exporter
	{
		/// <summary>
		/// Only stores the two collaborators; every cache and list stays null until Initialize
		/// runs.
		/// </summary>
		public Exporter(PluginMain pMain, IOSPRay pOSPRay)
		{
			mMain = pMain;
			mOSPRay = pOSPRay;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool Initialize()
		{
			mMeshOptimizer = new MeshOptimizer();

			// Identical meshes map to one MeshData, and mMeshes keeps those unique entries in
			// first-seen order.
			mMeshCache = new Dictionary<MeshOptimizer.Mesh, MeshData>();
			mMeshes = new List<MeshData>();

			mMeshInstances = new List<MeshInstance>();

			// Each call replaces the caches, so OSPRay ids from a previous scene are forgotten.
			mColorMaterialCache = new Dictionary<Color, long>();
			mMaterialCache = new Dictionary<MaterialData, long>();
			mPictureMaterialCache = new Dictionary<PictureMaterialData, long>();

			mTextureCache = new Dictionary<IImage, long>();
			mTextureFileCache = new Dictionary<string, long>();

			// Zero means "not created yet"; the Update methods create a light on zero and update
			// it otherwise.
			mAmbientLightId = 0;
			mSunLightId = 0;
			mHDRILightId = 0;
			mLights = new List<long>();

			mOptions = new ExportOptions();
			mOptions.OverrideAcisQuality = false;
			mOptions.AcisQuality = AcisQuality.NORMAL;
			mOptions.UseThinGlass = false;

			// Length of one document unit in millimetres, e.g. a document measured in metres gives
			// 1000; ExportLights passes it to ConvertLight.
			mScaleFactor = mMain.GetUtils().convertLengthUnit(1.0, mMain.GetDocument().DocumentLengthUnit, LengthUnit.MILLIMETER);

			// Get selected view
			IView lView = mMain.GetViews().getView(mMain.GetViews().SelectedView);
			// The view is stored before the null check, so after a false return mView holds null.
			mView = lView;
			if (lView == null)
			{
				return false;
			}

			// Clears any earlier AbortExport request so it cannot cancel this export.
			mAbortExport = false;

			return true;
		}

		public IOSPRay GetOSPRay()
		{
			return mOSPRay;
		}

		public ExportOptions GetExportOptions()
		{
			return mOptions;
		}

		// ***************************************************************************
		// Export functions for fast rendering
		// ***************************************************************************
		public uint ExportForRendering()
		{
			// Create empty rendering scene
			if (!mOSPRay.NewScene())
			{
				// Any non-zero value means failure to the caller; zero is the only success value.
				return 2147500037; // Can't create empty scene
			}

			// A non-zero result from ExportScene is passed back unchanged, and lights are then not
			// exported.
			uint lResult = ExportScene();
			if (lResult != 0)
			{
				return lResult;
			}

			ExportLights();

			return 0;
		}

		public void UpdateViewCamera()
		{
			ICamera lCamera;
			// A camera entity assigned to the view takes precedence over the view's own camera.
			if (mView.AssignedCameraEntity != null)
			{
				lCamera = mView.AssignedCameraEntity;
			}
			else
			{
				lCamera = mView.Camera;
			}

			ExportCamera(lCamera);
		}

		public void UpdateLights()
		{
			// Remove existing lights
			for (int lInd = 0; lInd < mLights.Count; lInd++)
			{
				// Only lights in mLights are erased; the ambient, sun and HDRI lights have their
				// own ids and survive this rebuild.
				mOSPRay.EraseLight(mLights[lInd]);
			}
			// Clearing the list keeps repeated calls from erasing ids that no longer exist or
			// collecting duplicates.
			mLights.Clear();

			// Export lights with current data
			ExportLights();
		}

		public void UpdateAmbientLight()
		{
			// Convert ambient light data
			Light lLight = ConvertAmbientLight(Color.White, mMain.GetLights().AmbientIntensity);

			// Get / Create ambient light
			long lLightId = mAmbientLightId;
			if (lLightId == 0)
			{
				// Later calls find the stored id and update this same light instead of adding
				// another.
				mAmbientLightId = mOSPRay.CreateLight(lLight);
			}
			else
			{
				mOSPRay.UpdateLight(lLightId, lLight);
			}
		}

		public void UpdateSunLight(Color pColor, double pIntensity, double pAzimuth, double pAltitude)
		{
			// Convert sun light data
			Light lLight = ConvertSunLight(pColor, pIntensity, pAzimuth, pAltitude);

			// Get / Create sun light
			long lLightId = mSunLightId;
			if (lLightId == 0)
			{
				mSunLightId = mOSPRay.CreateLight(lLight);
			}
			else
			{
				mOSPRay.UpdateLight(lLightId, lLight);
			}
		}

		public void RemoveSunLight()
		{
			long lLightId = mSunLightId;
			if (lLightId != 0)
			{
				// Resetting the id to 0 lets the next UpdateSunLight create a fresh light.
				mOSPRay.EraseLight(lLightId);
				mSunLightId = 0;
			}
		}

		public void UpdateHDRILight([MarshalAs(UnmanagedType.U1)] bool pEnabled, string pFileName, double pIntensity)
		{
			// All three conditions must hold; a disabled flag, an empty file name or an intensity
			// of exactly 0 removes the light instead.
			if (pEnabled && !string.IsNullOrEmpty(pFileName) && (pIntensity != 0.0))
			{
				// Create HDRI light
				Light lLight = new Light();
				lLight.Type = LightType.HDRI;
				// Direction and up are fixed; only intensity and texture vary between calls.
				lLight.Direction = new Vector3f(0.0f, 1.0f, 0.0f);
				lLight.Up = new Vector3f(0.0f, 0.0f, 1.0f);
				lLight.Intensity = (float)pIntensity;

				// When the texture id comes back 0 nothing is created or updated, so an existing
				// HDRI light keeps its previous data.
				long lTextureId = ExportTexture(pFileName, false);
				lLight.Texture = lTextureId;

				// Create light
				if (lTextureId != 0)
				{
					// Get / Create HDRI light
					long lLightId = mHDRILightId;
					if (lLightId == 0)
					{
						mHDRILightId = mOSPRay.CreateLight(lLight);
					}
					else
					{
						mOSPRay.UpdateLight(lLightId, lLight);
					}
				}
			}
			else
			{
				// Remove HDRI light
				long lLightId = mHDRILightId;
				if (lLightId != 0)
				{
					// Erase light
					mOSPRay.EraseLight(lLightId);
					mHDRILightId = 0;
				}
			}
		}

		public void UpdateMaterial(string pName)
		{
			if (!string.IsNullOrEmpty(pName))
			{
				// A name can be cached twice, once as a normal and once as a room material,
				// because ConvertMaterial receives a different flag for each; both entries are
				// refreshed in place.
				long lMaterialId = 0;
				// Check for non-room material
				MaterialData lMaterialData = new MaterialData();
				lMaterialData.Name = pName;
				lMaterialData.IsRoomMaterial = false;
				// TryGetValue leaves the id at 0 when the name was never cached, so only materials
				// the scene already holds are updated.
				if (mMaterialCache.TryGetValue(lMaterialData, out lMaterialId) || (lMaterialId != 0))
				{
					DbMaterial lDbMaterial = mMain.GetMaterials().GetMaterial(pName);
					if (lDbMaterial == null)
					{
						// A null lookup ends the method here, so the room-material entry is left
						// as it is as well.
						return;
					}

					// Convert material data
					Material lMaterial = ConvertMaterial(lDbMaterial, false);

					// Update material
					if (lMaterial != null)
					{
						mOSPRay.UpdateMaterial(lMaterialId, lMaterial);
					}
				}

				// Check for room material
                lMaterialId = 0;
				// Same name, other half of the key: looks up the entry made for room-layer meshes.
				lMaterialData.IsRoomMaterial = true;
                if (mMaterialCache.TryGetValue(lMaterialData, out lMaterialId) || (lMaterialId != 0))
                {
					DbMaterial lDbMaterial = mMain.GetMaterials().GetMaterial(pName);

					// Convert material data
					if (lDbMaterial != null)
					{
						Material lMaterial = ConvertMaterial(lDbMaterial, true);

						// Update material
						if (lMaterial != null)
						{
							mOSPRay.UpdateMaterial(lMaterialId, lMaterial);
						}
					}
				}
			}
		}

		public void SetPolylineRendering([MarshalAs(UnmanagedType.U1)] bool pValue)
		{
			// Read by CollectDrawables, so it must be set before collecting to have any effect.
			mPolylineRenderingEnabled = pValue;
		}

		public void SetPolylineWidthFactor(double pValue)
		{
			// Multiplies the polyline radius in ExportPolylines; the field is 0 until this is
			// called.
			mPolylineWidthFactor = pValue;
		}
		
		public void AbortExport()
		{
			// Only raises the flag; Initialize clears it again.
			mAbortExport = true;
		}

		// ***************************************************************************
		// Internal functions
		// ***************************************************************************
		[return: MarshalAs(UnmanagedType.U1)]
		private bool PrepareOSPRayScene()
		{
			// Create empty rendering scene
			return mOSPRay.NewScene() ? true : false;
		}

		/// <summary>
		/// Recurses through component instances, appending to the three caller-owned lists; a null
		/// component adds nothing.
		/// </summary>
		private void CollectDrawables(GeComponent pComponent, GeMatrix pParentMatrix,
			List<MeshDrawable> pCollectedMeshes, List<PictureDrawable> pCollectedPictures, List<PolylineDrawable> pCollectedPolylines)
		{
			if (pComponent != null)
			{
				// Get meshes
				List<GeMesh> lMeshes = pComponent.Meshes;
				if (lMeshes != null)
				{
                    MeshData lMeshData = null;

                    foreach (GeMesh lGeMesh in lMeshes)
					{
						MeshDrawable lColMesh = new MeshDrawable();

						lColMesh.Drawable = lGeMesh;
						lColMesh.Matrix = pParentMatrix;

						// Build cache key for mesh
						MeshOptimizer.Mesh lMOMesh = new MeshOptimizer.Mesh();
						lMOMesh.Vertices = lGeMesh.Vertices;
						lMOMesh.Normals = lGeMesh.Normals;
						lMOMesh.TexCoords = lGeMesh.TexCoords;
						lMOMesh.geMesh = lGeMesh;

						// Re-use mesh data of duplicates
						lMeshData = null;
						// On a miss the new MeshData is added both to the cache and to mMeshes; on
						// a hit the earlier object is shared, so many drawables can point at one
						// MeshData.
						if (!mMeshCache.TryGetValue(lMOMesh, out lMeshData))
						{
							// Create mesh data
							lMeshData = new MeshData(lMOMesh);
							mMeshCache.Add(lMOMesh, lMeshData);
							mMeshes.Add(lMeshData);
						}

						lColMesh.Data = lMeshData;

						pCollectedMeshes.Add(lColMesh);
					}
				}
				
				List<GePicture> lPictures = pComponent.Pictures;
				if (lPictures != null)
				{
					foreach (GePicture lGePicture in lPictures)
					{
						PictureDrawable lPicture = new PictureDrawable();

						lPicture.Drawable = lGePicture;
						lPicture.Matrix = pParentMatrix;

						pCollectedPictures.Add(lPicture);
					}
				}

				// When polyline rendering is off, polylines of this component and of every nested
				// instance are ignored.
				if (mPolylineRenderingEnabled)
				{
					List<GePolylines> lPolylines = pComponent.Polylines;
					if (lPolylines != null)
					{
						foreach (GePolylines lGePolylines in lPolylines)
						{
							PolylineDrawable lPolyline = new PolylineDrawable();

							lPolyline.Drawable = lGePolylines;
							lPolyline.Matrix = pParentMatrix;

							pCollectedPolylines.Add(lPolyline);
						}
					}
				}

				// Walk instances
				List<GeComponentInstance> lInstances = pComponent.Instances;
				if (lInstances != null)
				{
					foreach (GeComponentInstance lInstance in lInstances)
					{
						// Skip camera symbol
						if (string.Compare("72_EGR_BASE_CAMERA", lInstance.Layer) == 0)
						{
							continue;
						}

						// Calculate instance matrix
						GeMatrix lInstMatrix = new GeMatrix(pParentMatrix);
						lInstMatrix = lInstMatrix.PreMult(lInstance.Transform);

						// Walk instance object
						CollectDrawables(lInstance.Component, lInstMatrix, pCollectedMeshes, pCollectedPictures, pCollectedPolylines);
					}
				}
			}
		}

		private void ExportMesh(MeshDrawable pMesh)
		{
			GeMesh lMesh = pMesh.Drawable;
			if (lMesh != null)
			{
				MeshData lMeshData = pMesh.Data;
				if (lMeshData != null)
				{
					long lMeshDataId = lMeshData.Id;
					// A negative id produces no instance; MaterialId stays 0 here, so this method
					// assigns no material of its own.
					if (lMeshDataId >= 0)
					{
						// Store mesh instance for later export
						MeshInstance lMeshInstance = new MeshInstance();

						lMeshInstance.MeshId = lMeshDataId;
						lMeshInstance.MaterialId = 0;
						lMeshInstance.Matrix = pMesh.Matrix;

						mMeshInstances.Add(lMeshInstance);
					}
				}
			}
		}

		private void ExportPicture(PictureDrawable pPicture)
		{
			GePicture lPicture = pPicture.Drawable;
			if (lPicture != null)
			{
				if (lPicture.Image != null)
				{
					// Convert material for image only
					long lMaterialId = -1;
					// Keyed by image and transparency, so the same image used opaque and
					// transparent gets two materials.
					PictureMaterialData lMaterialData = new PictureMaterialData();
					lMaterialData.Image = lPicture.Image;
					lMaterialData.Transparent = lPicture.Transparent;

					// On a miss TryGetValue sets the id to 0; if conversion then returns null the
					// id stays 0, no picture is drawn and nothing is cached, so the next use tries
					// again.
					if (!mPictureMaterialCache.TryGetValue(lMaterialData, out lMaterialId))
					{
						// Create texture material of type diffuse only
						DbMaterial lDbMaterial = new DbMaterial();
						lDbMaterial.DiffuseTextureImage = lPicture.Image;

						// Convert material data
						Material lMaterial = ConvertMaterial(lDbMaterial, false);
						if (lMaterial != null)
						{
							// Disable transparency on non-transparent pictures
							if (!lMaterialData.Transparent)
							{
								lMaterial.DiffuseTextureHasAlpha = false;
							}

							// Create material
							lMaterialId = mOSPRay.CreateMaterial(lMaterial);

							// Store picture material for re-use
							mPictureMaterialCache.Add(lMaterialData, lMaterialId);
						}
					}

					if (lMaterialId != 0)
					{
						// Create picture mesh
						float[] lVertices = new float[4 * 3];
						// Unit square in the XY plane with corners (0,0), (0,1), (1,1), (1,0);
						// each texture coordinate matches its vertex so the image fills the
						// square.
						lVertices[0] = 0.0f; lVertices[1] = 0.0f; lVertices[2] = 0.0f;
						lVertices[3] = 0.0f; lVertices[4] = 1.0f; lVertices[5] = 0.0f;
						lVertices[6] = 1.0f; lVertices[7] = 1.0f; lVertices[8] = 0.0f;
						lVertices[9] = 1.0f; lVertices[10] = 0.0f; lVertices[11] = 0.0f;

						float[] lTexCoords = new float[4 * 2];
						lTexCoords[0] = 0.0f; lTexCoords[1] = 0.0f;
						lTexCoords[2] = 0.0f; lTexCoords[3] = 1.0f;
						lTexCoords[4] = 1.0f; lTexCoords[5] = 1.0f;
						lTexCoords[6] = 1.0f; lTexCoords[7] = 0.0f;

						uint[] lIndices = new uint[2 * 3];
						// Two triangles, 0-1-2 and 0-2-3, share the diagonal from corner 0 to
						// corner 2.
						lIndices[0] = 0; lIndices[1] = 1; lIndices[2] = 2;
						lIndices[3] = 0; lIndices[4] = 2; lIndices[5] = 3;

						// Every picture gets its own quad mesh; only the material is shared
						// through the cache.
						long lMeshId = mOSPRay.CreateMesh(lVertices, null, lTexCoords, lIndices, lMaterialId);

						// Calculate picture matrix
						GeVec3d lU = lPicture.U.ToVec3d();
						GeVec3d lV = lPicture.V.ToVec3d();
						// The third axis is U×V, e.g. U=(2,0,0) and V=(0,1,0) give W=(0,0,2), so
						// the square is stretched to a 2 by 1 rectangle placed at Origin.
						GeVec3d lW = lU.CrossProduct(lV);
						GeVec3d lT = lPicture.Origin.ToVec3d();
						GeMatrix lPictureMatrix = new GeMatrix(lU, lV, lW, lT);

						// Update mesh instance matrix
						GeMatrix lMatrix = new GeMatrix(pPicture.Matrix);
						// The picture's own placement is applied first, then the accumulated
						// instance matrix.
						lMatrix = lMatrix.PreMult(lPictureMatrix);

						// Store mesh instance for later export
						MeshInstance lMeshInstance = new MeshInstance();

						lMeshInstance.MeshId = lMeshId;
						lMeshInstance.MaterialId = lMaterialId;
						lMeshInstance.Matrix = lMatrix;

						mMeshInstances.Add(lMeshInstance);
					}
				}
			}
		}

		private void ExportPolylines(PolylineDrawable pPolyline)
		{
			GePolylines lPolylines = pPolyline.Drawable;
			if (lPolylines != null)
			{
				// Convert color
				long lMaterialId = GetOrCreateColorMaterial(lPolylines.Color);
				lPolylines = pPolyline.Drawable;
				// Each entry of Lengths counts consecutive vertices of one polyline, e.g. Lengths
				// {3,2} uses vertices 0-2 for the first line and 3-4 for the second.
				int[] lLengths = lPolylines.Lengths;
				GeVec3f[] lVertices = lPolylines.Vertices;

				// Skip camera target rendering
				if (string.Compare("*ADSK_SYSTEM_LIGHTS", lPolylines.Layer) != 0)
				{
					int lVertBase = 0;
					int lIndex = 0;
					while (lIndex < lLengths.Length)
					{
						// Copy over points
						int lCount = lLengths[lIndex];
						GeVec3f[] lPointArray = new GeVec3f[lCount];
						for (int lPtIndex = 0; lPtIndex < lCount; lPtIndex++)
						{
							// Points are transformed to world space here because stream lines are
							// not instanced.
							lPointArray[lPtIndex] = pPolyline.Matrix.Transform(lVertices[lPtIndex + lVertBase]);
						}

						// Set minimum width based on scale factor
						double lLineWidth = pPolyline.Drawable.LineWidth;
						// Widths at or below 0.00005 are raised to 0.00005; half the width becomes
						// the radius, e.g. width 0.2 with factor 1 gives 0.1.
						double lMinWidth = lLineWidth > 0.00005 ? lLineWidth : 0.00005;
						double lWidth = mPolylineWidthFactor * (lMinWidth * 0.5);

						mOSPRay.CreateStreamLines(PointsToFloats(lPointArray), lMaterialId, (float)lWidth);

						lVertBase += lCount;
						lIndex++;
					}
				}
			}
		}

		private void CreateMeshInstances()
		{
			DateTime lNow = DateTime.Now;

			int lCount = mMeshInstances.Count;
			// Three parallel arrays of equal length, index i describing queued instance i, are
			// sent in a single call.
			long[] lMeshArray = new long[lCount];
			long[] lMaterialArray = new long[lCount];
			float[][] lMatrixArray = new float[lCount][];

			// Copy over from internal structure
			for (int lIndex = 0; lIndex < lCount; lIndex++)
			{
				lMeshArray[lIndex] = mMeshInstances[lIndex].MeshId;
				lMaterialArray[lIndex] = mMeshInstances[lIndex].MaterialId;
				lMatrixArray[lIndex] = MatrixToFloats(mMeshInstances[lIndex].Matrix);
			}

			mOSPRay.CreateMeshInstances(lMeshArray, lMaterialArray, lMatrixArray);

			// Elapsed time, rounded to whole milliseconds, is written to the console.
			TimeSpan lDelta = DateTime.Now - lNow;
			lDelta = TimeSpan.FromMilliseconds(Math.Round(lDelta.TotalMilliseconds, 0));
			Console.WriteLine("CreateMeshInstances" + ": " + lDelta);
		}

		/// <summary>
		/// Returns -1 only for a null mesh; otherwise a named, converted material or, as a
		/// fallback, a color material for the mesh color.
		/// </summary>
		public long ExportMeshMaterial(GeMesh pMesh)
		{
			if (pMesh == null)
			{
				return -1;
			}

			long lMaterialId = -1;
			DbMaterial lDbMaterial;
			// Get / Create material
			bool lIsRoomMaterial = false;
			if (!string.IsNullOrEmpty(pMesh.Layer))
			{
				// Meshes on a layer whose name contains this text get the room-material conversion
				// and their own cache entry.
				lIsRoomMaterial = pMesh.Layer.Contains("72_EGR_ROOM5");
			}
			if (pMesh.Material != null)
			{
				// Check for cached material
				MaterialData lMaterialData = new MaterialData();
				lMaterialData.Name = pMesh.Material;
				lMaterialData.IsRoomMaterial = lIsRoomMaterial;
				if (mMaterialCache.TryGetValue(lMaterialData, out lMaterialId))
				{
					return lMaterialId;
				}

				lDbMaterial = mMain.GetMaterials().GetMaterial(pMesh.Material);
				// Materials that take their diffuse color from the drawable, unknown names and
				// failed conversions fall through to the color material; those are not cached
				// under the name, so later meshes repeat the lookup.
				if ((lDbMaterial != null) && (lDbMaterial.UseDiffuseColorFromDrawable == false))
				{
					// Convert material data
					Material lMaterial = ConvertMaterial(lDbMaterial, lIsRoomMaterial);

					if (lMaterial != null)
					{
						// Create material
						lMaterialId = mOSPRay.CreateMaterial(lMaterial);

						// Store model material for re-use
						mMaterialCache.Add(lMaterialData, lMaterialId);
						return lMaterialId;
					}
				}
			}

			// Create simple color material as backup
			lMaterialId = GetOrCreateColorMaterial(pMesh.Color);
			return lMaterialId;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsMeshTextured(GeMesh pMesh)
		{
			if (pMesh == null)
			{
				return false;
			}

			DbMaterial lDbMaterial = mMain.GetMaterials().GetMaterial(pMesh.Material);
			// True when the database material has a diffuse or a bump texture image; the material
			// caches are not consulted.
			return ((lDbMaterial != null) && (lDbMaterial.DiffuseTextureImage != null || lDbMaterial.BumpTextureImage != null)) ? true : false;
		}

		/// <summary>
		/// One color material per distinct Color key; System.Drawing.Color equality also compares
		/// named-color state, so a named color and the same ARGB value get separate entries.
		/// </summary>
		private long GetOrCreateColorMaterial(Color pColor)
		{
			long lMaterialId = 0;
			if (!mColorMaterialCache.TryGetValue(pColor, out lMaterialId))
			{
				// Convert color
				Vector3f lColor = ConvertColorColor(pColor);
				lMaterialId = mOSPRay.CreateColorMaterial(lColor);

				// Store color material for re-use
				mColorMaterialCache.Add(pColor, lMaterialId);
			}

			return lMaterialId;
		}

		private void HandleOldMaterials(DbMaterial pDbMat, Material pMat)
		{
			if (pMat != null && pDbMat != null)
			{
				string uuid = pDbMat.Id;
				if (!string.IsNullOrEmpty(uuid))
				{
					// Identifiers are compared exactly and case-sensitively; matching materials
					// have their converted type and parameters overwritten.
					if (uuid.Equals("FA3503A0-06F9-48C1-8EB8-D2CD95DDCD52") || uuid.Equals("11745542-FB52-4001-A2FF-6B8988107C87"))
					{
						pMat.Type = MaterialType.Glass;
						pMat.Refraction = 1.55f;
					}
					else if (uuid.Equals("9B0DBE6B-4D76-4691-89BC-20F784407D30"))
					{
						pMat.Type = MaterialType.Metal;
						pMat.Reflectivity = 0.5f;
						pMat.DiffuseColor = new Vector3f(0.82f, 0.82f, 0.82f);
						pMat.SpecularColor = new Vector3f(1.0f, 1.0f, 1.0f);
						pMat.Shininess = 60.0f;
					}
				}
			}
		}

		/// <summary>
		/// Five host types map explicitly; any other value becomes PlasticMatte.
		/// </summary>
		private MaterialType ConvertMaterialType(Pelvitor.Plugin.MaterialType pType)
		{
			switch (pType)
			{
				case Pelvitor.Plugin.MaterialType.GLASS:
					return MaterialType.Glass;
				case Pelvitor.Plugin.MaterialType.GLASS_TRANSLUCENT:
					return MaterialType.GlassTranslucent;
				case Pelvitor.Plugin.MaterialType.METAL:
					return MaterialType.Metal;
				case Pelvitor.Plugin.MaterialType.METAL_POLISHED:
					return MaterialType.MetalPolished;
				case Pelvitor.Plugin.MaterialType.PLASTIC_GLOSSY:
					return MaterialType.PlasticGlossy;
				default:
					return MaterialType.PlasticMatte;
			}
		}

		/// <summary>
		/// Returns null for a null matrix; otherwise splits the matrix into origin, a rotation, a
		/// scale and a second rotation, and keeps only 2D offset, scale and a rotation angle in
		/// radians.
		/// </summary>
		private TextureTransform ConvertTextureMatrix(GeMatrix pMatrix)
		{
			if (pMatrix == null)
			{
				return null;
			}

			TextureTransform lTransform = new TextureTransform();

			// Decompose AutoCAD texture matrix
			GeVec3d lOrigin = new GeVec3d();
			GeQuat lFM0 = new GeQuat();
			GeVec3d lScale = new GeVec3d();
			GeQuat lFM1 = new GeQuat();

			pMatrix.Decompose(out lOrigin, out lFM0, out lScale, out lFM1);

			// Convert origin (offset)
			lTransform.Offset.x = (float)lOrigin.x;
			lTransform.Offset.y = (float)lOrigin.y;

			// Convert first AxisAngle (rotation)
			lFM0.GetRotate(out double lRotAngle, out double lX, out double lY, out double lZ);
			// An axis pointing toward negative Z turns the angle into 2π minus the angle, e.g. 90°
			// about -Z becomes 270° about +Z.
			if (lZ < 0.0)
			{
				lRotAngle = 2.0 * Math.PI - lRotAngle;
			}

			// Convert second AxisAngle (scale)
			lFM1.GetRotate(out double lScaleAngle, out double lScaleX, out double lScaleY, out double lScaleZ);
			// The second rotation uses the opposite sign test, flipping the angle when its axis
			// has positive Z.
			if (lScaleZ > 0.0)
			{
				lScaleAngle = 2.0 * Math.PI - lScaleAngle;
			}

			// Compare rotation angles and account for possibly swapped scale
			double lAngleTest = Math.Abs(Math.Abs(lScaleAngle) - Math.Abs(lRotAngle));

			// When the two angles differ by about 90° or 270° (within 0.1 radian) the X and Y
			// scales are swapped, e.g. rotation 0 with scale angle π/2 gives a difference of π/2
			// and swaps them.
			if (Math.Abs(lAngleTest - (Math.PI / 2)) < 0.1 || Math.Abs(lAngleTest - (3.0 * (Math.PI / 2))) < 0.1)
			{
				lTransform.Scale.x = (float)lScale.y;
				lTransform.Scale.y = (float)lScale.x;
			}
			else
			{
				lTransform.Scale.x = (float)lScale.x;
				lTransform.Scale.y = (float)lScale.y;
			}

			lTransform.Rotation = (float)lRotAngle;

			return lTransform;
		}

		private void ExportLights()
		{
			// Collect all lights
			ReadOnlyCollection<ILight> lLights = mMain.GetLights().GetAllLights();
			if (lLights != null)
			{
				foreach (ILight lLight in lLights)
				{
					// Lights whose conversion returns null are skipped; the ids of created lights
					// go into mLights so UpdateLights can erase them.
					Light lOSPLight = ConvertLight(lLight, mScaleFactor);
					if (lOSPLight != null)
					{
						mLights.Add(mOSPRay.CreateLight(lOSPLight));
					}
				}
			}
		}

		// ***************************************************************************
		// Data conversion methods
		// ***************************************************************************
		public static Light ConvertAmbientLight(Color pColor, double pIntensity)
		{
			Light lLight = new Light();

			lLight.Type = LightType.Ambient;
			// Channels are scaled from 0-255 to 0-1, so white becomes (1,1,1).
			lLight.Color = new Vector3f((float)(pColor.R / 255.0f), (float)(pColor.G / 255.0f), (float)(pColor.B / 255.0f));
			lLight.Intensity = (float)pIntensity;

			return lLight;
		}

		public static Light ConvertSunLight(Color pColor, double pIntensity, double pAzimuth, double pAltitude)
		{
			Light lLight = new Light();

			lLight.Type = LightType.Directional;

			lLight.Color = ConvertColorColor(pColor);
			lLight.Intensity = (float)pIntensity;

			// Rotate direction according to angles
			GeVec3d lV0 = new GeVec3d(0.0, 1.0, 0.0);
			GeVec3d lV1, lV2, lV3;

			lV1 = GeMatrix.Rotate(pAltitude * Math.PI / 180.0, 1.0, 0, 0).Transform(lV0);
			lV2 = GeMatrix.Rotate(pAzimuth * Math.PI / 180.0, 0.0, 0, -1.0).Transform(lV1);
			lV3 = -lV2;

			lLight.Position = new Vector3f(0.0f, 0.0f, 0.0f);
			lLight.Direction = new Vector3f((float)lV3.x, (float)lV3.y, (float)lV3.z);
			lLight.Size = 0.53f;

			return lLight;
		}

		/// <summary>
		/// Spot, directional and floodlight map to Spot, Directional and Quad; every other type
		/// becomes Point.
		/// </summary>
		private static LightType ConvertLightType(Pelvitor.Plugin.LightType pType)
		{
			if (pType == Pelvitor.Plugin.LightType.SPOTLIGHT)
			{
				return LightType.Spot;
			}
			else if (pType == Pelvitor.Plugin.LightType.DIRECTIONAL)
			{
				return LightType.Directional;
			}
			else if (pType == Pelvitor.Plugin.LightType.FLOODLIGHT)
			{
				return LightType.Quad;
			}

			// Something not supported
			return LightType.Point;
		}

		/// <summary>
		/// Pairs a mesh with its accumulated matrix and the possibly shared MeshData found through
		/// mMeshCache.
		/// </summary>
		private struct MeshDrawable
		{
			public GeMesh Drawable;
			public GeMatrix Matrix;
			public MeshData Data;
		}

		private struct PictureDrawable
		{
			public GePicture Drawable;
			public GeMatrix Matrix;
		}

		private struct PolylineDrawable
		{
			public GePolylines Drawable;
			public GeMatrix Matrix;
		}

		/// <summary>
		/// One queued placement; CreateMeshInstances turns the list of these into its three
		/// parallel arrays.
		/// </summary>
		private struct MeshInstance
		{
			public long MeshId;
			public long MaterialId;
			public GeMatrix Matrix;
		}

		/// <summary>
		/// Dictionary key compared field by field, so two keys match only when both name and room
		/// flag are equal.
		/// </summary>
		private struct MaterialData
		{
			public string Name;
			public bool IsRoomMaterial;
		}

		/// <summary>
		/// Dictionary key matching on the image object's own equality together with the
		/// transparency flag.
		/// </summary>
		private struct PictureMaterialData
		{
			public IImage Image;
			public bool Transparent;
		}

		private IOSPRay mOSPRay;
		private PluginMain mMain;

		private MeshOptimizer mMeshOptimizer;
		/// <summary>
		/// Maps mesh content to shared MeshData; mMeshes holds the same values in insertion order.
		/// </summary>
		private Dictionary<MeshOptimizer.Mesh, MeshData> mMeshCache;
		private List<MeshData> mMeshes;
		/// <summary>
		/// Filled by ExportMesh and ExportPicture; CreateMeshInstances reads it but does not clear
		/// it.
		/// </summary>
		private List<MeshInstance> mMeshInstances;
		private Dictionary<Color, long> mColorMaterialCache;
		private Dictionary<MaterialData, long> mMaterialCache;
		private Dictionary<PictureMaterialData, long> mPictureMaterialCache;
		private Dictionary<IImage, long> mTextureCache;
		private Dictionary<string, long> mTextureFileCache;

		/// <summary>
		/// Zero means no such light exists in the scene yet.
		/// </summary>
		private long mAmbientLightId;
		private long mSunLightId;
		private long mHDRILightId;

		private ExportOptions mOptions;
		private bool mAbortExport;
		private double mScaleFactor;

		private bool mPolylineRenderingEnabled;
		private double mPolylineWidthFactor;

		private IView mView;
		/// <summary>
		/// Ids from ExportLights only; the ambient, sun and HDRI ids are kept separately above.
		/// </summary>
		private List<long> mLights;
	}
}

/*
 * Writes the selected view's scene to a file as one JSON object through OsprayJsonWriter: a camera
 * object, a renderer object, then arrays of lights, materials, meshes and instances, in that
 * order. Export opens the root object and closes the writer in a finally block, so the file is
 * closed even when a step throws. Every light goes through Exporter's conversion helpers, then
 * through a writer for its type, and these writers share BeginLight. Meshes are gathered by a
 * recursive walk over the component tree that composes transforms. Each distinct mesh is then
 * optimized and written once, while every placement becomes an instance that refers to the mesh by
 * id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;

using Pelvitor.Plugin;

namespace pelvitor.ospray
{
	/// <summary>
	/// Exports a form Pelvitor scene into an ospray scene
	/// </summary>
	partial class JobExporter
	{
		private PluginMain mMain;
		
		public JobExporter(PluginMain pMain) {
			mMain = pMain;
		}
		
		/// <summary>
		/// Writes the scene of the selected view as an OSPRay job file: camera, render settings,
		/// lights, materials, meshes and their instances.
		/// </summary>
		public void Export(string pFileName) {
			IView view = mMain.GetViews().getView(mMain.GetViews().SelectedView);
			OsprayJsonWriter json = new OsprayJsonWriter(pFileName);
			try {
				json.BeginObject(null);
				// The camera entity assigned to the view is used when there is one; otherwise the
				// view's own camera is used.
				ExportCamera(json, view.AssignedCameraEntity != null ? view.AssignedCameraEntity : view.Camera);
				ExportRenderer(json, view);
				ExportLights(json);
				ExportMeshes(json);
				json.EndObject();
			}
			finally {
				json.Close();
			}
		}
		
		private void ExportCamera(OsprayJsonWriter json, ICamera pCamera) {
			GeVec3d eye, target, up;
			pCamera.GetLookAt(out eye, out target, out up);
			
			json.BeginObject("camera");
			json.Write("position", OspRayModule.ToVector3f(eye));
			// The direction is the target minus the eye and is written without scaling, so eye
			// (0,0,5) and target (0,0,0) give (0,0,-5).
			json.Write("direction", OspRayModule.ToVector3f(target - eye));
			json.Write("up", OspRayModule.ToVector3f(up));
			if (pCamera.Projection == CameraProjection.Orthographic) {
				json.Write("type", "orthographic");
				// Twice YMag is written as the height, so a YMag of 5 gives 10.
				json.Write("height", 2.0 * pCamera.YMag);
			} else {
				json.Write("type", "perspective");
				json.Write("fovy", pCamera.Fov);
			}
			// The focus fields appear only when depth of field is enabled.
			if (pCamera.DofEnabled) {
				json.Write("focusDistance", pCamera.DofDistance);
				json.Write("apertureRadius", pCamera.DofAperture);
			}
			json.EndObject();
		}
		
		private void ExportRenderer(OsprayJsonWriter json, IView pView) {
			RenderSettings settings = mMain.GetRenderer().GetRenderSettings();
			
			json.BeginObject("renderer");
			json.Write("width", pView.Width);
			json.Write("height", pView.Height);
			json.Write("pathtracingDepth", settings.PathtracingDepth);
			json.Write("varianceThreshold", settings.VarianceThreshold);
			json.EndObject();
		}
		
		private void ExportLights(OsprayJsonWriter json) {
			Renderer renderer = mMain.GetRenderer();
			
			json.BeginArray("lights");
			// The ambient light is always passed in, as white scaled by the ambient intensity;
			// ExportLight still drops it when the converted light is null or has zero intensity.
			ExportLight(json, Exporter.ConvertAmbientLight(Color.White, mMain.GetLights().AmbientIntensity), "ambient");
			if (renderer.SunEnabled) {
				ExportLight(json, Exporter.ConvertSunLight(renderer.SunColor, renderer.SunPower, renderer.SunAzimuth, renderer.SunAltitude), "sun");
			}
			// Scene lights are scaled to metres as the render export scales them.
			double scaleFactor = mMain.GetUtils().convertLengthUnit(1.0, mMain.GetDocument().DocumentLengthUnit, LengthUnit.Meter);
			List<ILight> lights = mMain.GetLights().GetAllLights();
			for (int i = 0; i < lights.Count; i++) {
				// Ids follow list positions, so a skipped light leaves a gap: light0, then light2.
				ExportLight(json, Exporter.ConvertLight(lights[i], scaleFactor), "light" + i);
			}
			json.EndArray();
		}
		
		/// <summary>
		/// Writes one material per material name or mesh colour, each distinct mesh once, optimized
		/// as for rendering, and one instance per placement of a mesh in the scene.
		/// </summary>
		private void ExportMeshes(OsprayJsonWriter json) {
			List<GeMesh> placedMeshes = new List<GeMesh>();
			List<GeMatrix> placements = new List<GeMatrix>();
			// placedMeshes and placements stay parallel, with index i of each describing one
			// placement; a mesh reached through several instances appears several times.
			CollectMeshes(mMain.GetGeometry().GetRootComponent(), new GeMatrix(), placedMeshes, placements);
			
			MeshOptimizer optimizer = new MeshOptimizer();
			Dictionary<GeMesh, int> meshIds = new Dictionary<GeMesh, int>();
			List<MeshOptimizer.IndexedMesh> meshes = new List<MeshOptimizer.IndexedMesh>();
			List<int> meshMaterials = new List<int>();
			Dictionary<string, int> materialIds = new Dictionary<string, int>();
			
			json.BeginArray("materials");
			// Each GeMesh key is optimized and given a material only once; later placements reuse
			// its entry in meshIds.
			foreach (GeMesh geMesh in placedMeshes) {
				if (meshIds.ContainsKey(geMesh)) {
					continue;
				}
				MeshOptimizer.IndexedMesh optimized = optimizer.GetOptimizedMesh(new MeshOptimizer.Mesh() {
					Vertices = geMesh.Vertices, Normals = geMesh.Normals, TexCoords = geMesh.TexCoords, geMesh = geMesh });
				// A mesh the optimizer rejects gets no id, and its instances are left out.
				meshIds.Add(geMesh, optimized == null ? -1 : meshes.Count);
				if (optimized == null) {
					continue;
				}
				
				// As in the render export, a material that takes its colour from the drawable
				// gives way to a colour material of the mesh's own colour.
				DbMaterial dbMaterial = mMain.GetMaterials().GetMaterial(geMesh.Material);
				bool named = dbMaterial != null && !dbMaterial.UseDiffuseColorFromDrawable;
				// Colour keys are "#" plus eight hex ARGB digits, so opaque red becomes
				// "#FFFF0000"; named materials are keyed by their name.
				string key = named ? geMesh.Material : "#" + geMesh.Color.ToArgb().ToString("X8");
				int materialId;
				if (!materialIds.TryGetValue(key, out materialId)) {
					// Material ids are handed out in order of first appearance (0, 1, 2 and so
					// on), and each material object is written only the first time its key is
					// seen.
					materialId = materialIds.Count;
					materialIds.Add(key, materialId);
					json.BeginObject(null);
					json.Write("id", materialId);
					json.Write("name", key);
					json.Write("diffuseColor", (named ? dbMaterial.DiffuseColor : geMesh.Color).ToVector3f());
					json.EndObject();
				}
				// meshes and meshMaterials stay parallel, and a mesh's id is its index here, which
				// matches the meshes.Count stored in meshIds just before this add.
				meshes.Add(optimized);
				meshMaterials.Add(materialId);
			}
			json.EndArray();
			
			json.BeginArray("meshes");
			for (int i = 0; i < meshes.Count; i++) {
				json.BeginObject(null);
				json.Write("id", i);
				json.Write("material", meshMaterials[i]);
				json.Write("vertices", meshes[i].Vertices.ToFloatArray());
				// Normals are written only when the optimized mesh has them.
				if (meshes[i].Normals != null) {
					json.Write("normals", meshes[i].Normals.ToFloatArray());
				}
				json.Write("indices", meshes[i].Indices);
				json.EndObject();
			}
			json.EndArray();
			
			json.BeginArray("instances");
			for (int i = 0; i < placedMeshes.Count; i++) {
				// This lookup cannot miss, because the materials loop added every placed mesh to
				// meshIds, with -1 for rejected ones.
				int meshId = meshIds[placedMeshes[i]];
				if (meshId < 0) {
					continue;
				}
				json.BeginObject(null);
				json.Write("mesh", meshId);
				json.Write("transform", placements[i].ToFloatArray());
				json.EndObject();
			}
			json.EndArray();
		}
		
		/// <summary>
		/// Recurses depth first: the component's own meshes are recorded with the matrix reached so
		/// far, then each child instance is visited with its transform applied on top. A null
		/// component ends that branch.
		/// </summary>
		private void CollectMeshes(GeComponent pComponent, GeMatrix pMatrix, List<GeMesh> pMeshes, List<GeMatrix> pMatrices) {
			if (pComponent == null) {
				return;
			}
			foreach (GeMesh mesh in pComponent.Meshes) {
				pMeshes.Add(mesh);
				pMatrices.Add(pMatrix);
			}
			foreach (GeComponentInstance instance in pComponent.Instances) {
				// Left out as the render leaves it out: the camera base geometry never shows.
				if (String.Compare("72_BRAMETRA_BASE_CAMERA", instance.Layer) == 0) {
					continue;
				}
				// Transforms compose down the tree, so a mesh nested two instances deep carries
				// both instance transforms.
				CollectMeshes(instance.Component, new GeMatrix(pMatrix).PreMult(instance.Transform), pMeshes, pMatrices);
			}
		}
		
		/// <summary>
		/// Opens a light's object with what every light has; the caller adds its own fields and
		/// closes it.
		/// </summary>
		private void BeginLight(OsprayJsonWriter json, Light pLight, string pId, string pType) {
			json.BeginObject(null);
			json.Write("id", pId);
			json.Write("type", pType);
			json.Write("color", pLight.Color);
			json.Write("intensity", pLight.Intensity);
		}
		
		private void ExportAmbientLight(OsprayJsonWriter json, Light pLight, string pId) {
			BeginLight(json, pLight, pId, "ambient");
			json.EndObject();
		}

		private void ExportSpotLight(OsprayJsonWriter json, Light pLight, string pId) {
			BeginLight(json, pLight, pId, "spot");
			json.Write("position", pLight.Position);
			json.Write("direction", pLight.Direction);
			json.Write("openingAngle", pLight.OpeningAngle);
			json.Write("penumbraAngle", pLight.PenumbraAngle);
			json.EndObject();
		}

		private void ExportPointLight(OsprayJsonWriter json, Light pLight, string pId) {
			// A point light is written as an OSPRay sphere light, with its Size as the radius.
			BeginLight(json, pLight, pId, "sphere");
			json.Write("position", pLight.Position);
			json.Write("radius", pLight.Size);
			json.EndObject();
		}

		private void ExportDirectionalLight(OsprayJsonWriter json, Light pLight, string pId) {
			BeginLight(json, pLight, pId, "distant");
			json.Write("direction", pLight.Direction);
			// For a directional light, Size is written as the angular diameter.
			json.Write("angularDiameter", pLight.Size);
			json.EndObject();
		}

		private void ExportAreaLight(OsprayJsonWriter json, Light pLight, string pId) {
			BeginLight(json, pLight, pId, "quad");
			json.Write("position", pLight.Position);
			json.Write("edge1", pLight.Edge1);
			json.Write("edge2", pLight.Edge2);
			json.EndObject();
		}

		private void ExportLight(OsprayJsonWriter json, Light pLight, string pId) {
			// Null and zero-intensity lights are dropped, and a light type that no case handles
			// writes nothing.
			if (pLight == null || pLight.Intensity == 0) {
				return;
			}
			switch(pLight.Type) {
				case LightType.Ambient:
					ExportAmbientLight(json, pLight, pId);
					break;
				case LightType.Spot:
					ExportSpotLight(json, pLight, pId);
					break;
				case LightType.Point:
					ExportPointLight(json, pLight, pId);
					break;
				case LightType.Directional:
					ExportDirectionalLight(json, pLight, pId);
					break;
				case LightType.Area:
					ExportAreaLight(json, pLight, pId);
					break;
			}
		}			
	}
}

using System.Collections.Generic;
using Pelvitor.Plugin;

namespace pelvitor.ospray
{
	/// <summary>
	/// Runnable for parallelized mesh optimization.
	/// </summary>
	class OptimizeMeshWorker {
		/// <summary>
		/// Highest number of meshes this worker has walked through, including skipped ones, so it
		/// can be read from another thread while the worker runs.
		/// </summary>
		public volatile int			CurrentProgress;
		/// <summary>
		/// Set from another thread to stop the worker before its next mesh; the mesh being
		/// optimized is still finished.
		/// </summary>
		public volatile bool		DoAbort;
		
		// references
		private MeshOptimizer		mOptimizer;
		private List<MeshData> mData;
		private IOSPRay				mOSPRay;
		private Exporter			mExporter;
		
		public OptimizeMeshWorker(MeshOptimizer pOptimizer, List<MeshData> pData, IOSPRay pOSPRay, Exporter pExporter) {
			mOptimizer = pOptimizer;
			mData = pData;
			mOSPRay  =pOSPRay;
			mExporter = pExporter;
			CurrentProgress = 0;
			DoAbort = false;
		}
		
		/// <summary>
		/// Threaded mesh optimization method, called by worker threads.
		/// </summary>
		public void DoOptimize() {
			int finishedCount = 0;
			
			// optimize
			foreach (MeshData data in mData) {
				if (DoAbort) {
					break;
				}
				
				// mark optimization as due
				bool doOptimize = false;
				// Checking and clearing the flag under a lock on the mesh means that when several
				// workers share the list, only one of them optimizes each mesh.
				lock (data) {
					if (data.DoOptimize) {
						doOptimize = true;
						data.DoOptimize = false;
					}
				}
				
				if (doOptimize == true) {
					// optimize and create mesh
					MeshOptimizer.IndexedMesh optimized = mOptimizer.GetOptimizedMesh(data.RawMesh);
					
					// A null result leaves data.Id untouched, so that mesh gets no OSPRay mesh.
					if (optimized != null) {
						// The exporter's material and texture caches are plain dictionaries, and under Mono
						// the channel to the render process takes one call at a time: one worker at a time.
						lock (mExporter) {
							long materialId = mExporter.ExportMeshMaterial(data.RawMesh.geMesh);
							
							float[] textureCoords = null;
							// Texture coordinates are passed only for textured meshes; otherwise null
							// goes to CreateMesh.
							if (mExporter.IsMeshTextured(data.RawMesh.geMesh)) {
								textureCoords = optimized.TexCoords.ToFloatArray(null);
							}
							data.Id = mOSPRay.CreateMesh(optimized.Vertices.ToFloatArray(), optimized.Normals.ToFloatArray(), 
							                             textureCoords, optimized.Indices, materialId);
						}
					}
				}
				
				// count finished object
				finishedCount++;
				// Only ever raises the value, so a reader never sees progress go backwards.
				if (CurrentProgress < finishedCount) {
					CurrentProgress = finishedCount;
				}
			}
		}	
	}
}

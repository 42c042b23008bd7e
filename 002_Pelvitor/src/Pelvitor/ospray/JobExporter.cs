using System;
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
		
		private unsafe void ExportAmbientLight(OsprayJsonWriter* json, Light pLight, string pId) { throw new NotImplementedException(); }

		private unsafe void ExportSpotLight(OsprayJsonWriter* json, Light pLight, string pId) { throw new NotImplementedException(); }

		private unsafe void ExportPointLight(OsprayJsonWriter* json, Light pLight, string pId) { throw new NotImplementedException(); }

		private unsafe void ExportDirectionalLight(OsprayJsonWriter* json, Light pLight, string pId) { throw new NotImplementedException(); }

		private unsafe void ExportAreaLight(OsprayJsonWriter* json, Light pLight, string pId) { throw new NotImplementedException(); }

		private unsafe void ExportLight(OsprayJsonWriter* json, Light pLight, string pId) {
			// Missing lights and lights with zero intensity add nothing to the scene, so nothing
			// is written for them.
			if (pLight == null || pLight.Intensity == 0) {
				return;
			}
			// Light types not listed here are skipped without output.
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

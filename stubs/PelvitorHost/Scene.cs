// Stands in for the host's document: reads a scene file (JSON) into the host's scene, material, light and camera objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelvitor.Plugin;

namespace PelvitorHost
{
	/// <summary>
	/// The scene file holds the host's own types as JSON: vectors as [x, y, z], colours as "#rrggbb" or a name,
	/// transforms as 16 numbers (row vectors, translation in the last row), images as paths relative to the file.
	/// A component is written in full once with "$id" and named again with {"$ref": id}.
	/// </summary>
	public class Scene
	{
		public LengthUnit LengthUnit;
		public double Ambient;
		public HostCamera Camera;
		public List<DbMaterial> Materials = new List<DbMaterial>();
		public List<HostLight> Lights = new List<HostLight>();
		public GeComponent Root = new GeComponent();

		public static Scene Load(string pFileName)
		{
			var settings = new JsonSerializerSettings {
				PreserveReferencesHandling = PreserveReferencesHandling.Objects,
				Converters = { new ValueConverter(Path.GetDirectoryName(Path.GetFullPath(pFileName))) },
			};
			return JsonConvert.DeserializeObject<Scene>(File.ReadAllText(pFileName), settings);
		}

		// Reads the values the scene file writes in short form.
		class ValueConverter : JsonConverter
		{
			private readonly string mFolder;

			public ValueConverter(string pFolder) { mFolder = pFolder; }

			public override bool CanWrite { get { return false; } }

			public override bool CanConvert(Type pType)
			{
				return pType == typeof(GeVec2f) || pType == typeof(GeVec3f) || pType == typeof(GeVec3d)
					|| pType == typeof(GeMatrix) || pType == typeof(Color) || pType == typeof(IImage);
			}

			public override object ReadJson(JsonReader pReader, Type pType, object pExisting, JsonSerializer pSerializer)
			{
				var token = JToken.Load(pReader);
				if (pType == typeof(Color))
					return ColorTranslator.FromHtml((string)token);
				if (pType == typeof(IImage))
					return LoadImage(Path.Combine(mFolder, (string)token));
				var v = token.ToObject<double[]>();
				if (pType == typeof(GeVec2f))
					return new GeVec2f((float)v[0], (float)v[1]);
				if (pType == typeof(GeVec3f))
					return new GeVec3f((float)v[0], (float)v[1], (float)v[2]);
				if (pType == typeof(GeVec3d))
					return new GeVec3d(v[0], v[1], v[2]);
				return new GeMatrix(v);
			}

			public override void WriteJson(JsonWriter pWriter, object pValue, JsonSerializer pSerializer)
			{
				throw new NotSupportedException();
			}

			// The host hands images to plug-ins as its native image behind the plug-in's ImageImpl.
			static unsafe IImage LoadImage(string pFileName)
			{
				using (var bitmap = new Bitmap(pFileName))
					return new pelvitor.plugin.ImageImpl(ImageHolder.Wrap(osg.Image.FromBitmap(bitmap)));
			}
		}
	}

	public class HostLight : ILight
	{
		public string Name { get; set; }
		public LightType Type { get; set; }
		public bool On { get; set; } = true;
		public Color Color { get; set; } = Color.White;
		public double Intensity { get; set; } = 1;
		public GeVec3d Position { get; set; }
		public GeVec3d Direction { get; set; }
		public double OpeningAngle { get; set; }
		public double PenumbraAngle { get; set; }
	}

	public class HostCamera : ICamera
	{
		public CameraProjection Projection { get; set; }
		public double Fov { get; set; }
		public double YMag { get; set; }
		public bool DofEnabled { get; set; }
		public double DofDistance { get; set; }
		public double DofAperture { get; set; }
		public GeVec3d Eye, Target, Up;

		public void GetLookAt(out GeVec3d pEye, out GeVec3d pTarget, out GeVec3d pUp)
		{
			pEye = Eye;
			pTarget = Target;
			pUp = Up;
		}

		public void SetLookAt(GeVec3d pEye, GeVec3d pTarget, GeVec3d pUp)
		{
			Eye = pEye;
			Target = pTarget;
			Up = pUp;
		}

		public void CopyFrom(ICamera pOther)
		{
			Projection = pOther.Projection;
			Fov = pOther.Fov;
			YMag = pOther.YMag;
			DofEnabled = pOther.DofEnabled;
			DofDistance = pOther.DofDistance;
			DofAperture = pOther.DofAperture;
			pOther.GetLookAt(out Eye, out Target, out Up);
		}
	}
}

/*
 * Streams a JSON document to a file through Newtonsoft's JsonTextWriter, one call per token, so
 * callers must pair each Begin with its End in nesting order and call Close to flush and release
 * the file.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace pelvitor.ospray
{
	/// <summary>
	/// Writes an OSPRay job file.
	/// </summary>
	class OsprayJsonWriter
	{
		private JsonTextWriter mWriter;
		
		public OsprayJsonWriter(string pFileName) {
			// The stream belongs to this writer and is released only by Close.
			mWriter = new JsonTextWriter(new StreamWriter(pFileName));
		}
		
		// A null name begins an element of the enclosing array.
		public void BeginObject(string pName) {
			if (pName != null)
				mWriter.WritePropertyName(pName);
			mWriter.WriteStartObject();
		}
		
		public void EndObject() {
			mWriter.WriteEndObject();
		}
		
		public void BeginArray(string pName) {
			mWriter.WritePropertyName(pName);
			mWriter.WriteStartArray();
		}
		
		public void EndArray() {
			mWriter.WriteEndArray();
		}
		
		public void Write(string pName, object pValue) {
			mWriter.WritePropertyName(pName);
			mWriter.WriteValue(pValue);
		}
		
		public void Write(string pName, Array pValues) {
			mWriter.WritePropertyName(pName);
			mWriter.WriteStartArray();
			foreach (object value in pValues)
				mWriter.WriteValue(value);
			mWriter.WriteEndArray();
		}
		
		/// <summary>
		/// A vector is written as the three-element array [x, y, z] through the Array overload.
		/// </summary>
		public void Write(string pName, Vector3f pValue) {
			Write(pName, new float[] { pValue.x, pValue.y, pValue.z });
		}
		
		public void Close() {
			mWriter.Close();
		}
	}
}

namespace pelvitor.ospray
{
	/// <summary>
	/// Writes an OSPRay job file.
	/// </summary>
	class OsprayJsonWriter
	{
	}
}

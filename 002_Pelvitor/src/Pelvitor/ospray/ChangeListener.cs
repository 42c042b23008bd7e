using Pelvitor.Plugin;

namespace pelvitor.ospray
{
	/// <summary>
	/// Takes the host's change notices to the running render in view.
	/// </summary>
	class ChangeListener : IChangeListener
	{
		public void CameraChanged() { throw new System.NotImplementedException(); }
		public void LightsChanged() { throw new System.NotImplementedException(); }
		public void MaterialChanged(string pName) { throw new System.NotImplementedException(); }
	}
}

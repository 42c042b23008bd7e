using Pelvitor.Plugin;

namespace pelvitor.ospray
{
	/// <summary>
	/// Takes the host's change notices to the running render in view.
	/// </summary>
	class ChangeListener : IChangeListener
	{
		public ChangeListener(RenderInView pRenderInView)
		{
			mRenderInView = pRenderInView;
		}

		public void CameraChanged()
		{
			mRenderInView.cameraChanged();
		}

		public void LightsChanged()
		{
			mRenderInView.lightParameterChanged();
		}

		public void MaterialChanged(string pName)
		{
			mRenderInView.MaterialChanged(pName);
		}

		private RenderInView mRenderInView;
	}
}

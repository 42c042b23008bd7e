using System.Windows.Forms;

namespace pelvitor.ospray
{
    /// <summary>
    /// Edits the renderer's settings by key.
    /// </summary>
    public class SettingsForm : Form
    {
        public SettingsForm(Renderer pRenderer) { }
    }
}

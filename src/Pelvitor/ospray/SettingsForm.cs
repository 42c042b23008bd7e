/*
 * Builds a scrolling two-column table with a label and a control for each property the renderer
 * lists, picks each control by the type of that property's value, and sends edits back through
 * SetPropertyValue. After the constructor, every edit and the Reset button rerun ShowValues, which
 * pushes every value into its control and sets which controls are enabled. ShowValues raises the
 * controls' own change events, so it sets mShowing for its whole run and SetValue drops whatever
 * arrives meanwhile. Each control's Name is its property key, which is how ShowValues finds it
 * again.
 */
using System.Drawing;
using System.Windows.Forms;
using Pelvitor.Plugin;

namespace pelvitor.ospray
{
    /// <summary>
    /// Edits the renderer's settings by key.
    /// </summary>
    public class SettingsForm : Form
    {
        public SettingsForm(Renderer pRenderer)
        {
            mRenderer = pRenderer;
            Text = "OSPRay Settings";
            ClientSize = new Size(420, 640);

            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.AutoScroll = true;
            table.ColumnCount = 2;
            // One row a setting: its label, and its control named by its key.
            foreach (Property property in mRenderer.GetProperties())
            {
                Label label = new Label();
                label.Text = property.Label;
                label.AutoSize = true;
                // The kind of control is fixed here from the value's type when the form opens.
                // ShowValues casts the control by the value's type at each refresh, so a property
                // whose value changes type would throw there.
                Control control = CreateControl(property);
                control.Name = property.Key;
                table.Controls.Add(label);
                table.Controls.Add(control);
            }
            Button reset = new Button();
            reset.Text = "Reset";
            reset.Click += (s, e) => { mRenderer.ResetSettings(); ShowValues(); };
            table.Controls.Add(reset);
            Controls.Add(table);

            // This runs after the table is added to the form, because ShowValues looks controls up
            // through the form's Controls.
            ShowValues();
        }

        private Control CreateControl(Property pProperty)
        {
            string key = pProperty.Key;
            PropertyValue value = mRenderer.GetPropertyValue(key);
            if (value is BoolPropertyValue)
            {
                CheckBox check = new CheckBox();
                check.CheckedChanged += (s, e) => SetValue(key, new BoolPropertyValue(check.Checked));
                return check;
            }
            if (value is IntPropertyValue || value is DoublePropertyValue)
            {
                NumericUpDown number = new NumericUpDown();
                // ShowValues throws if the renderer hands back a number outside this range,
                // because NumericUpDown rejects such a Value.
                number.Minimum = -1000000;
                number.Maximum = 1000000;
                if (value is IntPropertyValue)
                {
                    number.ValueChanged += (s, e) => SetValue(key, new IntPropertyValue((int)number.Value));
                }
                else
                {
                    number.DecimalPlaces = 2;
                    number.ValueChanged += (s, e) => SetValue(key, new DoublePropertyValue((double)number.Value));
                }
                return number;
            }
            if (value is ColorPropertyValue)
            {
                Button button = new Button();
                button.Click += (s, e) =>
                {
                    ColorDialog dialog = new ColorDialog();
                    // The dialog opens on the current colour, which ShowValues keeps in the
                    // button's BackColor. Cancel changes nothing.
                    dialog.Color = button.BackColor;
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        SetValue(key, new ColorPropertyValue(dialog.Color));
                };
                return button;
            }
            if (value is ChoicePropertyValue)
            {
                ComboBox combo = new ComboBox();
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                // The items are the choice keys, so ShowValues can select the key the renderer
                // returns.
                combo.Items.AddRange(pProperty.Choices);
                combo.SelectedIndexChanged += (s, e) => SetValue(key, new ChoicePropertyValue((string)combo.SelectedItem));
                return combo;
            }
            // Files: taken when the box is left, not at each keystroke, as a running render loads them.
            TextBox text = new TextBox();
            // Every value type not matched above gets a text box, and ShowValues reads such values
            // as StringPropertyValue.
            text.Width = 200;
            text.Validated += (s, e) => SetValue(key, new StringPropertyValue(text.Text));
            return text;
        }

        private void SetValue(string pKey, PropertyValue pValue)
        {
            // Showing values raises the controls' change events: those are not edits.
            if (mShowing)
                return;
            mRenderer.SetPropertyValue(pKey, pValue);
            // All values are read back, not just this one, since a change to a group's setting can
            // enable or disable every setting under it.
            ShowValues();
        }

        /// <summary>
        /// Reads every value back (so clamps show) and greys out what is off: a setting is off when
        /// its key or its group's key (the key up to its last ':') is.
        /// </summary>
        private void ShowValues()
        {
            mShowing = true;
            foreach (Property property in mRenderer.GetProperties())
            {
                string key = property.Key;
                // Find searches nested controls by Name, and a key with no control makes the index
                // throw.
                Control control = Controls.Find(key, true)[0];
                PropertyValue value = mRenderer.GetPropertyValue(key);
                if (value is BoolPropertyValue b)
                    ((CheckBox)control).Checked = b.Value;
                else if (value is IntPropertyValue i)
                    ((NumericUpDown)control).Value = i.Value;
                else if (value is DoublePropertyValue d)
                    ((NumericUpDown)control).Value = (decimal)d.Value;
                else if (value is ColorPropertyValue c)
                    control.BackColor = c.Value;
                else if (value is ChoicePropertyValue choice)
                    ((ComboBox)control).SelectedItem = choice.Key;
                else
                    control.Text = ((StringPropertyValue)value).Value;
                // A key needs a ':', or LastIndexOf gives -1 and Substring throws. For example,
                // 'a:b:c' gives the group 'a:b'.
                string group = key.Substring(0, key.LastIndexOf(':'));
                control.Enabled = mRenderer.GetPropertyState(key) == PropertyState.Default
                    && mRenderer.GetPropertyState(group) == PropertyState.Default;
            }
            mShowing = false;
        }

        private Renderer mRenderer;
        private bool mShowing;
    }
}

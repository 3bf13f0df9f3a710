/*
 * A dialog that edits a PTZ type name, chosen from a fixed list, and a numeric id.
 * SetPTZInformation loads an existing setup, adding its name to the list if needed, and then takes
 * a snapshot of the controls. PTZInfoChanged compares the current entry with that snapshot.
 * GetPTZInformation builds a new object from the controls on every call. Without a prior
 * SetPTZInformation call, PTZInfoChanged always reports a change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// Edits one camera's PTZ setup: the type (from the DVR's supported types) and the PTZ id.
    /// OK returns DialogResult.OK.
    /// </summary>
    public class PTZForm : Form
    {
        #region Private Fields

        /// <summary>
        /// The snapshot is read back from the controls after loading, not taken from the caller's
        /// object, so a clamped id or a null name compares equal to what is now shown.
        /// </summary>
        private PTZCameraTypeParameters _original;
        private ComboBox _combo_type;
        private NumericUpDown _numeric_id;

        #endregion

        #region Public Properties

        /// <summary>True when the entry differs from what SetPTZInformation gave (or none was given).</summary>
        public bool PTZInfoChanged
        {
            get
            {
                PTZCameraTypeParameters now = GetPTZInformation();
                // For example, with id 5 loaded, changing the id to 7 or picking another type
                // makes this true, and putting the old values back makes it false again.
                return _original == null ||
                    now.Name != _original.Name ||
                    now.PTZid != _original.PTZid;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// types are the supported type names; details[i] describes types[i].
        /// </summary>
        public PTZForm(string[] types, List<PTZCameraTypeParameters> details)
        {
            Text = "PTZ Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 104);

            _combo_type = new ComboBox();
            // DropDownList allows picking only listed names; free text cannot be typed.
            _combo_type.DropDownStyle = ComboBoxStyle.DropDownList;
            if (types != null)
            {
                _combo_type.Items.AddRange(types);
            }
            _AddRow("Type:", _combo_type, 0);

            _numeric_id = new NumericUpDown();
            _numeric_id.Minimum = 0;
            // Ids are limited to 0 through 999 with no decimals, which keeps the int cast in
            // GetPTZInformation exact.
            _numeric_id.Maximum = 999;
            _AddRow("PTZ id:", _numeric_id, 1);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(132, 72);
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(213, 72);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;

            // The first type is preselected, so GetPTZInformation returns an empty name only when
            // no types were given.
            if (_combo_type.Items.Count > 0)
            {
                _combo_type.SelectedIndex = 0;
            }
        }

        /// <summary>Shows a camera's current PTZ setup.</summary>
        public void SetPTZInformation(PTZCameraTypeParameters info)
        {
            if (info == null)
            {
                return;
            }
            // A null name is treated as empty. A name missing from the list is appended so it can
            // still be shown; for example, loading "X" with types {"A", "B"} adds "X" as the third
            // item and selects it.
            int index = _combo_type.Items.IndexOf(info.Name ?? string.Empty);
            if (index < 0)
            {
                index = _combo_type.Items.Add(info.Name ?? string.Empty);
            }
            _combo_type.SelectedIndex = index;
            // The id is clamped into the control's range before assignment, because NumericUpDown
            // rejects values outside it; 1500 becomes 999 and -3 becomes 0.
            _numeric_id.Value = Math.Max(_numeric_id.Minimum, Math.Min(_numeric_id.Maximum, info.PTZid));
            _original = GetPTZInformation();
        }

        /// <summary>The setup as entered.</summary>
        public PTZCameraTypeParameters GetPTZInformation()
        {
            PTZCameraTypeParameters info = new PTZCameraTypeParameters();
            // With no selection the name is empty rather than null.
            info.Name = (_combo_type.SelectedItem == null) ? string.Empty : _combo_type.SelectedItem.ToString();
            info.PTZid = (int)_numeric_id.Value;
            return info;
        }

        #endregion

        #region Private Methods

        private void _AddRow(string caption, Control control, int row)
        {
            Label label = new Label();
            label.Text = caption;
            label.AutoSize = true;
            // Rows are 28 pixels apart, and the label sits 3 pixels lower than its control so the
            // text lines up.
            label.Location = new Point(12, 15 + row * 28);
            Controls.Add(label);

            control.Location = new Point(90, 12 + row * 28);
            control.Width = 198;
            Controls.Add(control);
        }

        #endregion
    }
}

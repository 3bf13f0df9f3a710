/*
 * A dialog for picking a date and time to the second. The current value is shown on entry, and
 * NewDate reads back whatever the picker holds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// Edits the DVR date and time. OK returns DialogResult.OK and NewDate holds the entry.
    /// </summary>
    public class TimeChangeForm : Form
    {
        #region Private Fields

        private DateTimePicker _picker;

        #endregion

        #region Public Properties

        /// <summary>The date and time entered.</summary>
        public DateTime NewDate
        {
            // Reads the picker directly, so after Cancel it still returns whatever was entered;
            // callers should check the DialogResult first.
            get { return _picker.Value; }
        }

        #endregion

        #region Public Methods

        public TimeChangeForm(DateTime current)
        {
            Text = "DVR Date and Time";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(280, 90);

            Label label = new Label();
            label.Text = "DVR date and time:";
            label.Location = new Point(12, 12);
            label.AutoSize = true;
            Controls.Add(label);

            _picker = new DateTimePicker();
            _picker.Format = DateTimePickerFormat.Custom;
            // A 24-hour format with seconds and up-down spinners instead of a drop-down calendar.
            _picker.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            _picker.ShowUpDown = true;
            _picker.Location = new Point(12, 32);
            _picker.Width = 256;
            // Assigning a value outside the picker's MinDate to MaxDate range throws. Such a time,
            // for example DateTime.MinValue, is skipped, and the picker keeps its default value.
            if (current >= _picker.MinDate && current <= _picker.MaxDate)
            {
                _picker.Value = current;
            }
            Controls.Add(_picker);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(112, 60);
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(193, 60);
            Controls.Add(cancel);

            // Enter acts as OK and Esc as Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        #endregion
    }
}

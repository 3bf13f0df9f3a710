/*
 * Shows a Hashtable as a two-column details list sorted by key, with a Close button. The
 * write-only SystemInformation property rebuilds every row each time it is assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// Shows the DVR's system information as a key/value list.
    /// </summary>
    public class FormSystemInformation : Form
    {
        #region Private Fields

        private ListView _list;

        #endregion

        #region Public Properties

        /// <summary>The values to show, listed by key.</summary>
        public Hashtable SystemInformation
        {
            // Write-only. Each assignment clears the old rows first, so assigning null leaves the
            // list empty.
            set
            {
                _list.Items.Clear();
                if (value == null)
                {
                    return;
                }
                List<string> keys = new List<string>();
                foreach (object key in value.Keys)
                {
                    // Keys are turned into strings before sorting, so keys of any type can be
                    // listed.
                    keys.Add(Convert.ToString(key));
                }
                // Sorting ignores case, so "cpu", "Disk" and "fan" come out in that order.
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string key in keys)
                {
                    ListViewItem item = new ListViewItem(key);
                    // The value is looked up with the string form of its key and is shown through
                    // Convert.ToString.
                    item.SubItems.Add(Convert.ToString(value[key]));
                    _list.Items.Add(item);
                }
            }
        }

        #endregion

        #region Public Methods

        public FormSystemInformation()
        {
            Text = "System Information";
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 340);

            _list = new ListView();
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.GridLines = true;
            _list.Columns.Add("Item", 160);
            _list.Columns.Add("Value", 270);
            _list.Location = new Point(8, 8);
            _list.Size = new Size(444, 290);
            // Anchored on all four sides, so the list grows and shrinks as the form is resized
            // while the Close button keeps to the bottom-right corner.
            _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_list);

            Button close = new Button();
            close.Text = "Close";
            close.DialogResult = DialogResult.OK;
            close.Location = new Point(377, 308);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.Add(close);

            AcceptButton = close;
            // One button serves as both Accept and Cancel, so Enter and Esc both close the dialog
            // with DialogResult.OK.
            CancelButton = close;
        }

        #endregion
    }
}

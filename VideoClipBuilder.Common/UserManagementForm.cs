/*
 * Reads the clip server's user list over WCF when the form loads, lets the operator edit it in
 * memory and sends the whole list back on OK. One editor panel shows a single user at a time, and
 * _current points to that user. _StoreCurrent copies the editor back into _current before any
 * selection change, add or save, so switching users keeps pending edits. _users and the list box
 * items are kept index-aligned, and every add and remove changes both. If the read fails, OK is
 * disabled so nothing is written back. Each server call uses a new client that is closed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SafeGuard.Server.Divis;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common.UserInformation;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// Edits the clip server's user list: names, passwords, rights and the cameras each user
    /// may view. The list is read when the form opens and written back on OK.
    /// </summary>
    public class UserManagementForm : Form
    {
        #region Private Fields

        /// <summary>
        /// May be null, or may name no clip server; _CreateClient then returns null, and both
        /// reading and saving fail.
        /// </summary>
        private DivisHighLevelAPI.ConnectionParameters _connection;
        /// <summary>
        /// Never null after construction. Its length sets the number of camera check boxes.
        /// </summary>
        private string[] _camera_names;
        /// <summary>
        /// Index i here is the user shown at index i of _list_users.
        /// </summary>
        private List<UserInfo> _users = new List<UserInfo>();
        /// <summary>
        /// The user the editor shows, or null. _StoreCurrent writes only into this object, so it is
        /// cleared wherever the editor's contents must not be copied back.
        /// </summary>
        private UserInfo _current;

        private ListBox _list_users;
        private TextBox _text_name;
        private TextBox _text_password;
        private CheckBox _check_ptz;
        private CheckBox _check_search;
        private CheckBox _check_settings;
        private CheckBox _check_backup;
        private CheckedListBox _list_cameras;
        private Button _button_ok;

        #endregion

        #region Public Methods

        /// <summary>
        /// connection names the clip server; camera_names label the view flags, one per camera.
        /// </summary>
        public UserManagementForm(DivisHighLevelAPI.ConnectionParameters connection, string[] camera_names)
        {
            _connection = connection;
            _camera_names = (camera_names == null) ? new string[0] : camera_names;

            Text = "User Management";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 400);

            _list_users = new ListBox();
            _list_users.Location = new Point(12, 12);
            _list_users.Size = new Size(160, 310);
            // Also fires when SelectedIndex is set in code, as Load, Add and Remove do, so those
            // paths run _StoreCurrent and _ShowUser as well.
            _list_users.SelectedIndexChanged += _list_users_SelectedIndexChanged;
            Controls.Add(_list_users);

            _AddButton("Add", new Point(12, 330), _button_add_Click);
            _AddButton("Remove", new Point(97, 330), _button_remove_Click);

            _text_name = new TextBox();
            _AddLabelled("Name:", _text_name, 12);
            _text_password = new TextBox();
            _text_password.UseSystemPasswordChar = true;
            _AddLabelled("Password:", _text_password, 40);

            _check_ptz = _AddCheck("PTZ Control", 190, 70);
            _check_search = _AddCheck("Search", 350, 70);
            _check_settings = _AddCheck("Settings", 190, 94);
            _check_backup = _AddCheck("Backup", 350, 94);

            Label cameras = new Label();
            cameras.Text = "Cameras this user may view:";
            cameras.AutoSize = true;
            cameras.Location = new Point(190, 124);
            Controls.Add(cameras);

            _list_cameras = new CheckedListBox();
            _list_cameras.CheckOnClick = true;
            _list_cameras.Location = new Point(190, 144);
            _list_cameras.Size = new Size(318, 178);
            for (int i = 0; i < _camera_names.Length; i++)
            {
                // An unnamed camera at index 2 is listed as "Camera 3", and one named "Gate" as
                // "3: Gate".
                string name = string.IsNullOrEmpty(_camera_names[i]) ? "Camera " + (i + 1).ToString() : (i + 1).ToString() + ": " + _camera_names[i];
                _list_cameras.Items.Add(name);
            }
            Controls.Add(_list_cameras);

            // OK has no DialogResult of its own. Its click handler sets one only after a
            // successful save, so a failed save keeps the dialog open.
            _button_ok = _AddButton("OK", new Point(352, 365), _button_ok_Click);
            Button cancel = _AddButton("Cancel", new Point(433, 365), null);
            // Cancel closes the dialog without contacting the server, discarding all edits.
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;

            // The editor starts cleared and disabled until a user is selected.
            _ShowUser(null);
            // The server is read when the form loads, not in the constructor.
            Load += _UserManagementForm_Load;
        }

        #endregion

        #region Private Methods

        private Button _AddButton(string text, Point location, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = location;
            if (click != null)
            {
                b.Click += click;
            }
            Controls.Add(b);
            return b;
        }

        private void _AddLabelled(string caption, TextBox box, int y)
        {
            Label label = new Label();
            label.Text = caption;
            label.AutoSize = true;
            label.Location = new Point(190, y + 3);
            Controls.Add(label);
            box.Location = new Point(260, y);
            box.Width = 248;
            Controls.Add(box);
        }

        private CheckBox _AddCheck(string text, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.AutoSize = true;
            c.Location = new Point(x, y);
            Controls.Add(c);
            return c;
        }

        /// <summary>A client for the clip server, or null when the connection names none.</summary>
        private WCFClientHelper<IClipStatus> _CreateClient()
        {
            // Returns null when there is nothing to connect to, and callers treat that as a failed
            // read or save.
            if (_connection == null || _connection.VideoClipServer == null)
            {
                return null;
            }
            WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
            client.IPAddress = _connection.VideoClipServer.IPAddress;
            client.Port = _connection.VideoClipServer.Port;
            client.ServiceName = _connection.VideoClipServer.ServiceName;
            return client;
        }

        private void _UserManagementForm_Load(object sender, EventArgs e)
        {
            List<UserInfo> users = null;
            WCFClientHelper<IClipStatus> client = _CreateClient();
            try
            {
                // A client that is not connected leaves users null, just as a thrown exception
                // does.
                if (client != null && client.IsConnected())
                {
                    users = client.TheService.UserManagementGetUsers();
                }
            }
            catch (Exception)
            {
                users = null;
            }
            finally
            {
                if (client != null)
                {
                    // The client is closed on every path, including after an exception.
                    client.Close();
                }
            }

            if (users == null)
            {
                MessageBox.Show(this, "The user list could not be read from the server.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // With the read failed, disabling OK means the form can only be cancelled, and the
                // server list is never overwritten.
                _button_ok.Enabled = false;
                return;
            }
            _users = users;
            foreach (UserInfo u in _users)
            {
                // _ShowUser and _StoreCurrent use Authority without checking it, so each loaded
                // user is given one if it has none.
                if (u.Authority == null)
                {
                    u.Authority = new UserAuthority();
                }
                _list_users.Items.Add(u.Name ?? string.Empty);
            }
            if (_list_users.Items.Count > 0)
            {
                // This raises SelectedIndexChanged, which shows the first user. _current is still
                // null then, so nothing is stored first.
                _list_users.SelectedIndex = 0;
            }
        }

        /// <summary>Copies the editor into the user being edited.</summary>
        private void _StoreCurrent()
        {
            if (_current == null)
            {
                return;
            }
            // The name is trimmed here, so a name of only spaces becomes empty and fails the check
            // on OK.
            _current.Name = _text_name.Text.Trim();
            _current.Password = _text_password.Text;
            _current.Authority.PTZControl = _check_ptz.Checked;
            _current.Authority.Search = _check_search.Checked;
            _current.Authority.Settings = _check_settings.Checked;
            _current.Authority.Backup = _check_backup.Checked;

            // The array keeps the longer of the camera list and the stored flags, so flags for
            // cameras beyond the list survive. For example, with 4 cameras listed and 6 stored
            // flags, the first 4 come from the check boxes and the last 2 are copied unchanged.
            int count = Math.Max(_list_cameras.Items.Count, (_current.Authority.Cameras == null) ? 0 : _current.Authority.Cameras.Length);
            bool[] cameras = new bool[count];
            for (int i = 0; i < count; i++)
            {
                cameras[i] = (i < _list_cameras.Items.Count) ? _list_cameras.GetItemChecked(i) : _current.Authority.Cameras[i];
            }
            // A new array replaces the old one, so the user's flags are never resized in place.
            _current.Authority.Cameras = cameras;
        }

        /// <summary>Shows a user in the editor; null clears and disables it.</summary>
        private void _ShowUser(UserInfo user)
        {
            // _current is switched before the controls are filled.
            _current = user;
            bool enable = (user != null);
            _text_name.Enabled = _text_password.Enabled = enable;
            _check_ptz.Enabled = _check_search.Enabled = _check_settings.Enabled = _check_backup.Enabled = enable;
            _list_cameras.Enabled = enable;

            _text_name.Text = enable ? user.Name : string.Empty;
            _text_password.Text = enable ? user.Password : string.Empty;
            _check_ptz.Checked = enable && user.Authority.PTZControl;
            _check_search.Checked = enable && user.Authority.Search;
            _check_settings.Checked = enable && user.Authority.Settings;
            _check_backup.Checked = enable && user.Authority.Backup;
            for (int i = 0; i < _list_cameras.Items.Count; i++)
            {
                bool[] flags = enable ? user.Authority.Cameras : null;
                // Missing flags show as unchecked. A user with 2 flags and 4 listed cameras shows
                // cameras 3 and 4 unchecked.
                _list_cameras.SetItemChecked(i, flags != null && i < flags.Length && flags[i]);
            }
        }

        private void _list_users_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The edits must be stored while _current still points to the previous user, before
            // the new one is shown.
            _StoreCurrent();
            int index = _list_users.SelectedIndex;
            // A selection of -1, or one outside _users, clears and disables the editor.
            _ShowUser((index >= 0 && index < _users.Count) ? _users[index] : null);
        }

        private void _button_add_Click(object sender, EventArgs e)
        {
            _StoreCurrent();
            UserInfo user = new UserInfo();
            user.Name = "New User";
            // A new user may view every listed camera by default.
            user.Authority.Cameras = new bool[_list_cameras.Items.Count];
            for (int i = 0; i < user.Authority.Cameras.Length; i++)
            {
                user.Authority.Cameras[i] = true;
            }
            _users.Add(user);
            // The editor has already been stored above. Clearing _current means the selection
            // change on the next line only shows the new user.
            _current = null;
            // Items.Add returns the new item's index, which matches the user's index in _users
            // because both lists grow together.
            _list_users.SelectedIndex = _list_users.Items.Add(user.Name);
        }

        private void _button_remove_Click(object sender, EventArgs e)
        {
            int index = _list_users.SelectedIndex;
            if (index < 0 || index >= _users.Count)
            {
                return;
            }
            // Cleared so the selection changes that follow do not copy the editor into the user
            // being removed.
            _current = null;
            _users.RemoveAt(index);
            _list_users.Items.RemoveAt(index);
            // Selects the same position, or the new last one. Removing index 2 of 3 users selects
            // index 1, and removing the only user gives -1.
            _list_users.SelectedIndex = Math.Min(index, _list_users.Items.Count - 1);
            if (_list_users.Items.Count == 0)
            {
                // When no users remain, the editor is cleared explicitly.
                _ShowUser(null);
            }
        }

        private void _button_ok_Click(object sender, EventArgs e)
        {
            // Stores the user being edited first, so its latest edits are checked and saved.
            _StoreCurrent();
            foreach (UserInfo u in _users)
            {
                // An empty name stops the save and keeps the dialog open with every edit intact.
                if (string.IsNullOrEmpty(u.Name))
                {
                    MessageBox.Show(this, "Every user needs a name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            bool saved = false;
            WCFClientHelper<IClipStatus> client = _CreateClient();
            try
            {
                if (client != null && client.IsConnected())
                {
                    // The whole list is sent in one call, and only the server's returned flag
                    // counts as success.
                    saved = client.TheService.UserManagementSetUsers(_users);
                }
            }
            catch (Exception)
            {
                // Any exception counts as a failed save.
                saved = false;
            }
            finally
            {
                if (client != null)
                {
                    client.Close();
                }
            }

            if (saved)
            {
                // The dialog closes with OK only after the server confirms the save. A failure
                // leaves it open so the user can retry or cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(this, "The user list could not be saved to the server.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion
    }
}

/*
 * Builds a fixed grid of PTZ buttons in code and turns each left-button press and release into a
 * DirectionChange event. Each button stores its PTZDirection in Tag, and both mouse handlers are
 * shared by every button. The handlers read that direction back and pass it, with an on or off
 * flag, to _Raise, which also works out the preset number. The form keeps no state beyond its
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// A small PTZ pad. Pressing a button raises DirectionChange with Enable true; releasing
    /// it raises DirectionChange with Enable false.
    /// </summary>
    public class FormPTZControl : Form
    {
        #region Nested Types

        /// <summary>
        /// Members take implicit values 0 to 12 in declaration order, so reordering them changes
        /// their numbers.
        /// </summary>
        public enum PTZDirection
        {
            ZOOMOut,
            FOCUSNear,
            FOCUSFar,
            ROTATERight,
            ROTATELeft,
            ROTATEStop,
            IRISClose,
            TILTDown,
            TILTUp,
            ZOOMIn,
            IRISOpen,
            PRESET1,
            PRESET2
        }

        /// <summary>
        /// Filled only by _Raise, which derives Preset from Direction, so the two always agree.
        /// </summary>
        public class DirectionChangedEventArgs : EventArgs
        {
            public PTZDirection Direction { get; set; }

            /// <summary>True while the button is held, false when it is released.</summary>
            public bool Enable { get; set; }

            /// <summary>1 or 2 for the preset buttons, otherwise 0.</summary>
            public int Preset { get; set; }
        }

        public delegate void DirectionChangedDelegate(object sender, DirectionChangedEventArgs e);

        #endregion

        #region Events

        /// <summary>
        /// Raised twice per left click on a button: once with Enable true on press and once with
        /// Enable false on release.
        /// </summary>
        public event DirectionChangedDelegate DirectionChange;

        #endregion

        #region Constants

        /// <summary>
        /// Each grid cell advances by BUTTON_SIZE + GAP, which is 64 pixels.
        /// </summary>
        private const int BUTTON_SIZE = 60;
        private const int GAP = 4;

        #endregion

        #region Public Methods

        /// <summary>
        /// The camera is shown in the title; presets name the two preset buttons (missing
        /// names read "Preset 1" and "Preset 2").
        /// </summary>
        public FormPTZControl(int camera, List<string> presets)
        {
            // The camera number is shown one higher, so camera 0 titles the form "PTZ Camera 1".
            Text = "PTZ Camera " + (camera + 1).ToString();
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // With Manual the form opens at whatever Location the caller sets instead of a
            // system-chosen spot.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MaximizeBox = false;
            MinimizeBox = false;

            int step = BUTTON_SIZE + GAP;

            // Direction pad.
            _AddButton("Up", PTZDirection.TILTUp, 1, 0);
            // Left, Stop and Right share row 1, and Up and Down sit above and below Stop in column
            // 1, forming a cross.
            _AddButton("Left", PTZDirection.ROTATELeft, 0, 1);
            _AddButton("Stop", PTZDirection.ROTATEStop, 1, 1);
            _AddButton("Right", PTZDirection.ROTATERight, 2, 1);
            _AddButton("Down", PTZDirection.TILTDown, 1, 2);

            // Lens and presets, two to a row below the pad.
            _AddButton("Zoom In", PTZDirection.ZOOMIn, 0, 3);
            // Lens buttons fill columns 0 and 1 of rows 3 to 5, and the presets take column 2 of
            // rows 3 and 4.
            _AddButton("Zoom Out", PTZDirection.ZOOMOut, 1, 3);
            _AddButton("Focus Near", PTZDirection.FOCUSNear, 0, 4);
            _AddButton("Focus Far", PTZDirection.FOCUSFar, 1, 4);
            _AddButton("Iris Open", PTZDirection.IRISOpen, 0, 5);
            _AddButton("Iris Close", PTZDirection.IRISClose, 1, 5);

            // A null list, a list that is too short or an empty entry all fall back to the default
            // name; for example {"", "Gate"} gives "Preset 1" and "Gate".
            string preset1 = (presets != null && presets.Count > 0 && !string.IsNullOrEmpty(presets[0])) ? presets[0] : "Preset 1";
            string preset2 = (presets != null && presets.Count > 1 && !string.IsNullOrEmpty(presets[1])) ? presets[1] : "Preset 2";
            _AddButton(preset1, PTZDirection.PRESET1, 2, 3);
            _AddButton(preset2, PTZDirection.PRESET2, 2, 4);

            // Three columns and six rows give 3*64+4 = 196 by 6*64+4 = 388 pixels, which leaves a
            // GAP margin on the right and bottom as well.
            ClientSize = new Size(3 * step + GAP, 6 * step + GAP);
        }

        #endregion

        #region Private Methods

        private void _AddButton(string text, PTZDirection direction, int column, int row)
        {
            Button b = new Button();
            b.Text = text;
            b.Tag = direction;
            // A cell's corner is GAP + index * 64 on each axis, so Right at (2, 1) lands at (132,
            // 68).
            b.Location = new Point(GAP + column * (BUTTON_SIZE + GAP), GAP + row * (BUTTON_SIZE + GAP));
            b.Size = new Size(BUTTON_SIZE, BUTTON_SIZE);
            b.MouseDown += _Button_MouseDown;
            b.MouseUp += _Button_MouseUp;
            Controls.Add(b);
        }

        /// <summary>
        /// Other mouse buttons are ignored, so they never start or stop a movement.
        /// </summary>
        private void _Button_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The cast is valid because every button's Tag is set to its PTZDirection in
                // _AddButton.
                _Raise((PTZDirection)((Button)sender).Tag, true);
            }
        }

        private void _Button_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _Raise((PTZDirection)((Button)sender).Tag, false);
            }
        }

        private void _Raise(PTZDirection direction, bool enable)
        {
            // Copying the event to a local means the null check and the call use the same
            // subscriber list.
            DirectionChangedDelegate handler = DirectionChange;
            if (handler != null)
            {
                DirectionChangedEventArgs args = new DirectionChangedEventArgs();
                args.Direction = direction;
                args.Enable = enable;
                // The result is 1 for PRESET1, 2 for PRESET2 and 0 for every other direction.
                args.Preset = (direction == PTZDirection.PRESET1) ? 1 : ((direction == PTZDirection.PRESET2) ? 2 : 0);
                handler(this, args);
            }
        }

        #endregion
    }
}

/*
 * Shows the given cameras of site SiteName as rows of snapshot and label. The user picks an
 * existing multi-site group or types a new name, and all listed cameras are then handed to
 * MultiSiteManager.AddCameras under that group. Group names come from a fresh MultiSiteManager
 * when the window loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Adds cameras of one site to a multi-site group that the user picks or types. The lists are
    /// read on Loaded, because the caller fills SnapShot's elements after setting the array.
    /// </summary>
    public partial class WindowMultiSiteMgrGrps : Window
    {
        public string SiteName { get; set; }
        public int[] CameraNumber { get; set; }
        public string[] CameraName { get; set; }
        public ImageSource[] SnapShot { get; set; }

        public WindowMultiSiteMgrGrps()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(WindowMultiSiteMgrGrps_Loaded);
        }

        private void WindowMultiSiteMgrGrps_Loaded(object sender, RoutedEventArgs e)
        {
            textBlockSite.Text = "Site: " + SiteName;

            // CameraNumber alone sets the row count. SnapShot and CameraName may be null or
            // shorter, and a missing entry gives a blank image or a label without a name.
            int count = (CameraNumber != null) ? CameraNumber.Length : 0;
            for (int i = 0; i < count; i++)
            {
                StackPanel row = new StackPanel();
                row.Orientation = Orientation.Horizontal;

                Image image = new Image();
                image.Width = 80;
                image.Height = 60;
                image.Margin = new Thickness(0, 2, 8, 2);
                image.Source = ((SnapShot != null) && (i < SnapShot.Length)) ? SnapShot[i] : null;
                row.Children.Add(image);

                TextBlock text = new TextBlock();
                text.VerticalAlignment = VerticalAlignment.Center;
                // Camera numbers are zero-based here but shown one-based, so number 0 is labelled
                // "Camera 1".
                text.Text = "Camera " + (CameraNumber[i] + 1).ToString();
                if ((CameraName != null) && (i < CameraName.Length) && !string.IsNullOrEmpty(CameraName[i]))
                {
                    text.Text += " - " + CameraName[i];
                }
                row.Children.Add(text);

                listBoxCameras.Items.Add(row);
            }

            MultiSiteManager msm = new MultiSiteManager();
            foreach (string group in msm.GetGroupNames())
            {
                comboBoxGroup.Items.Add(group);
            }
            if (comboBoxGroup.Items.Count > 0)
            {
                // Pre-selects the first existing group so the user can confirm it at once; with no
                // groups the box starts empty and a name must be typed.
                comboBoxGroup.SelectedIndex = 0;
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // Reads the combo box text rather than its selection, so a typed group name works as
            // well as a picked one. Surrounding spaces are trimmed, and an entry of only spaces
            // counts as empty.
            string group = (comboBoxGroup.Text != null) ? comboBoxGroup.Text.Trim() : string.Empty;
            if (group.Length == 0)
            {
                MessageBoxSafeguard.Show(this, "Please pick or type a group name.");
                return;
            }

            MultiSiteManager msm = new MultiSiteManager();
            // A null CameraNumber is passed as an empty array rather than as null.
            msm.AddCameras(group, SiteName, (CameraNumber != null) ? CameraNumber : new int[0]);
            DialogResult = true;
        }
    }
}

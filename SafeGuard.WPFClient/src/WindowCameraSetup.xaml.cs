/*
 * A dialog for editing camera setup items. The constructor binds a CameraSetupDataSource to the
 * list box and stores the caller's list, and the Loaded handler copies that list into the data
 * source. The copy buttons take one setting from the selected camera and write it to every other
 * item, choosing the setting by the clicked button's Name, then refresh the display. Save returns
 * true through DialogResult, and Cancel just closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowCameraSetup.xaml
    /// </summary>
    public partial class WindowCameraSetup : Window
    {
        #region vars
        /// <summary>
        /// This is bound to the list box in the constructor but receives items only when the window
        /// has loaded.
        /// </summary>
        private CameraSetupDataSource _data = new CameraSetupDataSource();
        private List<CameraSetupDataItem> _camera_items = new List<CameraSetupDataItem>();
        #endregion
        #region ctor
        /// <summary>
        /// ctor
        /// </summary>
        public WindowCameraSetup(List<CameraSetupDataItem> camera_items)
        {
            InitializeComponent();
            _data.AttachToListBox(listBoCameraItems);
            // The caller's list itself is kept, not a copy, so the copy buttons change the
            // caller's item objects.
            _camera_items = camera_items;
            this.Loaded += new RoutedEventHandler(WindowCameraSetup_Loaded);
        }
        #endregion
        #region Events
        #region WindowCameraSetup_Loaded
        /// <summary>
        /// WindowCameraSetup_Loaded
        /// </summary>
        private void WindowCameraSetup_Loaded(object sender, RoutedEventArgs e)
        {
            // fill the collection data with loaded data
            foreach (CameraSetupDataItem item in _camera_items)
            {
                _data.Add(item);
            }
        }
        #endregion
        #region buttonCancel_Click
        /// <summary>
        /// buttonCancel_Click
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
        #region buttonSave_Click
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes it return
            // true; Cancel's plain Close makes ShowDialog return false.
            this.DialogResult = true;
        }
        #endregion
        #region btnItem_MouseButtonDown
        /// <summary>
        /// cancels the hit test dependent visibility mechanism
        /// </summary>
        private void btnItem_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            _data.DoElementMouseButtonDown(sender, e);
        }
        #endregion
        #region btnSelectAll_Click
        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Name picks which single property is copied; a button with any other
            // name copies nothing.
            Button btn = (Button)sender;
            CameraSetupDataItem cam = (CameraSetupDataItem)this.listBoCameraItems.SelectedItem;
            // With no selected camera the click does nothing.
            if (cam != null)
            {
                foreach (CameraSetupDataItem item in this._camera_items)
                {
                    // This iterates the stored list rather than the data source and skips the
                    // selected item as the copy source.
                    if (item != cam)
                    {
                        if (btn.Name == "btnVideoLoss")
                            item.VideoLossAlert = cam.VideoLossAlert;
                        if (btn.Name == "btnAnalogOut")
                            item.OutputToAnalogOut = cam.OutputToAnalogOut;
                        if (btn.Name == "btnNetwork")
                            item.OutputToNetwork = cam.OutputToNetwork;
                        if (btn.Name == "btnConsole")
                            item.OutputToConsole = cam.OutputToConsole;
                        if (btn.Name == "btnResolution")
                            item.Resolution = cam.Resolution;
                        if (btn.Name == "btnFrameRate")
                            item.FrameRate = cam.FrameRate;
                    }
                }
                // Items are changed directly, so the data source is refreshed to show the new
                // values.
                _data.Refresh();
            }
        }
        #endregion
        #endregion
    }
}

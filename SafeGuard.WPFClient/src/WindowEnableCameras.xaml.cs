/*
 * Modal dialog that shows a caller-supplied list of cameras in a list box through a
 * CameraDataSource. The constructor attaches the source to the list box and keeps the list. The
 * items are added only when the window's Loaded event fires. Mouse-down on item buttons is passed
 * to the data source.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;
namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowEnableCameras.xaml
    /// </summary>
    public partial class WindowEnableCameras : Window
    {
        CameraDataSource _data = new CameraDataSource();

        /// <summary>
        /// This initial list is replaced in the constructor.
        /// </summary>
        List<CameraDataItem> _camera_items = new List<CameraDataItem>();

        public WindowEnableCameras(List<CameraDataItem> camera_items)
        {
            InitializeComponent();
            _data.AttachToListBox(listBoCameraItems);
            // The caller's list reference is kept, not copied, so changes made to it before Loaded
            // show up in the dialog.
            _camera_items = camera_items;

            this.Loaded += new RoutedEventHandler(WindowEnableCameras_Loaded);
        }

        void WindowEnableCameras_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (CameraDataItem item in _camera_items)
            {
                _data.Add(item);
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting DialogResult, so the caller does not get a true result.
            this.Close();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // When the window is shown with ShowDialog, setting DialogResult also closes it and
            // makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void btnItem_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            _data.DoElementMouseButtonDown(sender, e);
        }
    }
}

/*
 * A dialog that lists the given camera items for naming. The list box is attached in the
 * constructor and the items are added once the window has loaded. Save closes the dialog with a
 * true result; Cancel closes it without setting one, so ShowDialog returns false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowNameCameras.xaml
    /// </summary>
    public partial class WindowNameCameras : Window
    {
        private CameraDataSource _data = new CameraDataSource();
        private List<CameraDataItem> _camera_items = new List<CameraDataItem>();

        public WindowNameCameras(List<CameraDataItem> camera_items)
        {
            InitializeComponent();

            // Attached in the constructor, so the list box is in place before Loaded adds the
            // items.
            _data.AttachToListBox(listBoCameraItems);

            // The caller's list is kept by reference, not copied.
            _camera_items = camera_items;

            Loaded += new RoutedEventHandler(WindowNameCameras_Loaded);
        }

        void WindowNameCameras_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (CameraDataItem cdi in _camera_items)
            {
                _data.Add(cdi);
            }
        }

        private void btnItem_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            _data.DoElementMouseButtonDown(sender, e);
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

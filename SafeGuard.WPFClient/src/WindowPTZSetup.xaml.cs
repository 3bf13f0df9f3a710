/*
 * A dialog for editing the PTZ settings of camera items shown in a list box through a
 * CameraDataSource. The items passed to the constructor are added to the source on Loaded. Setup
 * opens a Windows Forms PTZ form for the selected item, filled in with its current settings, and
 * on OK stores the form's result when the item had none or the form reports a change. Unchecking
 * the PTZ box clears the selected item's settings, and either edit sets PTZSetupChanged and
 * refreshes the list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowPTZSetup.xaml
    /// </summary>
    public partial class WindowPTZSetup : Window
    {
        CameraDataSource _data = new CameraDataSource();
        List<CameraDataItem> _camera_items = new List<CameraDataItem>();
        string[] _ptz_supported_types;
        List<VideoClipBuilder.Common.PTZCameraTypeParameters> _ptz_supported_type_details;

        public WindowPTZSetup(List<CameraDataItem> camera_items, string[] ptz_supported_types,
            List<VideoClipBuilder.Common.PTZCameraTypeParameters> ptz_supported_type_details)
        {
            this.InitializeComponent();

            _ptz_supported_types = ptz_supported_types;
            _ptz_supported_type_details = ptz_supported_type_details;

            // The source is attached to the list box in the constructor, so it is ready before
            // Loaded adds the items.
            _data.AttachToListBox(this.listBoCameraItems);

            _camera_items = camera_items;
            this.Loaded += new RoutedEventHandler(WindowPTZSetup_Loaded);
        }


		#region Loaded
		/// <summary>
		/// Wired to this window's Loaded event in the constructor.
		/// </summary>
		private void WindowPTZSetup_Loaded(object sender, RoutedEventArgs e)
		{
            foreach (CameraDataItem item in _camera_items)
            {
                _data.Add(item);
            }
            // A single Refresh runs after all the items have been added.
            _data.Refresh();

		}
        #endregion

		private void btnItem_MouseButtonDown(object sender, MouseButtonEventArgs e)
		{
            // Mouse handling on item elements is passed on to the data source.
            _data.DoElementMouseButtonDown(sender, e);
        }



		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonSave_Click(object sender, RoutedEventArgs e)
		{
            // Setting DialogResult closes a window opened with ShowDialog and makes it return
            // true; Cancel closes without setting it, which returns false.
            this.DialogResult = true;
		}

		private void ButtonSetup_Click(object sender, RoutedEventArgs e)
		{
			if (this.listBoCameraItems.SelectedItem != null)
			{
                CameraDataItem cdi = (CameraDataItem)this.listBoCameraItems.SelectedItem;

                VideoClipBuilder.Common.PTZForm frm = new VideoClipBuilder.Common.PTZForm(
                    _ptz_supported_types, _ptz_supported_type_details);

                frm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

                if (cdi.PTZInformation != null)
                {
                    frm.SetPTZInformation(cdi.PTZInformation);
                }

                if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // An OK with no change on an item that already has settings leaves both the
                    // item and PTZSetupChanged as they were.
                    if (cdi.PTZInformation == null || frm.PTZInfoChanged)
                    {
                        cdi.PTZSetupChanged = true;
                        cdi.PTZInformation = frm.GetPTZInformation();
                        _data.Refresh();
                    }
                }
                // The form is disposed whether it was confirmed or cancelled.
                frm.Dispose();
            }
		}

		private void CheckBoxIsPTZ_Click(object sender, RoutedEventArgs e)
		{
            if (this.listBoCameraItems.SelectedItem != null)
            {
                CheckBox cb = (CheckBox)sender;
                // Only unchecking does anything here; checking the box adds no settings until
                // Setup is used.
                if (cb.IsChecked == false)
                {
                    // Unchecked
                    CameraDataItem cdi = (CameraDataItem)this.listBoCameraItems.SelectedItem;
                    cdi.PTZSetupChanged = true;
                    cdi.PTZInformation = null;
                    _data.Refresh();
                }
            }
		}

    }
}

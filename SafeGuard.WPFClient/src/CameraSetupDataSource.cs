/*
 * Keeps a list of camera setup items as a ListBox's DataContext and refreshes the ListBox after
 * each change. AttachToListBox must run before Add or Refresh, since both use the stored ListBox.
 */
using System.Collections.Generic;

namespace SafeGuard.WPFClient
{
    public class CameraSetupDataSource
    {
        private List<CameraSetupDataItem> _data = new List<CameraSetupDataItem>();
        private System.Windows.Controls.ListBox _listbox;

        public void Refresh()
        {
            _listbox.Items.Refresh();
        }

        public void Add(CameraSetupDataItem item)
        {
            _data.Add(item);
            Refresh();
        }

        public void AttachToListBox(System.Windows.Controls.ListBox listbox)
        {
            _listbox = listbox;
            _listbox.DataContext = _data;
            Refresh();
        }

        /// <summary>
        /// Selects the item behind the clicked element, so clicking a child control inside a row
        /// also selects that row. Elements whose DataContext is not a CameraSetupDataItem are
        /// ignored.
        /// </summary>
        public void DoElementMouseButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CameraSetupDataItem TheCamera = ((System.Windows.FrameworkElement)sender).DataContext as CameraSetupDataItem;
            if (TheCamera != null)
            {
                _listbox.SelectedItem = TheCamera;
            }
        }
    }
}

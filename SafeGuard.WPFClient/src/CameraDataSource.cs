/*
 * Keeps the camera items in a plain list bound as a ListBox's DataContext and refreshes that
 * ListBox by hand. List<T> raises no change notifications, so Add must refresh the items itself.
 * AttachToListBox must run before Add or Refresh, since both use the attached ListBox.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SafeGuard.WPFClient
{
    public class CameraDataSource
    {
        private List<CameraDataItem> _data = new List<CameraDataItem>();
        //For refreshs user interface.
        private ListBox _listbox;

        public void Refresh()
        {
            _listbox.Items.Refresh();
        }
        
        public void Add(CameraDataItem item)
        {
            _data.Add(item);
            Refresh();
        }

        public void AttachToListBox(ListBox listbox)
        {
            _listbox = listbox;
            _listbox.DataContext = _data;
            Refresh();
        }

        public void DoElementMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Selects the item under the clicked element; clicks on elements whose DataContext is
            // not a CameraDataItem are ignored.
            CameraDataItem item = ((FrameworkElement)sender).DataContext as CameraDataItem;
            if (item != null)
            {
                _listbox.SelectedItem = item;
            }
        }
    }
}

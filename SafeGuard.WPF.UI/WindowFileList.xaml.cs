/*
 * Acts as a picker: it only records which file the user chose and whether to download or delete
 * it, then closes with DialogResult true. The caller must assign Files to fill the list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Shows the DVR's files; the user picks one to download or delete. The caller reads Action and
    /// SelectedFile when ShowDialog returned true and does the work itself.
    /// </summary>
    public partial class WindowFileList : Window
    {
        public enum FileManagementAction
        {
            None = 0,
            Download = 1,
            /// <summary>
            /// The upper-case aliases share the values of Download and Delete, so either spelling
            /// compares equal.
            /// </summary>
            DOWNLOAD = Download,
            Delete = 2,
            DELETE = Delete
        }

        public FileManagementAction Action { get; private set; }

        public AsynchronousFileManagement.FileDateItem SelectedFile { get; private set; }

        public List<AsynchronousFileManagement.FileDateItem> Files
        {
            set { listViewFiles.ItemsSource = value; }
        }

        public WindowFileList()
        {
            InitializeComponent();
            Action = FileManagementAction.None;
        }

        private void listViewFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool selected = (listViewFiles.SelectedItem != null);
            buttonDownload.IsEnabled = selected;
            buttonDelete.IsEnabled = selected;
        }

        private void buttonDownload_Click(object sender, RoutedEventArgs e)
        {
            _Finish(FileManagementAction.Download);
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            AsynchronousFileManagement.FileDateItem item = (AsynchronousFileManagement.FileDateItem)listViewFiles.SelectedItem;
            // Delete asks for confirmation first, while Download finishes without asking.
            if ((item != null) && (MessageBoxSafeguard.Show(this, "Delete " + item.FileName + " from the DVR?", "Delete File", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
            {
                _Finish(FileManagementAction.Delete);
            }
        }

        private void _Finish(FileManagementAction action)
        {
            // SelectedFile is stored even when it is null, but Action and DialogResult change only
            // when a file is selected. With no selection the window stays open and Action stays
            // None.
            SelectedFile = (AsynchronousFileManagement.FileDateItem)listViewFiles.SelectedItem;
            if (SelectedFile != null)
            {
                Action = action;
                DialogResult = true;
            }
        }
    }
}

/*
 * Lets a user browse, download and delete the log files of the server described by ConnectionInfo.
 * ConnectionInfo must be set before the window is shown, because every file call passes it. All
 * server work goes through one AsynchronousFileManagement instance, with this window as owner and
 * AREA_LOGS as the area. _Refresh rebinds the list after the first render and after each delete.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SafeGuard.Server.Divis;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Lists the clip server's "logs" area; a log can be saved locally (GetFileChunk) or deleted.
    /// The list is read once the window has rendered, under a ProgressSplash owned by this window.
    /// </summary>
    public partial class WindowDebugFile : Window
    {
        private DivisHighLevelAPI.ConnectionParameters _connection_info;
        private AsynchronousFileManagement _file_management = new AsynchronousFileManagement();

        public DivisHighLevelAPI.ConnectionParameters ConnectionInfo
        {
            set { _connection_info = value; }
        }

        public WindowDebugFile()
        {
            InitializeComponent();
            this.ContentRendered += new EventHandler(WindowDebugFile_ContentRendered);
        }

        private void WindowDebugFile_ContentRendered(object sender, EventArgs e)
        {
            // Unsubscribing keeps the listing from being read again if ContentRendered fires
            // later.
            this.ContentRendered -= new EventHandler(WindowDebugFile_ContentRendered);
            _Refresh();
        }

        private void _Refresh()
        {
            List<AsynchronousFileManagement.FileDateItem> files;
            _file_management.GetFileListing(this, _connection_info, AsynchronousFileManagement.AREA_LOGS, out files);
            // Replacing ItemsSource clears the selection, so the handler below turns Save and
            // Delete off after each refresh.
            listViewFiles.ItemsSource = files;
        }

        private void listViewFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool selected = (listViewFiles.SelectedItem != null);
            buttonSave.IsEnabled = selected;
            buttonDelete.IsEnabled = selected;
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            AsynchronousFileManagement.FileDateItem item = (AsynchronousFileManagement.FileDateItem)listViewFiles.SelectedItem;
            if (item == null)
            {
                return;
            }

            SaveFileDialog sfd = new SaveFileDialog();
            // The local name defaults to the server's file name. The download starts only when the
            // dialog returns true, not when it is cancelled or closed.
            sfd.FileName = item.FileName;
            sfd.Filter = "All Files (*.*)|*.*";
            sfd.OverwritePrompt = true;
            if (sfd.ShowDialog(this) == true)
            {
                _file_management.DownloadFile(this, _connection_info, AsynchronousFileManagement.AREA_LOGS, item.FileName, sfd.FileName);
            }
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            AsynchronousFileManagement.FileDateItem item = (AsynchronousFileManagement.FileDateItem)listViewFiles.SelectedItem;
            if ((item != null) && (MessageBoxSafeguard.Show(this, "Delete " + item.FileName + "?", "Delete Log", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
            {
                _file_management.DeleteFile(this, _connection_info, AsynchronousFileManagement.AREA_LOGS, item.FileName);
                // Reads the listing again so that the deleted log disappears from the list.
                _Refresh();
            }
        }
    }
}

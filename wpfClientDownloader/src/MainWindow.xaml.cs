/*
 * Receives bookmarks through a hosted WCF service, follows each one's server-side clip build, and
 * downloads the finished clip to a local file while showing status in a list box. A received
 * bookmark is added to the list and handed to a thread-pool worker that registers it with the
 * progress manager. The manager's progress events are marshalled to the UI thread, and a build
 * that is complete at 100% starts a download unless the bookmark carries a future delay time.
 * Delayed items wait in a shared list that a one-second timer drains under lock(this). Item
 * buttons and menu entries open the output file in a player, the default program or its folder,
 * and closing asks for confirmation while work remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;


using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.UI;
using SafeGuard.WPF.UI.FileTransfer;

using System.Threading;
using System.Collections.ObjectModel;

using VideoClipBuilder.Common;
using SafeGuard.WPF.Utilities;
using System.ComponentModel;
using static SafeGuard.Server.Divis.DivisHighLevelAPI;
using SafeGuard.Server.Divis;
using System.IO;


namespace wpfClientDownloader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the bookmarks shown in the list box and raises DownloadRequested; its Exists and
        /// GetBookmark calls serve as the local record for every ID used below.
        /// </summary>
        private BookmarkManager _bookmarks = new BookmarkManager();
        /// <summary>
        /// Hosts the messaging object on the service started in StartListening; if hosting fails,
        /// the window shows ErrorMessage and closes on load.
        /// </summary>
        private WCFServerHelper<BookmarkTransfer> _server = new WCFServerHelper<BookmarkTransfer>();
        /// <summary>
        /// Instance served to remote callers; its BookmarkReceived event is the entry point for
        /// every new bookmark.
        /// </summary>
        private BookmarkTransfer bookmark_transfer_messaging = new BookmarkTransfer();
        /// <summary>
        /// Tracks server-side progress for submitted bookmarks and reports changes through
        /// ProgressStatus.
        /// </summary>
        private DownloadClientBookmarkManager _download_bookmark_manager = new DownloadClientBookmarkManager();
        /// <summary>
        /// Holds active FileDownload objects, queried by ID so a second start for the same ID is
        /// never made while one is held.
        /// </summary>
        private FileDownloadManager _download_manager = new FileDownloadManager();

        private const string PROGRAM_NAME = "SafeGuard Download Manager v8.1";

        private const string PROGRAM_SUBVERSION = ".9";
        private const string PROGRAM_SUFFIX = " H264";

        /// <summary>
        /// Buffer offset passed to FileDownload.Start only when the server supports chunk tracking
        /// (128 * 1000 = 128000); otherwise 0 is passed.
        /// </summary>
        private const int FILE_DOWNLOAD_BUFFERSIZE = 128 * 1000;
        /// <summary>
        /// Turned into the string "2.7" with the invariant culture and parsed as a Version, so a
        /// locale using a decimal comma cannot break the parse.
        /// </summary>
        private const double MIN_SERVER_VER_BUFFER_OFFSET_SUPPORT = 2.7;

        /// <summary>
        /// A progress status message containing this text stops ProgressStatus handling from
        /// starting another download.
        /// </summary>
        private const string TEXT_DOWNLOADCOMPLETE = "Download Success";

        /// <summary>
        /// Key in a bookmark's OtherData for its delay, stored either as an int number of hours or
        /// as a DateTime.
        /// </summary>
        private const string KEY_PROCESSDELAY = "processclipdelay";

        /// <summary>
        /// Fires on a thread-pool thread, not the UI thread, to release delayed downloads whose
        /// time has come.
        /// </summary>
        private System.Threading.Timer _t_delayed_downloads;
        /// <summary>
        /// Shared by the timer callback, _IsBookmarkDelaySet and the closing handler; every access
        /// takes lock(this).
        /// </summary>
        private List<ProgressDetails> _delayed_downloads = new List<ProgressDetails>();

        /// <summary>
        /// 
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Title = PROGRAM_NAME + PROGRAM_SUBVERSION + PROGRAM_SUFFIX;

            // The manager is given the list box, this window and the count label so it can keep
            // them updated itself.
            _bookmarks.AttachToListBox(listBoxBookmarks);
            _bookmarks.Parent = this;
            _bookmarks.BookmarkCountLabel = labelBookmarkCount;

            // Service start and event wiring wait for Loaded, where a start failure can show a
            // message and close the window.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);

            Closing += new CancelEventHandler(MainWindow_Closing);
            // Begins ticking one second after construction and then every second; a tick does
            // nothing while the delayed list is empty.
            _t_delayed_downloads = new System.Threading.Timer(new TimerCallback(_t_cb_downloaddelay), null, 1000, 1000);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Active transfers are cancelled only after a Yes; a No sets e.Cancel, which skips the
            // remaining prompt.
            if (_download_manager.IsDownloading())
            {
                if (MessageBox.Show("Downloads are in progress, are you sure ?", "Confirm Exit", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    _download_manager.CancelAllDownloads();
                else
                    e.Cancel = true;
            }

           

            if (!e.Cancel)
            {
                bool should_prompt = false;

                // Reads the count under the same lock the timer uses, because the timer may be
                // removing entries at that moment.
                lock (this)
                {
                    should_prompt = _delayed_downloads.Count > 0;
                }

                // Pending searches are checked only when nothing is delayed, since either one
                // alone is enough to prompt.
                if (!should_prompt)
                {
                    should_prompt = _download_bookmark_manager.IsPending();
                }

                if (should_prompt)
                {
                    if (MessageBox.Show("Downloads or Searches are pending, are you sure ?", "Confirm Exit", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        e.Cancel = true;
                }
            }

            // Stops the timer only when the close goes ahead, so a cancelled close keeps delayed
            // downloads running.
            if(!e.Cancel)
                _t_delayed_downloads.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            labelBookmarkCount.Content = 0;

            // On failure the method returns before any handler is attached, so no bookmark or
            // progress event is ever handled.
            if (!StartListening())
            {
                MessageBox.Show(_server.ErrorMessage);
                Close();
                return;
            }

           
            bookmark_transfer_messaging.BookmarkReceived += new BookmarkTransfer.BookmarkReceivedDelegate(bookmark_transfer_messaging_BookmarkReceived);
            _download_bookmark_manager.ProgressStatus += new DownloadClientBookmarkManager.ProgressStatusDelegate(_download_bookmark_manager_ProgressStatus);
            _bookmarks.DownloadRequested += new BookmarkManager.DownloadRequestedDelegate(_bookmarks_DownloadRequested);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _bookmarks_DownloadRequested(object sender, BookmarkManager.DownloadRequestedEventArgs e)
        {
            // When the ID is already held by the download manager, no filename is asked for and
            // _InitiateFileDownload cancels that download, so a second request acts as a cancel; a
            // false from GetSaveAsFilename starts nothing.
            bool should_download = true;

            if (!_download_manager.Contains(e.Bookmark.ID))
            {
                BookmarkDetails bookmark = e.Bookmark;

                should_download = _bookmarks.GetSaveAsFilename(bookmark);
            }

            if (should_download)
                _InitiateFileDownload(e.Bookmark.ID);
        }

        /// <summary>
        /// The body is empty, so every logging call in this class has no effect.
        /// </summary>
        private void _WriteToLog(string message)
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="id"></param>
        private void _InitiateFileDownload(string id)
        {
            _WriteToLog("_InitiateFileDownload");

            // Starts as a new instance because GetProgressFromLocalList takes it by ref and may
            // fill it.
            ProgressDetails progress = new ProgressDetails();

            DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo clip_server = null;
            BookmarkDetails local_bookmark = null;

            _bookmarks.UpdateProgress(id, "Initiating Download...", 0);

            // Two lookup paths: when the local progress list lacks the ID, progress is fetched for
            // the bookmark in the window's list; otherwise the bookmark comes from the progress
            // manager, and both become null if it is not found there.
            if (!_download_bookmark_manager.GetProgressFromLocalList(id, ref progress))
            {
                _WriteToLog("From local list id: " + id);

                local_bookmark = _bookmarks.GetBookmark(id);
                if (local_bookmark != null)
                {
                    _WriteToLog("book mark was null");
                    progress = _download_bookmark_manager.GetProgress(local_bookmark);
                }
                else
                    progress = null;
            }
            else
            {
                //handle already existing bookmarks
                _WriteToLog("getting remote bookmark id: " + id);
                if (!_download_bookmark_manager.GetBookmark(id, out local_bookmark))
                {
                    local_bookmark = null;
                    progress = null;
                }
            }

            // The clip server is known only when a bookmark was found; without one, no download
            // can start below.
            if (local_bookmark != null)
            {
                clip_server = local_bookmark.ConnectionInformation.VideoClipServer;
                _WriteToLog("clipserver info: " + clip_server.IPAddress);
            }

            if (progress != null)
            {
                // Outcomes: a build not complete shows "File Not Ready"; a complete one already
                // held by the download manager is cancelled; otherwise it is started, or reported
                // as in use when the server is unknown or the old file cannot be deleted.
                if (progress.Completed)
                {
                    _WriteToLog("progress marked completed");
                    if (!_download_manager.Contains(progress.ID))
                    {
                        // DeleteFile also returns true when the file does not exist, so the
                        // transfer always starts with no earlier output in place.
                        if (clip_server != null && DeleteFile(local_bookmark.BuildParameters.OutputFilename))
                        {
                            _WriteToLog("starting download");
                            FileDownload download = new FileDownload();

                            // Handlers are attached before Start so no early event is missed;
                            // download_DownloadComplete detaches them.
                            download.TransferProgress += new TransferProgressDelegate(download_DownloadProgress);
                            download.TransferComplete += new TransferCompletedDelegate(download_DownloadComplete);

                            //check the server we are going to connect to
                            download.TrackChunks = _ServerSupportsChunkTracking(clip_server);
                            _WriteToLog("Server supports chunk tracking : " + download.TrackChunks.ToString());
                            // Chunk tracking decides the offset: 128000 when the server supports
                            // it, 0 otherwise.
                            int download_buffer_offset_value = (download.TrackChunks ? FILE_DOWNLOAD_BUFFERSIZE : 0); 

                            download.Start(clip_server, progress, local_bookmark.BuildParameters.OutputFilename, download_buffer_offset_value, local_bookmark.GetDownloadConcurrent()); 
                            _bookmarks.UpdateProgress(progress.ID, "Queued to download...", 0);

                            // Once added, Contains and IsDownloading report this ID as active,
                            // which changes how later requests and closing behave.
                            _download_manager.Add(download);
                        }
                        else
                        {
                            _bookmarks.UpdateProgress(progress.ID, "Download Failed, Local File In Use", 0);
                        }
                    }
                    else
                    {
                        _download_manager.CancelDownload(progress.ID);
                        _WriteToLog("no download");
                    }
                }
                else
                {
                    _bookmarks.UpdateProgress(progress.ID, "File Not Ready", 0);
                }
            }

            // A bookmark that exists but for which no progress was found is reported as not found
            // on the server.
            if (progress == null && local_bookmark != null)
            {
                _bookmarks.UpdateProgress(local_bookmark.ID, "Download Failed, File Not Found", 0);
            }
        }

        /// <summary>
        /// Asks the clip server for its major and minor version and compares major.minor as a
        /// Version, so minor parts compare numerically: 2 and 9 gives 2.9 &gt;= 2.7 (true), 2 and
        /// 10 gives 2.10 (true), 2 and 6 gives false.
        /// </summary>
        private bool _ServerSupportsChunkTracking(DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo server_info)
        {
            WCFClientHelper<IClipStatus> h = new WCFClientHelper<IClipStatus>();
            h.IPAddress = server_info.IPAddress;
            h.Port = server_info.Port;
            h.ServiceName = server_info.ServiceName;

            Version version = new Version(0, 0);
            // A failed connection or a query that throws leaves 0.0, which always fails the
            // comparison.
            if (h.IsConnected())
            {                
                try
                {
                    int major_version = h.TheService.GetServerVersion();
                    int minor_version = h.TheService.GetServerVersionMinor();

                    version = new Version(major_version, minor_version);
                }
                catch (Exception)
                {
                    version = new Version(0, 0);
                }
                // The client is closed only when it connected.
                h.Close();
            }

            return version >= new Version(MIN_SERVER_VER_BUFFER_OFFSET_SUPPORT.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns true when the file is absent or was deleted, and false when deleting throws any
        /// exception.
        /// </summary>
        private bool DeleteFile(string filename)
        {
            bool success = true;
            try 
	        {
                if(File.Exists(filename))
		            File.Delete(filename);
	        }
	        catch (UnauthorizedAccessException)
	        {
                success = false;
	        }
	        catch (Exception)
	        {
                success = false;
	        }

            return success;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="state"></param>
        /// <param name="e"></param>
        void download_DownloadComplete(object state, TransferCompleteEventArgs e)
        {
            // Transfer events arrive off the UI thread; the call is re-posted to the dispatcher
            // with the same arguments, and the early return makes the body run only once, on the
            // UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new TransferCompletedDelegate(download_DownloadComplete), new object[] { state, e });
                return;
            }

            string clientsize = string.Empty;

            // Size and transfer rate are appended only on success; the event's message text is
            // shown in every case.
            if (e.Success)
                clientsize = ", Size " + SafeGuard.Utilities.StringManipulation.SizeMeasurementToStringConversions.FileSizeToString(e.FileSize) +
                    " at " + e.TransferRate + "/Sec.";

            // The bar is set to 100 whether or not the transfer succeeded.
            _bookmarks.UpdateProgress(e.RefernceID, e.ErrorMessage + clientsize, 100);

            // The same text is also stored in the progress manager, not only shown in the list.
            _download_bookmark_manager.SetProgressMessage(e.RefernceID, e.ErrorMessage + clientsize);

            _WriteToLog(e.ErrorMessage + clientsize + e.RefernceID + ", " + e.ErrorMessage + clientsize);

            // state is the FileDownload that raised the event; the new delegate instances compare
            // equal to the attached ones by target and method, so both handlers are removed.
            FileDownload download = (FileDownload)state;
            download.TransferProgress -= new TransferProgressDelegate(download_DownloadProgress);
            download.TransferComplete -= new TransferCompletedDelegate(download_DownloadComplete);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="state"></param>
        /// <param name="e"></param>
        void download_DownloadProgress(object state, TransferProgressEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new TransferProgressDelegate(download_DownloadProgress), new object[] { state, e });
                return;
            }

            // Builds text such as "Downloading...40%, Size <size> at <rate>/Sec., <time>
            // remaining."; when the rate text contains "Download", the "/Sec., " part is left out.
            _bookmarks.UpdateProgress(e.RefernceID, "Downloading..." + e.PercentageDone
                                                                + "%, Size " + SafeGuard.Utilities.StringManipulation.SizeMeasurementToStringConversions.FileSizeToString(e.FileSize)
                                                                +" at " + e.TransferRate
                                                                + (e.TransferRate.Contains("Download") ? string.Empty : "/Sec., ") 
                                                                + e.TimeRemaining + " remaining.", e.PercentageDone);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _download_bookmark_manager_ProgressStatus(object sender, DownloadClientBookmarkManager.ProgressStatusEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new DownloadClientBookmarkManager.ProgressStatusDelegate(_download_bookmark_manager_ProgressStatus), new object[] { sender, e });
                return;
            }
            

            // The list is updated before the message is checked for null, so UpdateProgress may
            // receive null.
            _bookmarks.UpdateProgress(e.Progress.ID, e.Progress.StatusMessage, e.Progress.OverallPercentageDone);

            // Turns null into empty so the Contains check below cannot throw.
            if (string.IsNullOrEmpty(e.Progress.StatusMessage))
                e.Progress.StatusMessage = string.Empty;

            // Any status without the download-complete text goes to _DoDownload, which starts a
            // download only when all its conditions hold.
            if (!e.Progress.StatusMessage.Contains(TEXT_DOWNLOADCOMPLETE))
                _DoDownload(e.Progress);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void bookmark_transfer_messaging_BookmarkReceived(object sender, BookmarkTransfer.BookmarkReceivedEventArgs e)
        {
            // A bookmark whose ID is already listed is ignored, so a repeated send adds nothing.
            if (!_bookmarks.Exists(e.Bookmark.ID))
            {
                _bookmarks.AddBookmark(e.Bookmark, false);
                _bookmarks.UpdateProgress(e.Bookmark.ID, "Queued, Waiting...", 0);
                // Processing runs on a thread-pool thread, so _ProcessBookmark and what it calls
                // (_DoDownload, _InitiateFileDownload) run off the UI thread.
                ThreadPool.QueueUserWorkItem(new WaitCallback(_ProcessBookmark), e.Bookmark);
            }
        }

        private delegate void _ProcessBookmarkDelegate(object state);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="state"></param>
        private void _ProcessBookmark(object state)
        {
            _WriteToLog("_ProcessBookmark");
            BookmarkDetails bookmark = (BookmarkDetails)state;

            // progress is != null for already submitted bookmark pending
            ProgressDetails progress = _download_bookmark_manager.GetProgress(bookmark);

            // Three outcomes: an unknown bookmark is added; a known but incomplete one is recorded
            // as already submitted; a complete one not being downloaded is downloaded if it
            // succeeded, otherwise its stored status is shown.
            if (progress == null)
                _download_bookmark_manager.Add(bookmark);
            else
            {
                if (!progress.Completed)
                {
                    _download_bookmark_manager.AddToAlreadySubmitted(bookmark);
                    return;
                }

                _WriteToLog("before _download_manager.Contains(progress.ID)");
                if (!_download_manager.Contains(progress.ID))
                {
                    _WriteToLog("progress success : " + progress.Success.ToString());
                    if (progress.Success)
                        _DoDownload(progress);
                    else
                        _bookmarks.UpdateProgress(progress.ID, progress.StatusMessage, 0);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="progress"></param>
        private void _DoDownload(ProgressDetails progress)
        {
            // The delay check comes last and has side effects (status text, delayed list), so
            // under short-circuit evaluation it runs only when the other conditions already hold.
            if (progress.Completed && progress.OverallPercentageDone == 100 && _bookmarks.Exists(progress.ID) && !_IsBookmarkDelaySet(progress))
            {
                BookmarkDetails local_detail = _bookmarks.GetBookmark(progress.ID);

                // No download starts without an output filename.
                if (!string.IsNullOrEmpty(local_detail.BuildParameters.OutputFilename))
                    _InitiateFileDownload(progress.ID);
            }
        }

        private bool _IsBookmarkDelaySet(ProgressDetails progress)
        {
            bool itis = false;

            // Used without a null check; _DoDownload has already checked Exists for this ID.
            BookmarkDetails bookmark = _bookmarks.GetBookmark(progress.ID);

            //convert from old version
            if (bookmark.OtherData[KEY_PROCESSDELAY] is int)
                bookmark.OtherData[KEY_PROCESSDELAY] = System.DateTime.Now.AddHours((int)bookmark.OtherData[KEY_PROCESSDELAY]);
            
            // Only a DateTime still in the future delays the download; a past one returns false
            // and the download proceeds.
            if (bookmark.OtherData[KEY_PROCESSDELAY] is DateTime && System.DateTime.Now < (DateTime)bookmark.OtherData[KEY_PROCESSDELAY])
            {
                itis = true;
                progress.StatusMessage = "Will Download at : " + ((DateTime)bookmark.OtherData[KEY_PROCESSDELAY]).ToString();
                _bookmarks.UpdateProgress(progress.ID, progress.StatusMessage, 0);
                
                lock (this)
                {
                    // Repeated status events for the same progress object do not add it twice.
                    if (!_delayed_downloads.Contains(progress))
                        _delayed_downloads.Add(progress);
                }
            }

            return itis;
        }

        /// <summary>
        /// Each tick releases at most one entry, the first whose bookmark is gone or whose time has
        /// come; three due entries therefore leave over three ticks about a second apart.
        /// </summary>
        private void _t_cb_downloaddelay(object state)
        {
            ProgressDetails doit = null;
            BookmarkDetails check;

            lock (this)
            {
                check = null;
                foreach (ProgressDetails p in _delayed_downloads)
                {
                    check = _bookmarks.GetBookmark(p.ID);
                    
                    // The cast relies on the value already being a DateTime, which the conversion
                    // in _IsBookmarkDelaySet ensures before an entry is queued.
                    if (check == null || System.DateTime.Now >= (DateTime)check.OtherData[KEY_PROCESSDELAY])
                    {
                        doit = p;
                        break;
                    }
                }

                // Removal happens after the loop, because changing the list while the foreach
                // enumerates it would throw.
                if (doit != null)
                    _delayed_downloads.Remove(doit);
            }

            // Runs outside the lock on the timer thread; _DoDownload checks the delay again, which
            // has now passed, and a removed bookmark fails its Exists check.
            if (doit != null)
                _DoDownload(doit);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool StartListening()
        {
            _server.ServiceName = "WPFCLIENT";
            // Raises the message size limit to the largest int value.
            _server.MaximumMessageSize = int.MaxValue;
            // The result decides whether Loaded continues or closes the window.
            return _server.Start(bookmark_transfer_messaging, typeof(SafeGuard.WPFClient.IBookmarkTransfer));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBookmark_Click(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnItem_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse-down on an item is passed straight to the bookmark manager.
            _bookmarks.DoElementMouseButtonDown(sender, e);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGetClick_Clicked(object sender, RoutedEventArgs e)
        {
            // Decides whether BookmarkManager.DoButtonClicked also handles the click; Open, and
            // Player when no download is running, are handled here only.
            bool should_notify = true;

            // With a non-button sender or no bookmark context, the click is still passed on.
            BookmarkDetails bookmark = (sender as Button).DataContext as BookmarkDetails;
            if (bookmark != null)
            {
                if ((sender as Button).Name == "Download")
                {
                    // Declining leaves the download running and does not pass the click on.
                    if (_download_manager.IsDownloading(bookmark.ID))
                    {
                        if (MessageBoxSafeguard.Show(this, "Already downloading, cancel the download?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            should_notify = false;
                    }
                }

                else if ((sender as Button).Name == "Delete")
                {
                    if (_download_manager.IsDownloading(bookmark.ID))
                    {
                        if(MessageBoxSafeguard.Show(this, "Download in progress, cancel the download?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            should_notify = false;
                        else
                            _download_manager.CancelDownload(bookmark.ID);
                    }

                    // Local progress is removed only when the delete goes ahead, after any running
                    // download has been cancelled.
                    if (should_notify)
                        _download_bookmark_manager.RemoveProgressFromLocalList(bookmark.ID);
                }

                else if ((sender as Button).Name == "Open")
                {
                    should_notify = false; // we will handle the opening

                    _OpenFolderAndSelectFileIfExists(bookmark.BuildParameters.OutputFilename);
                }

                else if ((sender as Button).Name == "Player")
                {
                    if (!_download_manager.IsDownloading(bookmark.ID))
                    {
                        should_notify = false;
                        _OpenPlayer(bookmark.BuildParameters.OutputFilename);
                    }
                    else
                    {
                        // The message is shown and the click is still passed on, because
                        // should_notify stays true.
                        MessageBoxSafeguard.Show(this, "Download Is Not Finished.");
                    }
                }
                else if ((sender as Button).Name == "DropDownSelect")
                {
                    (sender as Button).ContextMenu.IsEnabled = true;
                    (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
                    (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    (sender as Button).ContextMenu.IsOpen = true;


                    (sender as Button).ContextMenu.DataContext = (sender as Button).DataContext;
                }
            }

            if (should_notify)
                _bookmarks.DoButtonClicked(sender, e);
        }

        private void _OpenPlayer(string filename)
        {
            System.Diagnostics.Process player = new System.Diagnostics.Process();
            // Expects the player executable in the same directory as the running executable; the
            // file path is quoted so spaces survive.
            player.StartInfo.FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "SafeGuardPlayer.exe");
            player.StartInfo.Arguments = "/file \"" + filename + "\"";
            player.Start();
        }

        private void _OpenFolderAndSelectFileIfExists(string filename)
        {
            try
            {
                string args = string.Empty;

                // A missing file opens its parent directory; an existing one starts explorer.exe
                // with /select so the file is highlighted.
                if (!File.Exists(filename))
                {
                    filename = System.IO.Path.GetDirectoryName(filename);
                    args = string.Empty;
                }
                else
                {
                    args = "/select, \"" + filename + "\"";
                    filename = "explorer.exe";
                }


                // Any failure to start, such as a directory that does not exist, is silently
                // ignored.
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = filename;
                process.StartInfo.Arguments = args;
                process.Start();
            }
            catch (Exception)
            {
                //Do Nothing
            }
        }

        private void _OpenAssociatedProgram(string filename)
        {
            try
            {
                // Starting the file path itself opens it with the program associated with its
                // type; failures are ignored.
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = filename;
                process.Start();
            }
            catch (Exception )
            {
                //Do Nothing
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // DataContext is the bookmark copied onto the menu when DropDownSelect opened it.
            BookmarkDetails bookmark = (sender as MenuItem).DataContext as BookmarkDetails;

            if (bookmark != null)
            {
                if ((sender as MenuItem).Name == "Player")
                {
                    // Both player entries require the output file to exist and not be downloading
                    // before opening it.
                    if (System.IO.File.Exists(bookmark.BuildParameters.OutputFilename))
                    {
                        if (!_download_manager.IsDownloading(bookmark.ID))
                        {
                            _OpenPlayer(bookmark.BuildParameters.OutputFilename);
                        }
                        else
                        {
                            MessageBoxSafeguard.Show(this, "Download is not complete.");
                        }
                    }
                    else
                    {
                        MessageBoxSafeguard.Show(this, "File Not Found.");
                    }
                } //end player

                if ((sender as MenuItem).Name == "DefaultPlayer")
                {
                    if (System.IO.File.Exists(bookmark.BuildParameters.OutputFilename))
                    {
                        if (!_download_manager.IsDownloading(bookmark.ID))
                        {
                            _OpenAssociatedProgram(bookmark.BuildParameters.OutputFilename);
                        }
                        else
                        {
                            MessageBoxSafeguard.Show(this, "Download is not complete.");
                        }
                    }
                    else
                    {
                        MessageBoxSafeguard.Show(this, "File Not Found.");
                    }
                } //end Default Player

                if ((sender as MenuItem).Name == "Folder")
                {
                    _OpenFolderAndSelectFileIfExists(bookmark.BuildParameters.OutputFilename);
                }
            }
        }
    }

    /// <summary>
    /// A one-item sample collection with a filled-in bookmark, for use as a list data source.
    /// </summary>
    public class BookMarkDesignTimeData : ObservableCollection<BookmarkDetails>
    {
        public BookMarkDesignTimeData()
        {
            BookmarkDetails bd = new BookmarkDetails();
            GraphicsHelper h = new GraphicsHelper();
            // A plain 320 x 240 image in one colour stands in as the snapshot.
            bd.Snapshot = h.CreateImageSource(new Size(320, 240), Brushes.IndianRed);
            bd.CameraName = "Front Door";
            bd.CameraNumber = 1;
            bd.StartDate = System.DateTime.Now;
            bd.EndDate = System.DateTime.Now;
            bd.ID = "123456";

            // Sets connection details so the site name is filled in on the sample item.
            bd.ConnectionInformation = new SafeGuard.Server.Divis.DivisHighLevelAPI.ConnectionParameters();
            bd.ConnectionInformation.SiteName = "my house";

            this.Add(bd);
        }
    }
}

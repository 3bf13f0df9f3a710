/*
 * Shows live video from many cameras in a WPF grid. The login and channel connection run through
 * the `_divis` API object behind progress splashes. After that, a thread-pool timer that re-arms
 * itself pulls frames from per-channel stacks and hands them to the dispatcher. There each raw
 * 24-bit pixel buffer becomes a BitmapSource, which is placed with a caption in a GridLayout.
 * Per-camera state lives in a `CameraCaptionInfo` array sized from `MaximumCameras`: a name cache
 * that refreshes each minute and a JPEG snapshot file. The image context menu and the
 * configuration menu send user actions to dialogs, permission checks and reconnects. Set
 * `MaximumCameras`, the two parent grids and `MainWindow` first, then call `Initialize`, and only
 * then `ConnectLive`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;

using SafeGuard.Utilities.XML.Binary;
using SafeGuard.Utilities.CustomCollections;
using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.UI;
using SafeGuard.WPF.UI.ClipOutput;
using SafeGuard.WPF.Utilities;
using SafeGuard.Server.Divis;

using VideoClipBuilder.Common;
using VideoClipBuilder.Common.UserInformation;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Owns the grid, the toolbar, the frame timer and the connection state for one site. Most
    /// public methods touch `_glayout` or `_camera_caption_info`, so they work only after
    /// `Initialize` has created them.
    /// </summary>
    public class LiveViewUI
    {
        private const int MINIMUM_SERVER_VERSION_REQUIREMENT = 2;

        #region System Delegates

        public delegate void NewConnectionRequestedDelegate(object sender, NewConnectionRequestedEventArgs e);
        public delegate void PTZControlRequestDelegate(object sender, ContextMenuEventArgs e);
        public delegate void SearchRequestedDelegate(object sender, ContextMenuEventArgs e);

        #endregion System Delegates

        /// <summary>
        /// One `ContextMenu` is built once and shared by every image position. `SetMenu` rewrites
        /// its first item and the `Tag` of every item each time a position is selected, so the menu
        /// always describes the camera most recently selected.
        /// </summary>
        private class ImageContextMenu
        {
            /// <summary>
            /// These static strings are both the menu headers and the keys that
            /// `_context_menu_MenuItemClicked` compares headers against. The headers are copied
            /// when the menu is built, so changing a value after construction stops that item from
            /// matching.
            /// </summary>
            public static string SelectionAdjustImage { get; set; }
            public static string SelectionSearch { get; set; }
            public static string SelectionPTZ { get; set; }
            public static string SelectionResetCameraOrder { get; set; }
            public static string SelectionExit { get; set; }
            public static string SelectionSnapshot { get; set; }
            public static string SelectionZoom { get; set; }
            public static string SelectionMultiSite { get; set; }
            public static string SelectionMultiSiteAll { get; set; }

            public event RoutedEventHandler MenuItemClicked;

            /// <summary>
            /// These indexes assume the insertion order in `_BuildImageContextMenu`. `SetMenu`
            /// relies on index 0 being the info header.
            /// </summary>
            private const int MENU_SELECTION_INFO = 0;
            private const int MENU_SELECTION_ADJUST = 1;
            private const int MENU_SELECTION_SEARCH = 2;
            private const int MENU_SELECTION_RESETCAMORDER = 3;

            private ContextMenu _image_context_menu = new ContextMenu();
            /// <summary>
            /// `SetMenu` fills in the placeholders: `P#` becomes the 1-based position, `C#` the
            /// 1-based camera number, and `N#` a new line plus the camera name, or nothing.
            /// </summary>
            private string _camera_info_template = "Position P#, Camera C#N#";

            public ImageContextMenu()
            {
                SelectionAdjustImage = "Adjust Image";
                SelectionSearch = "Search This Camera";
                SelectionPTZ = "PTZ Controller";
                SelectionResetCameraOrder = "Reset Camera Order";
                SelectionExit = "Exit";
                SelectionSnapshot = "Save Snapshot";
                SelectionZoom = "Zoom Image";
                SelectionMultiSite = "Add To A Multi-Site";
                SelectionMultiSiteAll = "Add All Cameras To A Multi-Site";

                _BuildImageContextMenu();
            }

            /// <summary>
            /// The order of the `Add` calls fixes the item indexes. The info header is the only
            /// item with no `Click` handler, so clicking it raises no `MenuItemClicked`.
            /// </summary>
            private void _BuildImageContextMenu()
            {
                MenuItem mi;

                // Info Header.
                mi = new MenuItem();
                mi.Header = _camera_info_template;
                _image_context_menu.Items.Add(mi);

                // Adjust Image
                mi = new MenuItem();
                mi.Header = SelectionAdjustImage;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // Search.
                mi = new MenuItem();
                mi.Header = SelectionSearch;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // PTZController
                mi = new MenuItem();
                mi.Header = SelectionPTZ;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // Reset Cam Order
                mi = new MenuItem();
                mi.Header = SelectionResetCameraOrder;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // Snapshot
                mi = new MenuItem();
                mi.Header = SelectionSnapshot;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // Zoom
                mi = new MenuItem();
                mi.Header = SelectionZoom;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // MultiSite
                mi = new MenuItem();
                mi.Header = SelectionMultiSite;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // MultiSite
                mi = new MenuItem();
                mi.Header = SelectionMultiSiteAll;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);

                // Exit.
                mi = new MenuItem();
                mi.Header = SelectionExit;
                _image_context_menu.Items.Add(mi);
                mi.Click += new RoutedEventHandler(item_Click);
            }

            /// <summary>
            /// Forwards the click with the clicked `MenuItem` as sender. The handler reads the
            /// camera number from that item's `Tag`.
            /// </summary>
            private void item_Click(object sender, RoutedEventArgs e)
            {
                if (MenuItemClicked != null)
                    MenuItemClicked(sender, e);
            }

            /// <summary>
            /// Always starts from the unchanged template, so labels don't pile up from earlier
            /// selections. Example: Camera 2, Position 0, name "Lobby" gives "Position 1, Camera 3"
            /// followed by a new line and "Lobby". An empty name drops `N#`, giving "Position 1,
            /// Camera 3".
            /// </summary>
            public ContextMenu SetMenu(GridLayout.ImageSelectedEventArgs e)
            {
                MenuItem mi = (MenuItem)_image_context_menu.Items[MENU_SELECTION_INFO];
                string label = _camera_info_template;

                label = label.Replace("C#", (e.Camera + 1).ToString());
                label = label.Replace("P#", (e.Position + 1).ToString());
                if (!string.IsNullOrEmpty(e.CameraName))
                    label = label.Replace("N#", Environment.NewLine + e.CameraName);
                else
                    label = label.Replace("N#", string.Empty);
                mi.Header = label;

                // Every item, the header included, gets the zero-based camera number as a boxed
                // int. The click handler unboxes it with an `(int)` cast, so the tag must stay an
                // int.
                for (int i = 0; i < _image_context_menu.Items.Count; i++)
                {
                    ((MenuItem)_image_context_menu.Items[i]).Tag = e.Camera;
                }

                return _image_context_menu;
            }
        }

        #region System Events

        public class NewConnectionRequestedEventArgs : EventArgs
        {
            public bool Prompt { get; set; }

            /// <summary>
            /// With the parameterless constructor, a new connection asks for login details by
            /// default.
            /// </summary>
            public NewConnectionRequestedEventArgs()
            {
                Prompt = true;
            }

            public NewConnectionRequestedEventArgs( bool prompt )
            {
                Prompt = prompt;
            }
        }

        public class ContextMenuEventArgs : EventArgs
        {
            public int CameraNumber { get; set; }
            public Hashtable Parameters { get; set; }

            /// <summary>
            /// `Parameters` is created empty here, so handlers get a non-null table from this
            /// constructor.
            /// </summary>
            public ContextMenuEventArgs()
            {
                Parameters = new Hashtable();
            }
        }

        public event NewConnectionRequestedDelegate NewConnectionRequested;
        public event SearchRequestedDelegate SearchRequested;
        public event PTZControlRequestDelegate PTZControlRequest;
        public event EventHandler<EventArgs> ClientOptionsChanged;
 
        #endregion System Events

        #region System Properties

        private TimedHashTable _fps_collection = new TimedHashTable();
        /// <summary>
        /// Holds the caption layout and also serves as scratch space: `_GetCameraCaption`
        /// overwrites its camera number, name and start date for every frame drawn. `ConnectLive`
        /// replaces it from saved settings, and `_ConfigureCaptioning` replaces it after editing.
        /// </summary>
        private BookmarkDetails _captioning_bookmark = new BookmarkDetails();
        private ImageContextMenu _context_menu = new ImageContextMenu();
        /// <summary>
        /// Period of the frame timer in milliseconds. `ConnectLive` replaces it with the saved
        /// "SpecialTiming" value, or with 35 when that value lies outside 35 to 1000.
        /// </summary>
        private int _imagestack_check_interval = 36;

        public Grid LiveViewParentGrid { get; set; }
        public Grid ToolBarParentGrid { get; set; }
        public int MaximumCameras { get; set; }
        public Window MainWindow { get; set; }
        public TextBlock FPSDsplayControl { get; set; }
        /// <summary>
        /// Reads and writes go through `_sync_property_access`. The value is read by `_DisplayFPS`
        /// on the dispatcher and may be set from other threads.
        /// </summary>
        public bool DisplayFPS
        {
            get
            {
                bool rv = false;
                lock (_sync_property_access)
                {
                    rv = _display_fps;
                }
                return rv;
            }
            set
            {
                lock (_sync_property_access)
                {
                    _display_fps = value;
                }
            }
        }
        #endregion


        /// <summary>
        /// Taken with `Monitor.TryEnter` in `_t_ProcessLiveImages`. A timer callback that finds it
        /// held skips that tick instead of waiting.
        /// </summary>
        private object _sync_timer = new object();
        /// <summary>
        /// Guards `_live_connected` between `_SetConnectedState` and `_IsConnected`. Frame handling
        /// on the dispatcher and connect or disconnect calls can run at the same time.
        /// </summary>
        private object _sync_connection_check = new object();
        private object _sync_property_access = new object();
        private delegate void _DisplatTheImageDelegate(int channel, BitmapSource bitmap_display_source);
        /// <summary>
        /// Lets `_ProcessOneImage` queue itself onto the dispatcher when it is called from the
        /// timer thread.
        /// </summary>
        private delegate void _ProcessOneImageDelegate(object state);
        private FramesPerSecond _fps = new FramesPerSecond();
        /// <summary>
        /// Local time minus DVR time, set in `_CheckEnhancedServerVersion`. Captions subtract it
        /// from the current time. Example: local clock 12:00:05 and DVR clock 12:00:00 give 5 s, so
        /// a caption drawn at local 12:00:10 shows 12:00:05.
        /// </summary>
        private TimeSpan _dvr_time_offset = new TimeSpan(0);

        /// <summary>
        /// `_ShowConfigurationMenu` turns the dialog's selection back into this enum. `MenuTitle`
        /// is used for the "Advanced Tools" heading and has no case in the switch, so choosing it
        /// does nothing.
        /// </summary>
        private enum MainMenuSelection
        {
            ClientOptions,
            Users,
            NameCameras,
            EnableCameras,
            PTZ,
            MenuTitle,
            VNCViewer,
            ChangeDateTime,
            RebootDVR,
            FileUpload,
            SetupCameras,
            SystemInformation,
            FileDownload,
            DebugLogs
        }

        /// <summary>
        /// Submenu choices for `_ClientOptions`. `MenuTitle` is not added to that menu.
        /// </summary>
        private enum ClientOptionsMenuSelection
        {
            MenuTitle,
            ClientCaption,
            ClientOther,
            ClientFilenameEditor
        }

        #region Video Loss

        /// <summary>
        /// Records which channels have reported frames. `_ProcessOneImage` asks it with `CanCheck`
        /// and `Contains`, and its `NoCameraActivity` event clears the grid. `ConnectLive` resets
        /// it before each login.
        /// </summary>
        private VideoLossHelper _video_loss_helper = new VideoLossHelper();
        /// <summary>
        /// Built once in `Initialize`: a 320x240 blue frame reading "Video Loss", converted to
        /// Bgr24. The same object is shown for every channel that has lost video.
        /// </summary>
        private BitmapSource _video_loss_image;

        /// <summary>
        /// Per-channel state: a cached camera name that is refreshed at most once a minute, and one
        /// JPEG snapshot on disk. The snapshot feeds the setup dialogs and `GetSnapShots`.
        /// </summary>
        private class CameraCaptionInfo
        {
            public string Name { get; set; }
            public DateTime LastCheck { get; set; }
            public bool SnapShotSet { get; set; }

            /// <summary>
            /// Keeps the first 17 characters of a new GUID's text and removes the hyphens. That
            /// leaves 15 hex digits, since the cut falls after the second hyphen. Each instance
            /// therefore writes its own snapshot file.
            /// </summary>
            private string _image_guid = Guid.NewGuid().ToString().Substring(0, 17).Replace("-", string.Empty);
            private object _sync = new object();

            public CameraCaptionInfo()
            {
                Name = string.Empty;
                // Set an hour in the past, so the first `HasLastCheckExpired` returns true and
                // `_GetCameraName` fetches the name from the API.
                LastCheck = DateTime.Now.AddHours(-1);
                SnapShotSet = false;
            }

            /// <summary>
            /// True when more than one minute has passed. Example: last check at 10:00:00 and now
            /// 10:01:30 gives 1.5 minutes, so it has expired. At 10:00:45 it has not.
            /// </summary>
            public bool HasLastCheckExpired()
            {
                bool rv = false;

                lock (_sync)
                {
                    rv = DateTime.Now.Subtract(LastCheck).TotalMinutes > 1;
                }

                return rv;
            }

            public void SetLastCheck()
            {
                lock (_sync)
                {
                    LastCheck = DateTime.Now;
                }
            }

            public void ClearLastCheck()
            {
                lock (_sync)
                {
                    LastCheck = DateTime.Now.AddHours(-1);
                }
            }

            /// <summary>
            /// `SnapShotSet` becomes true only after the JPEG has been written. Any failure is
            /// swallowed and leaves the flag false, so `_DisplayTheImage` tries again with a later
            /// frame.
            /// </summary>
            public void SaveSnapshot(BitmapSource bitmap)
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();

                try
                {
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream stream = new FileStream(GetSnapShotFilename(), FileMode.Create, FileAccess.Write))
                    {
                        encoder.Save(stream);
                        SnapShotSet = true;
                        stream.Close();
                    }
                }
                catch (Exception)
                { }
            }

            /// <summary>
            /// Returns null when no snapshot was saved or the file can't be read. `OnLoad` decodes
            /// the whole stream during `EndInit`, so the image stays usable after the stream is
            /// closed.
            /// </summary>
            public BitmapSource GetSnapShot()
            {
                BitmapImage rv = null;

                if (SnapShotSet)
                {
                    try
                    {
                        using (FileStream stream = new FileStream(GetSnapShotFilename(), FileMode.Open, FileAccess.Read))
                        {
                            rv = new BitmapImage();
                            rv.BeginInit();
                            rv.CacheOption = BitmapCacheOption.OnLoad;
                            rv.StreamSource = stream;
                            rv.EndInit();
                            stream.Close();
                        }
                    }
                    catch (Exception)
                    {
                        rv = null;
                    }
                }

                return rv;
            }

            /// <summary>
            /// The flag is cleared before deleting. Even if the delete fails, the next frame shown
            /// for this channel writes over the file.
            /// </summary>
            public void ClearSnapShot()
            {
                SnapShotSet = false;
                try
                {
                    File.Delete(GetSnapShotFilename());
                }
                catch (Exception)
                { }
            }

            /// <summary>
            /// Creates the shared folder under the user's temp path if it isn't there. This runs on
            /// every file name lookup.
            /// </summary>
            private string GetSnapShotFolder()
            {
                string rv = Path.Combine(Path.GetTempPath(), "SGClientSnapshots");

                if (!Directory.Exists(rv))
                    Directory.CreateDirectory(rv);

                return rv;
            }

            private string GetSnapShotFilename()
            {
                return Path.Combine(GetSnapShotFolder(), "Snapshot" + _image_guid + ".jpg");
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Default camera count. Change it before `Initialize`, which sizes the per-camera array
        /// from it.
        /// </summary>
        public LiveViewUI()
        {
            MaximumCameras = 32;
        }
        #endregion

        /// <summary>
        /// Frees the GDI bitmap handle created by `GetHbitmap` in `BitmapSourceFromBitmap`.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #region Public Functional Members
        #region Initialization
        /// <summary>
        /// Stores the API object and builds the video-loss frame, the per-camera array, the grid,
        /// the toolbar and the timer. The array length is fixed here, and later loops index it up
        /// to `MaximumCameras`, so `MaximumCameras` must not be raised afterwards.
        /// </summary>
        public void Initialize(DivisHighLevelAPI divis)
        {
            _divis = divis;

            GraphicsHelper gh = new GraphicsHelper();
            RenderTargetBitmap rtb = gh.CreateImageSource(new Size(320, 240), Brushes.Blue, Brushes.Blue, 0);
            _video_loss_image = gh.WriteOnBitmapSource(rtb, "Video Loss", new Point(5, 40), new Typeface("Tahoma"), 20, Brushes.White);
            // Converts the drawn frame to Bgr24, the same format that `BitmapSourceFromBitmap`
            // gives live frames.
            FormatConvertedBitmap fcb = new FormatConvertedBitmap(_video_loss_image, PixelFormats.Bgr24, rtb.Palette, 100);
            _video_loss_image = fcb;

            // Each camera starts with a default name such as "Camera 1". `_DoLiveLogin` empties
            // these names again before connecting.
            _camera_caption_info = new CameraCaptionInfo[MaximumCameras];
            for (int i = 0; i < MaximumCameras; i++)
            {
                _camera_caption_info[i] = new CameraCaptionInfo();
                _camera_caption_info[i].Name = "Camera " + (i + 1).ToString();
            }

            // The grid is told how many positions to manage and how captions are laid out. It
            // reports split changes and image selection back to this class.
            _glayout = new GridLayout(LiveViewParentGrid);
            _glayout.MaximumImagePositions = MaximumCameras;
            _glayout.CaptionLayout = _captioning_bookmark.GetImageLayoutParameters();
            _glayout.AfterSplitChange += new GridLayout.SplitChangeDelegate(_glayout_AfterSplitChange);
            _glayout.ImageSelected += new GridLayout.ImageSelectedDelegate(_glayout_ImageSelected);

            _splitbar = new SplitterBar(ToolBarParentGrid, 45);
            _splitbar.SplitterBarSelection += new SplitterBar.SplitterBarSelectionDelegate(_splitbar_SplitterBarSelection);
            // Gives the toolbar its first selection, by the split name "4", before any connection
            // exists.
            _splitbar.Select("4", true);

            // Created with no due time, so the timer stays idle until `StartLiveImageTimer` arms
            // it.
            _t_live = new Timer(new TimerCallback(_t_live_cb));

            _video_loss_helper.NoCameraActivity += new EventHandler<EventArgs>(_video_loss_helper_NoCameraActivity);

            _context_menu.MenuItemClicked += new RoutedEventHandler(_context_menu_MenuItemClicked);
        }

        /// <summary>
        /// The event can arrive from another thread, so the handler calls itself again
        /// synchronously on the dispatcher. It then clears every camera's image, but only while
        /// connected.
        /// </summary>
        private void _video_loss_helper_NoCameraActivity(object sender, EventArgs e)
        {
            if (!MainWindow.Dispatcher.CheckAccess())
            {
                MainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new EventHandler<EventArgs>(_video_loss_helper_NoCameraActivity), sender, new object[] { e });
                return;
            }

            if (_IsConnected())
            {
                for (int i = 0; i < MaximumCameras; i++)
                {
                    _glayout.ClearImageByCameraNumber(i);
                }
            }
        }

        #endregion

        public int GetSelectedPosition()
        {
            return _glayout.GetSelectedPositionNumber();
        }
        public int GetSelectedCamera()
        {
            return _glayout.GetSelectedCameraNumber();
        }

        #region ContextMenu events
        /// <summary>
        /// Matches the clicked item's header text against the static selection strings to decide
        /// the action. The channel comes from the `Tag` that `SetMenu` set. The strings differ, so
        /// at most one branch runs.
        /// </summary>
        private void _context_menu_MenuItemClicked(object sender, RoutedEventArgs e)
        {
            int channel = (int)((MenuItem)sender).Tag;

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionAdjustImage)
            {
                // Refused only when a server is present and denies settings. With no server, the
                // image properties dialog opens.
                if( (_login_param.ServerPresent()) && (!_login_param.AllowSettings) )
                {
                    _DisplayNotAuthorized("User not authorized to modify settings.");
                }
                else
                {
                    DivisHighLevelAPI.ImageProperties ip;
                    // The dialog opens only when the API returns the channel's current properties.
                    // Its edits return through `wi_NotifyPropertiesChanged`.
                    if (_divis.GetImageProperties(channel, out ip))
                    {
                        WindowImageProperties wi = new WindowImageProperties();
                        wi.Owner = MainWindow;
                        wi.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        wi.NotifyPropertiesChanged += new WindowImageProperties.NotifyPropertiesChangedDelegate(wi_NotifyPropertiesChanged);
                        // Gives the dialog the channel's live display source, so adjustments can
                        // be seen on the moving image.
                        wi.DisplaySource = _glayout.HookSource(channel);
                        wi.ShowDialog(ip);
                    }
                    else
                    {
                        _DisplayNotAuthorized("Failed to retreive properties.");
                    }
                }
            }
            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionSearch)
            {
                if (SearchRequested != null)
                {
                    ContextMenuEventArgs args = new ContextMenuEventArgs();
                    args.CameraNumber = channel;
                    SearchRequested(this, args);
                }
            }

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionPTZ)
            {
                if (PTZControlRequest != null)
                {
                    ContextMenuEventArgs args = new ContextMenuEventArgs();
                    args.CameraNumber = channel;
                    PTZControlRequest(this, args);
                }
            }

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionResetCameraOrder)
            {
                // Puts camera i at position i for every position, undoing any rearrangement.
                for(int i = 0; i < MaximumCameras; i++)
                {
                    SetCameraNumberAtPosition(i, i);
                }
            }

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionExit)
            {
                MainWindow.Close();
            }

            if( (string)((MenuItem)sender).Header == ImageContextMenu.SelectionSnapshot )
            {
                WindowStillImage wsi = new WindowStillImage();
                wsi.Owner = MainWindow;
                wsi.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                BookmarkDetails bd = new BookmarkDetails();
                // Takes the image now shown for the channel, with start and end both set to now,
                // to build a still-image bookmark.
                bd.Snapshot = _glayout.GetImageByCameraNumber(channel);
                // The names array is as long as `_camera_caption_info`, so the channel must be
                // below that length.
                bd.CameraName = GetCameraNames()[channel];
                bd.CameraNumber = channel;
                bd.EndDate = DateTime.Now;
                bd.StartDate = DateTime.Now;

                wsi.Bookmark = bd;

                wsi.ShowSpecialTab = false;
                wsi.ShowCopyToClipboard = true;
                var dr = wsi.ShowDialog();
                if(dr.Value == false)
                {
                    return;
                }
            }

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionZoom)
            {
                WindowLiveZoom wsi = new WindowLiveZoom();
                wsi.Owner = MainWindow;
                wsi.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wsi.DisplaySource = _glayout.HookSource(channel);

                BookmarkDetails bd = new BookmarkDetails();
                bd.Snapshot = _glayout.GetImageByCameraNumber(channel);
                bd.CameraName = GetCameraNames()[channel];
                bd.CameraNumber = channel;
                bd.EndDate = DateTime.Now;
                bd.StartDate = DateTime.Now;

                wsi.Bookmark = bd;

                wsi.ShowDialog();
            }

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionMultiSite)
            {
                // Only connections that carry a site name can join a multi-site group. Otherwise
                // the user gets an explanatory message.
                if (_login_param != null && !string.IsNullOrEmpty(_login_param.ConnectionInfo.SiteName))
                {
                    // Channels 32 to 35 are excluded along with the cameras the API reports as
                    // inactive. The same four numbers are added in `_ProcessLiveImages`.
                    List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
                    inactive.Add(32);
                    inactive.Add(33);
                    inactive.Add(34);
                    inactive.Add(35);

                    if (!inactive.Contains(channel))
                    {
                        string[] cam_names = GetCameraNames();

                        // Collects every camera that has a non-empty name, keyed by camera index,
                        // and registers them with `MultiSiteManager` under this site's name before
                        // the group dialog opens.
                        Dictionary<int, string> camera_dictionary = new Dictionary<int, string>();
                        for (int i = 0; i < cam_names.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(cam_names[i]))
                            {
                                camera_dictionary[i] = cam_names[i];
                            }
                        }

                        MultiSiteManager msm = new MultiSiteManager();
                        msm.SetCameraNames(_login_param.ConnectionInfo.SiteName, camera_dictionary);
                        WindowMultiSiteMgrGrps wMSMgg = new WindowMultiSiteMgrGrps();
                        wMSMgg.SiteName = _login_param.ConnectionInfo.SiteName;
                        // The dialog gets parallel one-element arrays: the camera number, its name
                        // and its current image.
                        wMSMgg.CameraNumber = new int[] { channel };
                        wMSMgg.CameraName = new string[] { cam_names[channel] };
                        wMSMgg.SnapShot = new ImageSource[] { _glayout.GetImageByCameraNumber(channel) };
                        wMSMgg.Owner = MainWindow;
                        wMSMgg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        bool? o = wMSMgg.ShowDialog();
                        if (o.Value)
                        {
                        }
                    }
                    else
                    {
                        SafeGuard.WPF.UI.MessageBoxSafeguard.Show(MainWindow, "Only active cameras can be added to a Multi-Site");
                    }
                }
                else
                {
                    SafeGuard.WPF.UI.MessageBoxSafeguard.Show(MainWindow, "Only sites launched from the" + Environment.NewLine + "Site Manager can be added to a Multi-Site Group");
                }
            }

            if ((string)((MenuItem)sender).Header == ImageContextMenu.SelectionMultiSiteAll)
            {
                if (_login_param != null && !string.IsNullOrEmpty(_login_param.ConnectionInfo.SiteName))
                {
                    List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
                    inactive.Add(32);
                    inactive.Add(33);
                    inactive.Add(34);
                    inactive.Add(35);

                    {
                        string[] cam_names = GetCameraNames();

                        Dictionary<int, string> camera_dictionary = new Dictionary<int, string>();
                        for (int i = 0; i < cam_names.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(cam_names[i]))
                            {
                                camera_dictionary[i] = cam_names[i];
                            }
                        }

                        // Builds parallel lists of the active cameras and their names. Example:
                        // with `MaximumCameras` 4 and inactive {1, 32, 33, 34, 35}, the lists hold
                        // cameras 0, 2 and 3 with their three names.
                        List<int> valide_cameras = new List<int>();
                        List<string> valide_camera_names = new List<string>();
                        for (int i = 0; i < MaximumCameras; i++)
                        {
                            if (!inactive.Contains(i))
                            {
                                valide_cameras.Add(i);
                                valide_camera_names.Add(cam_names[i]);
                            }
                        }

                        // If every camera is inactive, the user sees a message and no dialog
                        // opens.
                        if (valide_cameras.Count > 0)
                        {
                            MultiSiteManager msm = new MultiSiteManager();
                            msm.SetCameraNames(_login_param.ConnectionInfo.SiteName, camera_dictionary);
                            WindowMultiSiteMgrGrps wMSMgg = new WindowMultiSiteMgrGrps();
                            wMSMgg.SiteName = _login_param.ConnectionInfo.SiteName;
                            int[] create_arry_from_list = new int[valide_cameras.Count];
                            valide_cameras.CopyTo(create_arry_from_list);
                            wMSMgg.CameraNumber = create_arry_from_list;
                            string[] create_string_arry_from_list = new string[valide_camera_names.Count];
                            valide_camera_names.CopyTo(create_string_arry_from_list);
                            wMSMgg.CameraName = create_string_arry_from_list;
                            // One current image per valid camera, in the same order as the number
                            // and name arrays.
                            wMSMgg.SnapShot = new ImageSource[valide_cameras.Count];
                            for (int i = 0; i < valide_cameras.Count; i++)
                            {
                                wMSMgg.SnapShot[i] = _glayout.GetImageByCameraNumber(valide_cameras[i]);
                            }
                            wMSMgg.Owner = MainWindow;
                            wMSMgg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            bool? o = wMSMgg.ShowDialog();
                            if (o.Value)
                            {
                                return;
                            }
                        }
                        else
                        {
                            SafeGuard.WPF.UI.MessageBoxSafeguard.Show(MainWindow, "Only active cameras can be added to a Multi-Site");
                            return;
                        }
                    }
                }
                else
                {
                    SafeGuard.WPF.UI.MessageBoxSafeguard.Show(MainWindow, "Only sites launched from the" + Environment.NewLine + "Site Manager can be added to a Multi-Site Group");
                }
            }
        }

        /// <summary>
        /// Sends the edited image properties to the API for the channel named in the properties.
        /// </summary>
        private void wi_NotifyPropertiesChanged(object sender, WindowImageProperties.NotifyPropertiesChangedEventArgs e)
        {
            _divis.SetImageProperties(e.ImageProperties.Channel, e.ImageProperties);
        }

        /// <summary>
        /// Sets the camera's cached name on the event data before `SetMenu` builds the label. The
        /// shared menu is then attached to the selected image's container.
        /// </summary>
        private void _glayout_ImageSelected(object sender, GridLayout.ImageSelectedEventArgs e)
        {
            e.CameraName = _camera_caption_info[e.Camera].Name;
            e.ImageContainer.ContextMenu = _context_menu.SetMenu(e);
        }
        #endregion

        /// <summary>
        /// Makes the camera full screen if asked, then selects it either way.
        /// </summary>
        public void SelectCamera(int camera, bool fullscreen)
        {
            if (fullscreen)
            {
                _glayout.SetCameraFullScreen(camera);
            }
            SelectCamera(camera);
        }
        public void SelectCamera(int camera)
        {
            _glayout.SetSelectedByCameraNumber(camera);
        }
        public string GetSplit()
        {
            return _glayout.GetSplitPlugin();
        }
        public void SetSplit(string split_name)
        {
            _glayout.SetSplitPlugin(split_name);
            _splitbar.Select(split_name, false);
        }
        /// <summary>
        /// Works like `SelectCamera`, but addresses a grid position instead of a camera number.
        /// </summary>
        public void SelectPosition(int position, bool fullscreen)
        {
            if (fullscreen)
            {
                _glayout.SetPositionFullScreen(position);
            }
            SelectPosition(position);
        }
        public void SelectPosition(int position)
        {
            _glayout.SetSelectedByPosition(position);
        }
        public int GetCameraNumberAtPosition(int position)
        {
            return _glayout.GetCameraNumberAtPosition(position);
        }
        public void SetCameraNumberAtPosition(int new_position, int camera)
        {
            _glayout.SetCameraNumberAtPosition(new_position, camera);
        }
        /// <summary>
        /// The index is the grid position and the value is the camera shown there. This is the
        /// reverse of what `SetCameraNumberAtPosition` takes.
        /// </summary>
        public int[] GetCameraPositions()
        {
            int[] positions = new int[MaximumCameras];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = _glayout.GetCameraNumberAtPosition(i);
            }

            return positions;
        }

        /// <summary>
        /// Greys out the grid at half opacity and blocks input to it. `_DoLiveLogin` calls this
        /// until a connection succeeds.
        /// </summary>
        public void DisableLiveViewInterface()
        {
            LiveViewParentGrid.Opacity = 0.5;
            LiveViewParentGrid.IsEnabled = false;
        }
        public void EnableLiveViewInterface()
        {
            LiveViewParentGrid.Opacity = 1;
            LiveViewParentGrid.IsEnabled = true;
        }

        /// <summary>
        /// Deletes every camera's snapshot file from the temp folder.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < MaximumCameras; i++)
            {
                _camera_caption_info[i].ClearSnapShot();
            }
        }

        /// <summary>
        /// Clears the connected flag and stops the timer first. Frames still queued on the
        /// dispatcher then find `_IsConnected` false and draw nothing. After that every position is
        /// blanked and the channels are disconnected behind a splash.
        /// </summary>
        public void DisconnectLive()
        {
            _SetConnectedState( false );
            StopLiveImageTimer();

            for (int i = 0; i < _glayout.MaximumImagePositions; i++)
            {
                _glayout.ClearImageByPositionNumber(i);
                _glayout.ClearCaptionByPositionNumber(i);
            }

            AsyncLiveConnectProgressStateinfo sinfo = new AsyncLiveConnectProgressStateinfo();
            sinfo.Divis = _divis;
            // Only the site index is carried over into fresh login parameters, because that is all
            // the disconnect callback reads.
            sinfo.LoginParameters = new UILoginParameters();
            sinfo.LoginParameters.SiteIndex = _login_param.SiteIndex;
            sinfo.MaximumCameras = MaximumCameras;

            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Live] Please Wait, Disconnecting...", "Disconnecting From Site");
            ProgressSplash ps = new ProgressSplash();
            ps.Callback = new ProgressSplash.ProgressSplashCallback(_DoDivisLiveDisconnectAsync, sinfo, psia);
            ps.ShowDialog();
        }

        /// <summary>
        /// Runs as the splash callback. Returns true only when an API object exists and the site
        /// index is zero or more. In that case every channel up to `MaximumCameras` is disconnected
        /// and a success message is posted. A site index of -1 returns false without a message.
        /// </summary>
        private bool _DoDivisLiveDisconnectAsync(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            string msg = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncLiveConnectProgressStateinfo s = (AsyncLiveConnectProgressStateinfo)state;

            bool rv = false;

            if (s.Divis != null)
            {
                int site = s.LoginParameters.SiteIndex;

                if (site > -1)
                {
                    for (int ch = 0; ch < s.MaximumCameras; ch++)
                    {
                        s.Divis.DisconnectChannel(ch);
                    }
                    rv = true;
                    msg = "Disconnect Successful";
                    async_cb.BeginInvoke(msg, null, null);
                }
            }
            else
            {
                async_cb.BeginInvoke(msg, null, null);
            }
            return rv;
        }

        public bool IsConnected()
        {
            return _IsConnected();
        }
        /// <summary>
        /// Reads the saved frame timing, optionally lets the user edit it, loads the saved caption
        /// layout and then logs in. After a successful login it checks the server version in the
        /// background, loads camera names, applies captions and starts the frame timer.
        /// </summary>
        public void ConnectLive(UILoginParameters login_param, bool prompt, bool special_timing)
        {
            LocalSavedSettings lss = new LocalSavedSettings();
            object o;
            if (lss.Get("SpecialTiming", out o))
            {
                // Out-of-range values fall back to 35, not to the nearest limit. A saved 20 and a
                // saved 1500 both become 35, while 500 is kept.
                if ((int)o < 35 || (int)o > 1000)
                {
                    o = 35;
                }
                _imagestack_check_interval = (int)o;
            }

            if (special_timing)
            {
                WindowSpecialSpeed wss = new WindowSpecialSpeed();
                wss.Owner = MainWindow;
                wss.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wss.TimingValue = _imagestack_check_interval;
                // A new value from the dialog takes effect now and is saved for later connections.
                // Cancelling keeps the loaded value.
                if (wss.ShowDialog().Value)
                {
                    _imagestack_check_interval = wss.TimingValue;
                    lss.Set("SpecialTiming", _imagestack_check_interval);
                }
            }

            if (lss.Get(LocalSavedSettings.SettingCategory.LiveViewCaptionLayout, out o))
            {
                _captioning_bookmark = (BookmarkDetails)o;
            }

            // Forgets which channels have reported activity, so video-loss checks for the new
            // session begin from nothing.
            _video_loss_helper.Reset();
            _DoLiveLogin(login_param, prompt);

            if (_live_connected)
            {
                // -1 marks the version as unknown, which `_CheckEnhancedServerVersion` needs
                // before it queries the server.
                login_param.EnhancedServerVersion = -1;
                ThreadPool.QueueUserWorkItem(_CheckEnhancedServerVersion, login_param);

                // `_ClearCameraNames` in `_DoLiveLogin` expired every cached name, so each
                // camera's name is fetched here.
                for (int i = 0; i < MaximumCameras; i++)
                {
                    _GetCameraName(i);
                }

                // The caption bookmark gets this connection's details before the grid re-reads the
                // caption layout.
                _captioning_bookmark.ConnectionInformation = login_param.ConnectionInfo;
                _glayout.CaptionLayout = _captioning_bookmark.GetImageLayoutParameters();
                _glayout.SetCaptionProperties();

                StartLiveImageTimer();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It asks the clip server for its version without retries.
        /// When a server is present, it finds the user by name and password and copies that user's
        /// permissions. A failed query or connection leaves the version at 0. The results, and the
        /// DVR clock offset, are then copied into `_login_param`.
        /// </summary>
        void _CheckEnhancedServerVersion(object state)
        {
            if (_login_param.EnhancedServerVersion < 0)
            {
                UILoginParameters login_param = (UILoginParameters)state;

                WCFClientHelper<IClipStatus> helper = new WCFClientHelper<IClipStatus>();
                helper.IPAddress = login_param.ConnectionInfo.VideoClipServer.IPAddress;
                helper.Port = login_param.ConnectionInfo.VideoClipServer.Port;
                helper.ServiceName = login_param.ConnectionInfo.VideoClipServer.ServiceName;
                helper.ConnectionRetries = 0;
                // Permissions go back to their defaults before the query. If no user matches,
                // those defaults stay.
                login_param.ResetAuthority();
                if (helper.IsConnected())
                {
                    try
                    {
                        login_param.EnhancedServerVersion = helper.TheService.GetServerVersion();

                        // New server section.
                        if (login_param.ServerPresent())
                        {
                            List<UserInfo> users_list = helper.TheService.UserManagementGetUsers();

                            UserInfo ui = users_list.Find(u => (u.Name == login_param.ConnectionInfo.Username) && (u.Password == login_param.ConnectionInfo.Password));
                            if (ui != null)
                            {
                                login_param.AllowPTZ = ui.Authority.PTZControl;
                                login_param.AllowSearch = ui.Authority.Search;
                                login_param.AllowSettings = ui.Authority.Settings;
                                login_param.AllowBackup = ui.Authority.Backup;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        login_param.EnhancedServerVersion = 0;
                    }

                    helper.Close();
                }
                else
                {
                    login_param.EnhancedServerVersion = 0;
                }

                if (login_param.ServerPresent())
                {
                    _login_param.EnhancedServerVersion = login_param.EnhancedServerVersion;
                    _login_param.AllowPTZ = login_param.AllowPTZ;
                    _login_param.AllowSearch = login_param.AllowSearch;
                    _login_param.AllowSettings = login_param.AllowSettings;
                    AsynchronousTimeAdjust ata = new AsynchronousTimeAdjust();
                    DateTime dvr_time;
                    // Passes no owner window because this runs off the UI thread. If the DVR time
                    // can't be read, the caption offset is zero.
                    if (ata.GetDVRTime(null, _login_param, out dvr_time))
                    {
                        _dvr_time_offset = DateTime.Now.Subtract(dvr_time);
                    }
                    else
                    {
                        _dvr_time_offset = new TimeSpan(0);
                    }
                }
                else
                {
                    _login_param.EnhancedServerVersion = 0;
                }
            }
        }

        /// <summary>
        /// The first tick comes after 20 ms, then every `_imagestack_check_interval` ms.
        /// `_t_live_cb` re-arms the timer itself after each tick.
        /// </summary>
        private void StartLiveImageTimer()
        {
            _t_live.Change( 20, _imagestack_check_interval );
            _t_live_isrunning = true;
        }
        private void StopLiveImageTimer()
        {
            _t_live.Change(Timeout.Infinite, Timeout.Infinite);
            _t_live_isrunning = false;
        }
        private bool IsLiveImageTimerRunning()
        {
            return _t_live_isrunning;
        }

        /// <summary>
        /// Connected means both that the frame timer is running and that a login has succeeded.
        /// Stopping the timer alone is enough to stop frames being drawn.
        /// </summary>
        private bool _IsConnected()
        {
            bool rv = false;
            lock ( _sync_connection_check )
            {
                if (IsLiveImageTimerRunning() && _live_connected)
                    rv = true;
            }
            return rv;
        }
        private void _SetConnectedState(bool connected)
        {
            lock (_sync_connection_check)
            {
                _live_connected = connected;
            }
        }

        #region Camera Names
        /// <summary>
        /// Returns a copy of the cached names, one per array slot. Some may be empty before names
        /// are fetched.
        /// </summary>
        public string[] GetCameraNames()
        {
            string[] A = new string[_camera_caption_info.Length];

            for (int i = 0; i < A.Length; i++)
            {
                A[i] = _camera_caption_info[i].Name;
            }

            return A;
        }
        #endregion
        #endregion

        #region Members
        #region Private Data Members
        private CameraCaptionInfo[] _camera_caption_info;
        private GridLayout _glayout;
        private SplitterBar _splitbar;
        private Timer _t_live;
        private bool _t_live_isrunning;
        private DivisHighLevelAPI _divis;
        private bool _live_connected;
        private UILoginParameters _login_param;
        private bool _display_fps;
        #endregion

        #region Live Connection Helpers
        /// <summary>
        /// Greys out the grid and clears cached names and snapshots. It shows the login dialog only
        /// when `prompt` is set, then connects behind a splash. A failed connection calls this
        /// method again with a prompt, until it succeeds or the user cancels. Cancelling shuts down
        /// the whole application.
        /// </summary>
        private void _DoLiveLogin(UILoginParameters login_param, bool prompt)
        {
            DisableLiveViewInterface();

            _ClearCameraNames();

            WindowLogin wl = new WindowLogin();
            wl.Owner = MainWindow;
            wl.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wl.LoginParameters = login_param;
            bool rv = false;
            if (prompt)
            {
                bool? result = wl.ShowDialog();
                rv = result.Value;
            }
            else
            {
                rv = true;
            }

            if (rv)
            {
                AsyncLiveConnectProgressStateinfo sinfo = new AsyncLiveConnectProgressStateinfo();
                sinfo.Divis = _divis;
                sinfo.LoginParameters = wl.LoginParameters;
                sinfo.MaximumCameras = MaximumCameras;

                ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Live] Please Wait, Connecting...", "Connecting to..." + wl.LoginParameters.ConnectionInfo.IPAddress);
                ProgressSplash ps = new ProgressSplash();
                ps.Callback = new ProgressSplash.ProgressSplashCallback(_DoDivisLiveConnectAsync, sinfo, psia);
                bool? rc = ps.ShowDialog();
                if (!rc.Value)
                {
                    // Each failure asks for login details again through recursion. The grid stays
                    // disabled until some attempt succeeds.
                    _DoLiveLogin(login_param, true);
                    return;
                }
                else
                {
                    // Keeps the parameters the connect callback changed, including the resolved IP
                    // address and the site index from `AddSite`. Later calls read these.
                    _login_param = sinfo.LoginParameters;
                    _SetConnectedState(true);

                    EnableLiveViewInterface();
                }
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Runs as the splash callback and returns true only when every channel connects live.
        /// Attempt 0 looks up the address. Each pass then adds the site and connects the channels
        /// in order. Only an invalid-username result is retried, up to five passes one second
        /// apart. Any other result sets `attempt` to 5 and ends the loop.
        /// </summary>
        private bool _DoDivisLiveConnectAsync(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            bool rv = false;
            AsyncLiveConnectProgressStateinfo s = (AsyncLiveConnectProgressStateinfo)state;
            string msg = "FATAL ERROR: 00012, Divis Unassigned.";

            if (s.Divis != null)
            {
                int attempt = 0;
                string ip_original = string.Empty;
                while (attempt < 5)
                {
                    // Manage getting and IP address if the serial number has been provided.
                    if (attempt == 0)
                    {
                        // When a serial number is given, the typed IP is cleared so the lookup
                        // goes by serial number.
                        if (!string.IsNullOrEmpty(s.LoginParameters.ConnectionInfo.SerialNumber))
                        {
                            ip_original = s.LoginParameters.ConnectionInfo.IPAddress;
                            s.LoginParameters.ConnectionInfo.IPAddress = string.Empty;
                        }

                        if (string.IsNullOrEmpty(s.LoginParameters.ConnectionInfo.IPAddress))
                        {
                            msg = "Finding IP Address for " + s.LoginParameters.ConnectionInfo.SerialNumber;
                            async_cb.BeginInvoke(msg, null, null);
                        }

                        DivisHighLevelAPI.ConnectionParameters Auto;
                        Hashtable ht;
                        // Connecting goes ahead only when the lookup returns an address, since
                        // that address becomes `ip_original`. If the lookup fails, `ip_original`
                        // stays empty, the loop ends and the result is false.
                        if (!Network.GetIPAddress(0, s.LoginParameters.ConnectionInfo, out Auto, out ht))
                        {
                            msg = "Failied To Find IP Address for " + s.LoginParameters.ConnectionInfo.SerialNumber;
                            async_cb.BeginInvoke(msg, null, null);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(Auto.IPAddress))
                            {
                                ip_original = Auto.IPAddress;
                                if (string.IsNullOrEmpty(s.LoginParameters.ConnectionInfo.SerialNumber) && !string.IsNullOrEmpty(s.LoginParameters.ConnectionInfo.IPAddress))
                                {
                                    System.Net.IPAddress ip;
                                    if (System.Net.IPAddress.TryParse(s.LoginParameters.ConnectionInfo.IPAddress, out ip))
                                    {
                                        s.LoginParameters.ConnectionInfo.IPAddress = Auto.IPAddress;
                                    }
                                }
                                else
                                {
                                    s.LoginParameters.ConnectionInfo.IPAddress = Auto.IPAddress;
                                }

                                // Ports always come from the lookup. The clip server's address
                                // defaults to the site address and is replaced by the lookup's
                                // clip server details only when `AutoDetectPorts` is set.
                                s.LoginParameters.ConnectionInfo.GeneralPort = Auto.GeneralPort;
                                s.LoginParameters.ConnectionInfo.ToolsPort = Auto.ToolsPort;
                                if(s.LoginParameters.ConnectionInfo.VideoClipServer == null)
                                    s.LoginParameters.ConnectionInfo.VideoClipServer = new DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo();
                                s.LoginParameters.ConnectionInfo.VideoClipServer.IPAddress = s.LoginParameters.ConnectionInfo.IPAddress;

                                if (s.LoginParameters.AutoDetectPorts)
                                {
                                    s.LoginParameters.ConnectionInfo.VideoClipServer.IPAddress = Auto.VideoClipServer.IPAddress;
                                    s.LoginParameters.ConnectionInfo.VideoClipServer.Port = Auto.VideoClipServer.Port;
                                    s.LoginParameters.ConnectionInfo.VideoClipServer.Port = Auto.VideoClipServer.Port;
                                }
                            }
                        }
                    }

                    // Attempt to connect to the IP Address we have (assuming one exists).
                    if (!string.IsNullOrEmpty(ip_original))
                    {
                        s.LoginParameters.ConnectionInfo.IPAddress = ip_original;
                        // The site key is cleared before `AddSite`. The returned index is kept in
                        // `SiteIndex`, which every later API call for this site uses.
                        s.LoginParameters.ConnectionInfo.SiteKey = string.Empty;
                        s.LoginParameters.SiteIndex = s.Divis.AddSite(s.LoginParameters.ConnectionInfo);

                        msg = "Connecting to..." + s.LoginParameters.ConnectionInfo.IPAddress;
                        async_cb.BeginInvoke(msg, null, null);

                        for (int ch = 0; ch < MaximumCameras; ch++)
                        {
                            s.Divis.SetChannelInformation(ch, s.LoginParameters.SiteIndex, ch);
                        }

                        DivisHighLevelAPI.ConnectionStateInfo csi = DivisHighLevelAPI.ConnectionStateInfo.UNAVAILABLE_OFFLINE;
                        // Stops at the first channel that isn't live, and `csi` keeps that
                        // channel's state. Example: channel 0 live and channel 1 refused means
                        // `csi` holds the refusal and the connection fails.
                        for (int ch = 0; ch < s.MaximumCameras; ch++)
                        {
                            csi = s.Divis.ConnectChannel(s.LoginParameters.SiteIndex, ch, s.LoginParameters.ConnectionInfo.Username, s.LoginParameters.ConnectionInfo.Password);
                            if (csi != DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LIVE)
                                break;
                        }

                        if (csi == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LIVE)
                        {
                            rv = true;
                            msg = "Connection Successful";
                        }
                        else
                        {
                            // The message names the serial number and the IP when a serial was
                            // given, otherwise just the IP.
                            string error_detail = Environment.NewLine;
                            if (!string.IsNullOrEmpty(s.LoginParameters.ConnectionInfo.SerialNumber))
                            {
                                error_detail += s.LoginParameters.ConnectionInfo.SerialNumber + ", " + s.LoginParameters.ConnectionInfo.IPAddress;
                            }
                            else
                            {
                                error_detail += s.LoginParameters.ConnectionInfo.IPAddress;
                            }

                            if (csi == DivisHighLevelAPI.ConnectionStateInfo.PRIVILEGE_ERROR_INVALID_USERNAME)
                            {
                                msg = "Invalid Login" + error_detail;
                            }
                            else
                            {
                                // A raw state value of 999 gets a fixed message. Any other failure
                                // shows the enum name.
                                if ((int)csi == 999)
                                {
                                    msg = "Connection Failed, No DVR Listening" + error_detail;
                                }
                                else
                                {
                                    msg = csi.ToString() + error_detail;
                                }
                            }
                        }

                        async_cb.BeginInvoke(msg, null, null);
                        // Example: bad credentials on every pass raise `attempt` from 1 to 5. The
                        // fifth pass posts the final "Invalid Login" message, and the loop
                        // condition then stops.
                        if (csi == DivisHighLevelAPI.ConnectionStateInfo.PRIVILEGE_ERROR_INVALID_USERNAME)
                        {
                            msg = "Retrying Connection...";
                            async_cb.BeginInvoke(msg, null, null);
                            System.Threading.Thread.Sleep(1000);

                            attempt++;
                            msg = "Retrying Connection";

                            // Last attempt...
                            if (attempt > 4)
                            {
                                msg = "Invalid Login" + Environment.NewLine + (!string.IsNullOrEmpty(s.LoginParameters.ConnectionInfo.SerialNumber) ? s.LoginParameters.ConnectionInfo.SerialNumber + ", " + s.LoginParameters.ConnectionInfo.IPAddress : s.LoginParameters.ConnectionInfo.IPAddress);
                                async_cb.BeginInvoke(msg, null, null);
                            }
                        }
                        else
                        {
                            attempt = 5;
                        }
                    }
                    else
                    {
                        attempt = 5;
                    }
                }
            }
            else
            {
                async_cb.BeginInvoke(msg, null, null);
            }
            return rv;
        }

        /// <summary>
        /// Carries the API object, the login parameters and the camera count into splash callbacks
        /// as a plain object. The connect callback changes `LoginParameters` in place.
        /// </summary>
        public class AsyncLiveConnectProgressStateinfo
        {
            public UILoginParameters LoginParameters { get; set; }
            public DivisHighLevelAPI Divis { get; set; }

            public int MaximumCameras { get; set; }

            public AsyncLiveConnectProgressStateinfo()
            {
            }
        }

        public class AsyncUpdateCameraNamesProgressStateinfo
        {
            public DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
            public DivisHighLevelAPI Divis { get; set; }
            public List<CameraDataItem> NameItem { get; set; }

            public AsyncUpdateCameraNamesProgressStateinfo()
            {
            }
        }

        /// <summary>
        /// Stops the timer while frames are processed, then re-arms it, so ticks never overlap and
        /// the period counts from the end of the work. Example: with a 36 ms period and 50 ms of
        /// processing, ticks start about 86 ms apart.
        /// </summary>
        private void _t_live_cb(object state)
        {
            _t_live.Change(Timeout.Infinite, Timeout.Infinite);
            _t_ProcessLiveImages(null);
            _t_live.Change(_imagestack_check_interval, _imagestack_check_interval);
        }

        /// <summary>
        /// If the lock is already held, the tick does nothing instead of queuing behind the earlier
        /// one.
        /// </summary>
        private void _t_ProcessLiveImages(object state)
        {
            if (Monitor.TryEnter(_sync_timer))
            {
                _ProcessLiveImages();
                Monitor.Exit(_sync_timer);
            }
        }

        /// <summary>
        /// Skips channels the API reports inactive and channels 32 to 35. Every other channel with
        /// a frame waiting on its stack is passed to `_ProcessOneImage`, reusing the same `ldi`
        /// reference.
        /// </summary>
        private void _ProcessLiveImages()
        {
            if (_IsConnected())
            {
                DivisHighLevelAPI.DivisImageData ldi = null;

                List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
                inactive.Add(32);
                inactive.Add(33);
                inactive.Add(34);
                inactive.Add(35);
                for (int i = 0; i < MaximumCameras; i++)
                {
                    if ( (!inactive.Contains(i)) && (_divis.GetLiveImageFromStack(i, ref ldi)))
                    {
                        _ProcessOneImage(ldi);
                    }
                }
            }
        }

        /// <summary>
        /// Re-queues itself on the dispatcher at `DataBind` priority when called from the timer
        /// thread. A connected frame is decoded to a bitmap. An offline channel shows the
        /// video-loss image. Both count as channel activity, and any other state draws nothing for
        /// that frame.
        /// </summary>
        private void _ProcessOneImage(object state)
        {
            if (!MainWindow.Dispatcher.CheckAccess())
            {
                MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new _ProcessOneImageDelegate(_ProcessOneImage), state);
                return;
            }

            DivisHighLevelAPI.DivisImageData ldi = (DivisHighLevelAPI.DivisImageData)state;
            BitmapSource bitmap = null;

            //  Combine this code so that it works for Enhanced Active Link (long image buffer) or the old way.
            if (ldi.ConnectionState == DivisHighLevelAPI.ConnectionStateInfo.CONNECTED)
            {
                _video_loss_helper.AddActivity(ldi.Channel);
                bitmap = CreateBitmapSourceFromBitmap(ldi.BitmapData, ldi.Width, ldi.Height);
            }
            else
                if (ldi.ConnectionState == DivisHighLevelAPI.ConnectionStateInfo.UNAVAILABLE_OFFLINE)
                {
                    _video_loss_helper.AddActivity(ldi.Channel);
                    bitmap = _video_loss_image;
                }

            // When the helper allows a check, every active channel that hasn't reported activity
            // is given the video-loss image.
            if (_video_loss_helper.CanCheck())
            {
                if (_IsConnected())
                {
                    List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
                    for (int i = 0; i < MaximumCameras; i++)
                    {
                        if ((!_video_loss_helper.Contains(i)) && (!inactive.Contains(i)))
                        {
                            _DisplayTheImage(i, _video_loss_image, true);
                        }
                    }
                }
            }

            // Checked again at draw time, because a disconnect may have happened after this frame
            // was queued.
            if (_IsConnected())
            {
                if (bitmap != null)
                {
                    _DisplayTheImage(ldi.Channel, bitmap, ldi.ConnectionState == DivisHighLevelAPI.ConnectionStateInfo.UNAVAILABLE_OFFLINE);
                }
            }
        }

        /// <summary>
        /// Draws and captions only cameras that are visible in the current split. The first frame
        /// after a snapshot was cleared is saved as the new snapshot, even for hidden cameras. Only
        /// real frames count toward the frames-per-second value.
        /// </summary>
        private void _DisplayTheImage(int channel, BitmapSource bitmap_display_source, bool video_loss)
        {
            if (_glayout.IsCameraVisible(channel))
            {
                _glayout.SetImageByCameraNumber(channel, bitmap_display_source);
                _glayout.CaptionImageByCameraNumber(channel, _GetCameraCaption(channel));
            }

            if (!_camera_caption_info[channel].SnapShotSet)
            {
                _camera_caption_info[channel].SaveSnapshot(bitmap_display_source);
            }

            if (!video_loss)
            {
                _fps.CountFrame(channel);
                _DisplayFPS(_fps.FPS());
            }
        }

        /// <summary>
        /// Shows "FPS : " and the current rate when `DisplayFPS` is on, and hides the text block
        /// otherwise. Visibility is changed only when it differs, and a missing control is ignored.
        /// </summary>
        private void _DisplayFPS(double fps)
        {
            if (DisplayFPS)
            {
                if (FPSDsplayControl != null)
                {
                    if (FPSDsplayControl.Visibility != Visibility.Visible)
                    {

                        FPSDsplayControl.Visibility = Visibility.Visible;
                    }

                    FPSDsplayControl.Text = "FPS : " + fps.ToString();
                }
            }
            else
            {
                if (FPSDsplayControl != null)
                {
                    if (FPSDsplayControl.Visibility != Visibility.Hidden)
                    {
                        FPSDsplayControl.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached name while it is under a minute old. Otherwise it asks the API and
        /// caches the answer. If that lookup fails, the result is empty and the cache and check
        /// time stay as they were. A channel at or above `MaximumCameras` returns empty.
        /// </summary>
        private string _GetCameraName(int channel)
        {
            string rv = string.Empty;

            if (channel < MaximumCameras)
            {
                if (_camera_caption_info[channel].HasLastCheckExpired())
                {
                    string name;
                    if (_divis.GetCameraName(channel, out name))
                    {
                        rv = name;
                        _camera_caption_info[channel].SetLastCheck();
                        _camera_caption_info[channel].Name = rv;
                    }
                }
                else
                {
                    rv = _camera_caption_info[channel].Name;
                }
            }

            return rv;
        }

        /// <summary>
        /// Empties every name, marks it due for refresh and deletes every snapshot, so a new login
        /// starts without the previous site's data.
        /// </summary>
        private void _ClearCameraNames()
        {
            for (int i = 0; i < _camera_caption_info.Length; i++)
            {
                _camera_caption_info[i].Name = string.Empty;
                _camera_caption_info[i].ClearLastCheck();
                _camera_caption_info[i].ClearSnapShot();
            }
        }

        /// <summary>
        /// Writes the camera number, the cached name and a DVR-adjusted start time into the shared
        /// caption bookmark, then asks it for caption lines. Because the bookmark is shared, this
        /// must run on one thread, here the dispatcher.
        /// </summary>
        private string[] _GetCameraCaption(int camera)
        {
            _captioning_bookmark.CameraNumber = camera;
            _captioning_bookmark.CameraName = _GetCameraName(camera);
            _captioning_bookmark.StartDate = DateTime.Now.Subtract(_dvr_time_offset);

            return _captioning_bookmark.GetCaptionText();
        }

        /// <summary>
        /// A positive height follows the bottom-up row order of device-independent bitmaps, so the
        /// rows are flipped vertically. `Rotate180FlipX` comes out as a vertical flip. A negative
        /// height means rows are already top-down, and `CopyDataToBitmap` uses its absolute value.
        /// </summary>
        public BitmapSource CreateBitmapSourceFromBitmap(byte[] pixels, int width, int height)
        {
            System.Drawing.Bitmap bitmap = CopyDataToBitmap(pixels, width, height);
            if (height > 0)
            {
                bitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
            }
            BitmapSource Source = BitmapSourceFromBitmap(bitmap);
            bitmap.Dispose();

            return Source;
        }

        /// <summary>
        /// Wraps the GDI bitmap as a WPF source and converts it to Bgr24. The HBITMAP is deleted in
        /// `finally` even if the conversion throws. The returned object is the converted bitmap,
        /// not the raw wrapper.
        /// </summary>
        private BitmapSource BitmapSourceFromBitmap(System.Drawing.Bitmap bm)
        {
            BitmapSource rv = null;

            IntPtr hBitmap = bm.GetHbitmap();
            FormatConvertedBitmap fcb = new FormatConvertedBitmap();
            try
            {
                rv = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                  hBitmap,
                  IntPtr.Zero,
                  System.Windows.Int32Rect.Empty,
                  BitmapSizeOptions.FromEmptyOptions()
                  );

                // Reverting back to conversion to reduce memory usage.
                fcb.BeginInit();
                fcb.Source = rv;
                fcb.DestinationFormat = PixelFormats.Bgr24;
                fcb.EndInit();
            }
            finally
            {
                DeleteObject(hBitmap);
            }
            return fcb;
        }

        /// <summary>
        /// Copies the buffer flat into the locked pixels, so the source rows must use the same
        /// padded stride. Example: width 320 gives 960 bytes per row and 230400 bytes for 240 rows.
        /// Width 321 gives 963 bytes padded to a 964-byte stride, so unpadded source rows would
        /// drift.
        /// </summary>
        private System.Drawing.Bitmap CopyDataToBitmap(byte[] data, int width, int height)
        {
            //Here create the Bitmap to the know height, width and format
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, Math.Abs(height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            //Create a BitmapData and Lock all pixels to be written
            BitmapData bmpData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);

            //Copy the data from the byte array into BitmapData.Scan0, no more than the locked buffer holds
            int buffer_size = Math.Abs(bmpData.Stride) * bmpData.Height;
            // A short buffer fills only the top part of the image and leaves the rest as the
            // bitmap's initial content. A long buffer is cut off at the locked size.
            int copy_length = Math.Min(data.Length, buffer_size);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, bmpData.Scan0, copy_length);

            //Unlock the pixels
            bmp.UnlockBits(bmpData);

            //Return the bitmap

            bmpData = null;
            return bmp;

        }

        #region GridLayout Events
        /// <summary>
        /// When a double-click on an image changes the split, the toolbar selection is updated to
        /// match. Splits chosen from the toolbar already match.
        /// </summary>
        private void _glayout_AfterSplitChange(object sender, GridLayout.SplitChangeEventArgs e)
        {
            if (e.InitiatedFromImageDblClick)
            {
                _splitbar.Select(e.NewSplit, false);
            }
        }
        #endregion

        #region SplitterBar events
        /// <summary>
        /// The actions "setup" and "newconnection" open the configuration menu or request a new
        /// connection. Any other action string is taken as a split name for the grid.
        /// </summary>
        private void _splitbar_SplitterBarSelection(object sender, SplitterBar.SplitterBarSelectionEventArgs e)
        {
            if (e.Action != "setup" && e.Action != "newconnection")
            {
                _glayout.SetSplitPlugin(e.Action);
            }
            else
            {
                if (e.Action == "setup")
                {
                    _ShowConfigurationMenu();
                }

                if (e.Action == "newconnection")
                {
                    _DoNewConnection(true);
                }
            }
        }

        /// <summary>
        /// Raises `NewConnectionRequested` with the `prompt` flag. The subscriber decides whether
        /// to ask for login details.
        /// </summary>
        private void _DoNewConnection(bool prompt)
        {
            if (NewConnectionRequested != null)
            {
                NewConnectionRequested(this, new NewConnectionRequestedEventArgs(prompt));
            }
        }
        #endregion

        #endregion

        #region Menu Helpers
        #region MessageBox Access Denied
        /// <summary>
        /// Shows the message in a progress splash whose callback only posts the text and reports
        /// failure.
        /// </summary>
        private void _DisplayNotAuthorized(string message)
        {
            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "Access Error...", "User not Authorized");
            ProgressSplash ps = new ProgressSplash();
            ps.Callback = new ProgressSplash.ProgressSplashCallback(_DoDisplayNotAuthorized, message, psia);
            ps.ShowDialog();
        }
        private bool _DoDisplayNotAuthorized(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            async_cb.BeginInvoke((string)state, null, null);
            return false;
        }
        #endregion

        #region Controller
        public bool ShowConfigurationMenu()
        {
            return _ShowConfigurationMenu();
        }

        /// <summary>
        /// Builds the menu with connection-only items left out when disconnected. Three advanced
        /// items get the inverse of `ShowAdvancedSettings` as a third argument. The chosen action
        /// runs after its permission check. Returns true only when an authorized DVR-changing
        /// action ran (names, enable, PTZ, time, reboot, camera setup).
        /// </summary>
        private bool _ShowConfigurationMenu()
        {
            bool rv = false;

            // Read once here for the three advanced items. A change made in Client Options shows
            // the next time this menu opens.
            ClientOptionsDataItem client_options = _GetClientOptions();

            List<WindowConfiguration.ConfigurationMenuiItem> conf_menu = new List<WindowConfiguration.ConfigurationMenuiItem>();
            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.ClientOptions, "Client Options"));
            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.Users, "Manage Users"));

            if (IsConnected())
                conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.NameCameras, "Name Cameras"));

            if (IsConnected())
                conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.EnableCameras, "Enable or Disable Cameras"));

            if (IsConnected())
                conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.PTZ, "Configure PTZ Cameras"));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.MenuTitle, "Advanced Tools"));
            
            if (IsConnected())
                conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.SetupCameras, "Change Camera Settings"));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.SystemInformation, "DVR System Information"));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.ChangeDateTime, "Change DVR Date/Time"));

            if (IsConnected())
                conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.RebootDVR, "Reboot"));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.VNCViewer, "Connect with VNC", !client_options.ShowAdvancedSettings));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.FileUpload, "File Upload", !client_options.ShowAdvancedSettings));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.FileDownload, "File Download"));

            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.DebugLogs, "Debug Logs Managenent", !client_options.ShowAdvancedSettings));


            WindowConfiguration wc = new WindowConfiguration(conf_menu);
            wc.Owner = MainWindow;
            wc.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (wc.ShowDialog().Value)
            {
                MainMenuSelection selection;
                selection = (MainMenuSelection)wc.Selection;

                switch (selection)
                {
                    case MainMenuSelection.ClientOptions:
                        _ClientOptions();
                        break;
                    case MainMenuSelection.Users:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Manage Users"))
                            _ManageUsers();
                        break;
                    case MainMenuSelection.NameCameras:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Rename Cameras"))
                        {
                            _NameCameras();
                            rv = true;
                        }
                        break;
                    case MainMenuSelection.EnableCameras:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Modify Cameras"))
                        {
                            _EnableCameras();
                            rv = true;
                        }
                        break;
                    case MainMenuSelection.PTZ:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Modify Settings"))
                        {
                            _SetupPTZ();
                            rv = true;
                        }
                        break;
                    case MainMenuSelection.VNCViewer:
                        if (IsAuthorizedToVNC("User Is Not Authorized"))
                            _VNC();
                        break;
                    case MainMenuSelection.ChangeDateTime:
                        if (IsAuthorizedToChangeSettings("User Not Auhtorized To Change DVR Time."))
                        {
                            _ChangeTime();
                            rv = true;
                        }
                        break;
                    case MainMenuSelection.RebootDVR:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Reboot System"))
                        {
                            _RebootDVR();
                            rv = true;
                        }
                        break;
                    case MainMenuSelection.FileUpload:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Upload Files"))
                            _UploadFile();
                        break;
                    case MainMenuSelection.SetupCameras:
                        if (IsAuthorizedToChangeSettings("User Not Authorized To Setup Cameras"))
                        {
                            _SetupCameras();
                            rv = true;
                        }
                        break;
                    case MainMenuSelection.SystemInformation:
                        _SystemInfo();
                        break;
                    case MainMenuSelection.FileDownload:
                        if (IsAuthorizedToChangeSettings("User Not Authorized"))
                            _FileDownload();
                        break;
                    case MainMenuSelection.DebugLogs:
                        if (IsAuthorizedToChangeSettings("User Not Authorized"))
                            _DebugManagement();
                        break;
                }
            }

            return rv;
        }

        /// <summary>
        /// Opens the debug log window with the current connection details.
        /// </summary>
        private void _DebugManagement()
        {
            WindowDebugFile wd = new WindowDebugFile();
            wd.ConnectionInfo = _login_param.ConnectionInfo;
            wd.Owner = MainWindow;
            wd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wd.ShowDialog();
        }

        /// <summary>
        /// Lists the files on the DVR, then downloads or deletes the selected one. After a delete
        /// it calls itself again, so the listing reopens with the new contents.
        /// </summary>
        private void _FileDownload()
        {
            List<AsynchronousFileManagement.FileDateItem> items;
            AsynchronousFileManagement afm = new AsynchronousFileManagement();

            if (afm.GetFileListing(MainWindow, _login_param.ConnectionInfo, out items))
            {
                WindowFileList wfl = new WindowFileList();
                wfl.Files = items;
                wfl.Owner = MainWindow;
                wfl.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (wfl.ShowDialog().Value)
                {
                    if (wfl.Action == WindowFileList.FileManagementAction.Download)
                    {
                        SaveFileDialog sfd = new SaveFileDialog();
                        sfd.CheckFileExists = false;
                        sfd.CheckPathExists = false;
                        sfd.FileName = wfl.SelectedFile.FileName;
                        sfd.DefaultExt = ".*";
                        sfd.Filter = "All Files (.*)|*.*";
                        sfd.OverwritePrompt = true;
                        if (sfd.ShowDialog().GetValueOrDefault())
                        {
                            string source = wfl.SelectedFile.FileName;
                            string target = sfd.FileName;
                            

                            BookmarkDetails bd = new BookmarkDetails();
                            // The download reuses a clip bookmark: `OutputFilename` holds the
                            // local target and `OutputPath` the remote file name.
                            bd.BuildParameters.OutputFilename = target;
                            bd.BuildParameters.OutputPath = source;
                            // Fake a good value so system doesn't err.
                            bd.CameraName = "FILE DOWNLOAD";
                            bd.CameraNumber = 0;

                            GraphicsHelper gh = new GraphicsHelper();
                            string sWatermark = "FILE DOWNLOAD" + Environment.NewLine + source;
                            // The bookmark's snapshot is a 320x240 green card with "FILE DOWNLOAD"
                            // and the remote file name.
                            bd.Snapshot = gh.WriteOnBitmapSource(gh.CreateImageSource(new Size(320,240), Brushes.Green), new Point(10, 10), gh.GetTextFormat(sWatermark, new Typeface("Arial"), 22, Brushes.White));
                            bd.ConnectionInformation = _login_param.ConnectionInfo;

                            BookmarkManager bm = new BookmarkManager();

                            LocalSavedSettings lss = new LocalSavedSettings();
                            ClientOptionsDataItem client_options = null;

                            object o;
                            if (lss.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o))
                            {
                                client_options = (ClientOptionsDataItem)o;
                            }

                            // With no saved client options, downloads never ask about a processing
                            // delay.
                            bool prompt_for_processing_delay = (client_options != null) ? client_options.DelayedDownloads : false;
                            bm.PromptForBookmarkProcessingDelay(prompt_for_processing_delay, ref bd);

                            bm.DownloadBookMark(MainWindow, bd);
                      }
                    }
                    else
                    {
                        if (wfl.Action == WindowFileList.FileManagementAction.Delete)
                        {
                            afm.DeleteFile(MainWindow, _login_param.ConnectionInfo, wfl.SelectedFile.FileName);
                            _FileDownload();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the DVR's system information in a Windows Forms dialog only when it can be
        /// fetched.
        /// </summary>
        private void _SystemInfo()
        {
            Hashtable info = new Hashtable();
            AsynchronousSystemInformation a = new AsynchronousSystemInformation();
            if (a.GetSystemInformation(MainWindow, _login_param.ConnectionInfo, out info))
            {
                FormSystemInformation f = new FormSystemInformation();
                f.SystemInformation = info;
                f.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                f.ShowDialog();
                f.Dispose();
            }
        }

        /// <summary>
        /// Fetches each camera's setup, fills in names and snapshots for active cameras, and
        /// records a serialized copy per camera. Only active cameras are shown. After OK, any
        /// serialized difference saves the list and reconnects.
        /// </summary>
        private void _SetupCameras()
        {
            List<CameraSetupDataItem> original_list = new List<CameraSetupDataItem>();

            List<string> original_values = new List<string>();

            foreach (CameraSetupDataItem item in original_list)
            {
                original_values.Add(item.Serialize());
            }

            int num_cameras = 0;
            AsynchronousCameraSetup a = new AsynchronousCameraSetup();
            if (a.GetCameraSetupInformation(MainWindow, _login_param, out original_list, out num_cameras))
            {
                List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
                List<CameraSetupDataItem> va_items = new List<CameraSetupDataItem>();

                List<int> active = new List<int>();

                for (int i = 0; i < num_cameras; i++)
                {
                    CameraSetupDataItem dataitem = new CameraSetupDataItem();
                    dataitem.CameraNumber = i;
                    if (!inactive.Contains(i))
                    {
                        dataitem.CameraName = _camera_caption_info[i].Name;
                        dataitem.Snapshot = _camera_caption_info[i].GetSnapShot();
                        active.Add(i);
                    }
                    else
                    {
                        dataitem.CameraName = string.Empty;
                    }
                    // Assumes the fetched list has at least `num_cameras` entries indexed by
                    // camera number. Inactive cameras get an empty name and no snapshot.
                    original_list[i].CameraName = dataitem.CameraName;
                    original_list[i].Snapshot = dataitem.Snapshot;

                    // `original_values` starts empty, so after this loop entry i is camera i's
                    // text. That is why the comparison below indexes it with `active[i]`.
                    original_values.Add(original_list[i].Serialize());
                }

                foreach (int selection in active)
                {
                    va_items.Add(original_list[selection]);
                }

                WindowCameraSetup wcs = new WindowCameraSetup(va_items);
                wcs.Owner = MainWindow;
                wcs.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (wcs.ShowDialog().Value)
                {
                    bool changed = false;
                    for (int i = 0; i < va_items.Count; i++)
                    {
                        // Example: `active` is [0, 2], and the second dialog row holds camera 2.
                        // It is compared with `original_values[2]`.
                        changed = (va_items[i].Serialize() != original_values[active[i]]);
                        if (changed)
                            break;
                    }

                    if (changed)
                    {
                        a.SetCameraInformation(MainWindow, _login_param, va_items);
                        _DoLiveReconnect(_login_param, false);
                    }
                }
            }
        }

        /// <summary>
        /// After the user confirms, the chosen file is saved as an upload bookmark under
        /// "UPLOAD_FILE", subscribers are notified, and the external upload tool is started to act
        /// on it.
        /// </summary>
        private void _UploadFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();

            if(ofd.ShowDialog().Value)
            {
                if (MessageBoxSafeguard.Show(MainWindow, "Upload : " + Path.GetFileName(ofd.FileName) + " ? ", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    BookmarkDetails bd = new BookmarkDetails();
                    bd.ConnectionInformation = _login_param.ConnectionInfo;
                    bd.BuildParameters.OutputFilename = ofd.FileName;
                    bd.Notes = ".bin";

                    LocalSavedSettings lss = new LocalSavedSettings();
                    lss.Set("UPLOAD_FILE", bd);
                    NotifyClientOptionsChanged();
                    _StartUploader();
                }
            }
        }

        /// <summary>
        /// Starts "SGClientUploadTool.exe" from the application's startup folder through the shell.
        /// Returns what `Process.Start` reports. On an exception it shows the message and path and
        /// returns false.
        /// </summary>
        private bool _StartUploader()
        {
            bool rv = false;

            string path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "SGClientUploadTool.exe");

            try
            {
                Process p = new Process();
                p.StartInfo.FileName = path;
                p.StartInfo.UseShellExecute = true;
                rv = p.Start();
            }
            catch (Exception e)
            {
                MessageBoxSafeguard.Show(MainWindow, e.Message + Environment.NewLine + path);
            }
            return rv;
        }

        /// <summary>
        /// After a confirmed and successful restart, asks for a new connection without a login
        /// prompt.
        /// </summary>
        private void _RebootDVR()
        {
            if (MessageBoxSafeguard.Show(MainWindow, "Reboot the DVR ?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                AsynchronousShutDown a = new AsynchronousShutDown();
                if (a.Restart(MainWindow, _login_param, _divis))
                {
                    _DoNewConnection(false);
                }
            }
        }

        /// <summary>
        /// Repeats until done. It reads the DVR time, shows the editor, and on OK writes the new
        /// time and reconnects. If the write fails, the loop reads the time again and reopens the
        /// editor. Cancelling, or failing to read the time, ends it.
        /// </summary>
        private void _ChangeTime()
        {
            bool done = false;
            while (!done)
            {
                AsynchronousTimeAdjust a = new AsynchronousTimeAdjust();
                DateTime dt;
                if (a.GetDVRTime(MainWindow, _login_param, out dt))
                {
                    TimeChangeForm tcf = new TimeChangeForm(dt);
                    tcf.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                    if (tcf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (a.SetDVRTime(MainWindow, _login_param, tcf.NewDate))
                        {
                            _DoLiveReconnect(_login_param, false);
                            done = true;
                        }
                    }
                    else
                    {
                        done = true;
                    }
                    tcf.Dispose();
                }
                else
                {
                    done = true;
                }
            }
        }

        // Return true if the login data is not null and the AllowSettings is set or no
        // server is present and the user is authenticated.
        private bool IsAuthorizedToChangeSettings(string not_authorized_message)
        {
            // The refusal message says the DVR version lacks the function unless a server is
            // present. With a server, the caller's own message is shown.
            bool rv = _login_param.IsAuthorizedToChangeSettings();

            if (!rv)
            {
                string msg = "The DVR version does not support this function.";

                if (_login_param.ServerPresent())
                {
                    msg = not_authorized_message;
                }
                _DisplayNotAuthorized(msg);
            }
            return rv;
        }

        // Return true if the login data is not null and the AllowSettings is set or no
        // server is present and the user is authenticated.
        private bool IsAuthorizedToVNC(string not_authorized_message)
        {
            // With a server, permission comes from `AllowSettings`. Without one, the API checks
            // the user's setup authorization on the site.
            bool rv = false;

            if (_login_param.ServerPresent())
            {
                rv = _login_param.AllowSettings;
            }
            else
            {
                rv = _divis.IsUserAuthorized(_login_param.SiteIndex, DivisHighLevelAPI.AuthorizationRequest.SETUP);
            }

            if (!rv)
            {
                _DisplayNotAuthorized(not_authorized_message);
            }

            return rv;
        }

        /// <summary>
        /// Sets `SetupPort` to 3016 for the duration of `Connect` and then restores it, so other
        /// features keep the configured port.
        /// </summary>
        private void _VNC()
        {
            AsynchronousVNC t = new AsynchronousVNC();
            int old_port = _login_param.ConnectionInfo.SetupPort;
            _login_param.ConnectionInfo.SetupPort = 3016;
            t.Connect(MainWindow, _login_param);
            _login_param.ConnectionInfo.SetupPort = old_port;
        }

        /// <summary>
        /// Lists the active cameras with names and any saved snapshots and loads the camera types.
        /// After OK, the configuration is saved and the live view reconnects only when some camera
        /// reports `PTZSetupChanged`.
        /// </summary>
        private void _SetupPTZ()
        {
            List<CameraDataItem> original_list = new List<CameraDataItem>();

            List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
            for (int i = 0; i < MaximumCameras; i++)
            {
                if (!inactive.Contains(i))
                {
                    CameraDataItem dataitem = new CameraDataItem();
                    dataitem.CameraNumber = i;
                    dataitem.Name = _camera_caption_info[i].Name;
                    if (_camera_caption_info[i].SnapShotSet)
                    {
                        dataitem.Snapshot = _camera_caption_info[i].GetSnapShot();
                    }

                    original_list.Add(dataitem);
                }
            }

            AsynchronousPTZSetup a = new AsynchronousPTZSetup();
            string[] cameratype_names;
            List<PTZCameraTypeParameters> cameratype_ptz_parameters;
            if (a.GetConfigurationData(MainWindow, _login_param, original_list, out cameratype_names, out cameratype_ptz_parameters))
            {
                WindowPTZSetup wp = new WindowPTZSetup(original_list, cameratype_names, cameratype_ptz_parameters);
                wp.Owner = MainWindow;
                wp.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (wp.ShowDialog().Value)
                {
                    bool changed = false;
                    foreach (CameraDataItem i in original_list)
                    {
                        if (i.PTZSetupChanged)
                        {
                            changed = true;
                            break;
                        }
                    }

                    if (changed)
                    {
                        a.SetCameraInformation(MainWindow, _login_param, original_list);
                        _DoLiveReconnect(_login_param, false);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the enable state for `num_cameras` cameras. Names and snapshots are added for
        /// active ones and inactive ones get empty names. The list is saved and the view
        /// reconnected only if some `EnabledChanged` is set.
        /// </summary>
        private void _EnableCameras()
        {
            List<CameraDataItem> original_list = new List<CameraDataItem>();
            int num_cameras = 0;
            AsynchronousChannelEnable cc = new AsynchronousChannelEnable();
            if (cc.GetCameraInformation(MainWindow, _login_param, out original_list, out num_cameras))
            {
                List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
                for (int i = 0; i < num_cameras; i++)
                {
                    CameraDataItem dataitem = new CameraDataItem();
                    dataitem.CameraNumber = i;
                    if (!inactive.Contains(i))
                    {
                        dataitem.Name = _camera_caption_info[i].Name;
                        if (_camera_caption_info[i].SnapShotSet)
                        {
                            dataitem.Snapshot = _camera_caption_info[i].GetSnapShot();
                        }
                    }
                    else
                    {
                        dataitem.Name = string.Empty;
                    }
                    // Assumes the fetched list is indexed by camera number and has at least
                    // `num_cameras` entries.
                    original_list[i].Name = dataitem.Name;
                    original_list[i].Snapshot = dataitem.Snapshot;
                }

                WindowEnableCameras wec = new WindowEnableCameras(original_list);
                wec.Owner = MainWindow;
                wec.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (wec.ShowDialog().Value)
                {
                    bool changed = false;
                    foreach (CameraDataItem item in original_list)
                    {
                        if (item.EnabledChanged)
                        {
                            changed = true;
                            break;
                        }
                    }

                    if (changed)
                    {
                        cc.SetCameraInformation(MainWindow, _login_param, original_list);
                        _DoLiveReconnect(_login_param, false);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the active cameras with their cached names and snapshots for editing. When a name
        /// changed and the update succeeds, each cached name is expired and fetched again, then the
        /// live view reconnects.
        /// </summary>
        private void _NameCameras()
        {
            List<CameraDataItem> original_list = new List<CameraDataItem>();

            List<int> inactive = _divis.GetInactiveCameras(_login_param.SiteIndex);
            for (int i = 0; i < MaximumCameras; i++)
            {
                if (!inactive.Contains(i))
                {
                    CameraDataItem dataitem = new CameraDataItem();
                    dataitem.CameraNumber = i;
                    dataitem.Name = _camera_caption_info[i].Name;
                    if (_camera_caption_info[i].SnapShotSet)
                    {
                        dataitem.Snapshot = _camera_caption_info[i].GetSnapShot();
                    }

                    original_list.Add(dataitem);
                }
            }

            WindowNameCameras wnc = new WindowNameCameras(original_list);
            wnc.Owner = MainWindow;
            wnc.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (wnc.ShowDialog().Value)
            {
                bool changed = false;
                foreach (CameraDataItem item in original_list)
                {
                    if (item.NameChanged)
                    {
                        changed = true;
                        break;
                    }
                }

                if (changed)
                {
                    AsynchronousCameraNaming a = new AsynchronousCameraNaming();
                    if (a.UpdateNames(MainWindow, _login_param, original_list))
                    {
                        for (int i = 0; i < _camera_caption_info.Length; i++)
                        {
                            _camera_caption_info[i].ClearLastCheck();
                            _GetCameraName(i);
                        }
                        _DoLiveReconnect(_login_param, false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one image per camera, each resized to `size`. Cameras without a snapshot get a
        /// 100x100 black "?" card. A snapshot that can't be read stays null and is not resized.
        /// </summary>
        public BitmapSource[] GetSnapShots(Size size)
        {
            BitmapSource[] rv = new BitmapSource[_camera_caption_info.Length];

            GraphicsHelper gh = new GraphicsHelper();
            BitmapSource tmp = gh.CreateImageSource(new Size(100, 100), Brushes.Black);
            tmp = gh.WriteOnBitmapSource(tmp, "?", new Point(10, 10), new Typeface("Tahoma"), 30, Brushes.White);
            for (int i = 0; i < _camera_caption_info.Length; i++)
            {
                if (_camera_caption_info[i].SnapShotSet)
                {
                    rv[i] = _camera_caption_info[i].GetSnapShot();
                }
                else
                {
                    rv[i] = tmp;
                }
                if (rv[i] != null)
                    rv[i] = gh.ResizeBitmapSource(rv[i], size);
            }

            return rv;
        }

        /// <summary>
        /// Does nothing when disconnected. Otherwise it disconnects and reconnects with the stored
        /// parameters, optionally prompting, and never opens the timing dialog.
        /// </summary>
        private void _DoLiveReconnect(UILoginParameters login_param, bool prompt)
        {
            if (IsConnected())
            {
                DisconnectLive();
                ConnectLive(login_param, prompt, false);
            }
        }

        /// <summary>
        /// Passes a freshly fetched or cached name for each camera, plus the connection details
        /// saved on the caption bookmark by `ConnectLive`.
        /// </summary>
        private void _ManageUsers()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < MaximumCameras; i++)
            {
                names.Add(_GetCameraName(i));
            }
            string[] camera_names = new string[names.Count];
            names.CopyTo(camera_names);
            VideoClipBuilder.Common.UserManagementForm umf = new VideoClipBuilder.Common.UserManagementForm(_captioning_bookmark.ConnectionInformation, camera_names);
            umf.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            umf.ShowDialog();
            umf.Dispose();
        }
        #endregion

        #region Client Options
        /// <summary>
        /// Returns the first saved snapshot in camera order, or null if no camera has one. Caption
        /// editing uses it as the preview.
        /// </summary>
        public BitmapSource GetArchivedSnapshot()
        {
            BitmapSource rv = null;
            for (int i = 0; i < MaximumCameras; i++)
            {
                if (_camera_caption_info[i].SnapShotSet)
                {
                    rv = _camera_caption_info[i].GetSnapShot();
                    break;
                }
            }
            return rv;
        }
        /// <summary>
        /// Submenu for captions, general options and the clip filename editor. Cancelling does
        /// nothing.
        /// </summary>
        private void _ClientOptions()
        {
            List<WindowConfiguration.ConfigurationMenuiItem> conf_menu = new List<WindowConfiguration.ConfigurationMenuiItem>();
            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(ClientOptionsMenuSelection.ClientCaption, "Image Captions"));
            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(ClientOptionsMenuSelection.ClientOther, "Options"));
            conf_menu.Add(new WindowConfiguration.ConfigurationMenuiItem(ClientOptionsMenuSelection.ClientFilenameEditor, "Video Clip Filename Editor"));

            WindowConfiguration wc = new WindowConfiguration(conf_menu);
            wc.Owner = MainWindow;
            wc.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (wc.ShowDialog().Value)
            {
                ClientOptionsMenuSelection selection;
                selection = (ClientOptionsMenuSelection)wc.Selection;

                switch (selection)
                {
                    case ClientOptionsMenuSelection.ClientCaption:
                        _ConfigureCaptioning();
                        break;
                    case ClientOptionsMenuSelection.ClientOther:
                        _ClientOptionsDetail();
                        break;
                    case ClientOptionsMenuSelection.ClientFilenameEditor:
                        _ClientFilenameEditor();
                        break;
                }
            }
        }
        /// <summary>
        /// Loads the saved filename selections if there are any, and saves them back only when the
        /// editor returns true.
        /// </summary>
        private void _ClientFilenameEditor()
        {
            LocalSavedSettings lss = new LocalSavedSettings();
            object o;
            FilenameBuilder fb = new FilenameBuilder();
            if (lss.Exists(LocalSavedSettings.SettingCategory.CustomizedClipFilename) && lss.Get(LocalSavedSettings.SettingCategory.CustomizedClipFilename, out o))
            {
                fb.Selections = (List<string[]>)o;
            }

            if (fb.ShowDialog())
            {
                lss.Set(LocalSavedSettings.SettingCategory.CustomizedClipFilename, fb.Selections);
                NotifyClientOptionsChanged();
            }
        }
        /// <summary>
        /// Falls back to a new default object when nothing is saved or the saved object's type
        /// isn't exactly `ClientOptionsDataItem`. Subclasses count as a mismatch.
        /// </summary>
        private ClientOptionsDataItem _GetClientOptions()
        {
            ClientOptionsDataItem client_options = new ClientOptionsDataItem();

            LocalSavedSettings lss = new LocalSavedSettings();
            if (lss.Exists(LocalSavedSettings.SettingCategory.ClientOptions))
            {
                object o;
                lss.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o);
                if ((o != null) && (o.GetType() == typeof(ClientOptionsDataItem)))
                {
                    client_options = (ClientOptionsDataItem)o;
                }
            }

            return client_options;
        }
        /// <summary>
        /// The dialog edits a freshly loaded object, so cancelling throws away changes without
        /// touching what is saved.
        /// </summary>
        private void _ClientOptionsDetail()
        {
            WindowClientOptions wco = new WindowClientOptions();
            wco.Owner = MainWindow;
            wco.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientOptionsDataItem client_options = _GetClientOptions();
            wco.AddDataContext(client_options);
            if (wco.ShowDialog().Value)
            {
                LocalSavedSettings lss = new LocalSavedSettings();
                lss.Set(LocalSavedSettings.SettingCategory.ClientOptions, client_options);
                NotifyClientOptionsChanged();
            }
        }
        /// <summary>
        /// A serialize round trip gives the dialog its own copy of the caption bookmark, so
        /// cancelling leaves the live captions unchanged. On OK a second round trip takes a copy of
        /// the edited bookmark. That copy is applied to the grid, saved and announced.
        /// </summary>
        private void _ConfigureCaptioning()
        {
            Serialize serialize = new Serialize();
            _captioning_bookmark.Snapshot = GetArchivedSnapshot();
            byte[] original = serialize.ToArray(_captioning_bookmark);

            WindowStillImage wsa = new WindowStillImage();
            wsa.Owner = MainWindow;
            wsa.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wsa.Bookmark = (BookmarkDetails)serialize.FromArray(original);
            wsa.ShowSaveAsDialog = false;
            wsa.AllowHeaderFooter = false;
            wsa.AllowQuality = false;
            wsa.AllowResolution = false;
            wsa.ShowSpecialTab = false;
            if (wsa.ShowDialog().Value == true)
            {
                LocalSavedSettings lss = new LocalSavedSettings();
                byte[] changed = serialize.ToArray(wsa.Bookmark);
                _captioning_bookmark = (BookmarkDetails)serialize.FromArray(changed);
                _glayout.CaptionLayout = _captioning_bookmark.GetImageLayoutParameters();
                _glayout.SetCaptionProperties();

                lss.Set(LocalSavedSettings.SettingCategory.LiveViewCaptionLayout, _captioning_bookmark);
                NotifyClientOptionsChanged();
            }
        }

        /// <summary>
        /// Raises `ClientOptionsChanged` after any saved option, caption or upload change, so other
        /// parts of the client can reload.
        /// </summary>
        private void NotifyClientOptionsChanged()
        {
            if (ClientOptionsChanged != null)
            {
                ClientOptionsChanged(this, new EventArgs());
            }
        }
        #endregion

        #endregion
        #endregion
    }
}

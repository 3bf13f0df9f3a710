/*
 * Drives a live camera grid that shows channels from several sites at once. ConnectLive resolves
 * each site's address and connects its mapped channels through one shared DivisHighLevelAPI object
 * behind a progress splash, then starts a threading timer. Each timer tick pulls at most one image
 * per channel and marshals it onto the window dispatcher, where it is drawn with a caption, kept
 * as a temp-file snapshot and counted for FPS. Every lookup goes through per-site dictionaries:
 * _camera_locations (grid channel to site camera), its reverse _channels_to_sitekeys,
 * _camera_caption_info and _login_param. LiveViewParentGrid, ToolBarParentGrid, MainWindow and
 * MaximumCameras must be set before Initialize, and Initialize must run before ConnectLive. The
 * setup menu and the image context menu act on the site that owns the selected channel, and most
 * setup actions that save changes disconnect and reconnect every site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Windows.Threading;

using System.Diagnostics;
using VideoClipBuilder.Common;


using SafeGuard.WPF.UI;
using SafeGuard.Server.Divis;
using SafeGuard.Utilities;
using SafeGuard.WCF.Utilities;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Coordinates the grid layout, splitter bar, live image timer and setup dialogs for a
    /// multi-site view; all per-site state is keyed by the integer site key that the caller passes
    /// to ConnectLive.
    /// </summary>
    public class MultiSiteViewUI
    {
        /// <summary>
        /// Argument for a new-connection request; the parameterless constructor leaves Prompt true,
        /// and the other constructor sets it explicitly.
        /// </summary>
        public class NewConnectionRequestedEventArgs : EventArgs
        {
            public Boolean Prompt { get; set; }
            public NewConnectionRequestedEventArgs()
            {
                this.Prompt = true;
            }
            public NewConnectionRequestedEventArgs(Boolean prompt)
            {
                this.Prompt = prompt;
            }
        }
        /// <summary>
        /// Carries the camera number plus a Hashtable of extra values; the constructor does not
        /// create Parameters, so it stays null until assigned.
        /// </summary>
        public class ContextMenuEventArgs : EventArgs
        {
            public Int32 CameraNumber { get; set; }
            public Hashtable Parameters { get; set; }
            public ContextMenuEventArgs() { }
        }
        /// <summary>
        /// Each entry in the configuration menu is built with one of these values, and the chosen
        /// item's Selection is cast back to this enum, so the switch in _ShowConfigurationMenu
        /// depends on these names and their order.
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
        /// Values for the client options submenu; the selection from WindowConfiguration is cast
        /// back to this enum in _ClientOptions.
        /// </summary>
        private enum ClientOptionsMenuSelection
        {
            MenuTitle,
            ClientCaption,
            ClientOther,
            ClientFilenameEditor
        }

        /// <summary>
        /// A single ContextMenu is shared by every image in the grid; SetMenu rewrites the info
        /// header and item tags for the clicked image each time before the menu is attached, and
        /// clicks are dispatched by comparing the clicked item's Header text with the static
        /// Selection strings.
        /// </summary>
        private class ImageContextMenu
        {
            /// <summary>
            /// Starts with an empty delegate, so item_Click can raise it without a null check even
            /// when nobody has subscribed.
            /// </summary>
            public event RoutedEventHandler MenuItemClicked = delegate { };
            /// <summary>
            /// These strings are both the visible item headers and the keys the outer click handler
            /// compares against; they are static, so every instance shares them, and each
            /// constructor call sets them again before the menu is built.
            /// </summary>
            public static String SelectionAdjustImage { get; set; }
            public static String SelectionSearch { get; set; }
            public static String SelectionPTZ { get; set; }
            public static String SelectionResetCameraOrder { get; set; }
            public static String SelectionExit { get; set; }
            public static String SelectionSnapshot { get; set; }
            public static String SelectionZoom { get; set; }
            /// <summary>
            /// Indexes into the menu's Items in the order _BuildImageContextMenu adds them, so
            /// index 0 is the camera info header; adding or reordering items changes what these
            /// indexes point to.
            /// </summary>
            private const Int32 MENU_SELECTION_INFO = 0;
            private const Int32 MENU_SELECTION_ADJUST = 1;
            private const Int32 MENU_SELECTION_SEARCH = 2;
            private const Int32 MENU_SELECTION_RESETCAMORDER = 3;
            private ContextMenu _image_context_menu = new ContextMenu();
            /// <summary>
            /// Template for the info header: N# becomes the camera name and S# the site name, each
            /// on its own line, and SetMenu also strips C# and P#, which this template does not
            /// contain.
            /// </summary>
            private String _camera_info_template = "N#S#";

            public ImageContextMenu()
            {
                SelectionAdjustImage = "Adjust Image";
                SelectionSearch = "Search This Camera";
                SelectionPTZ = "PTZ Controller";
                SelectionResetCameraOrder = "Reset Camera Order";
                SelectionExit = "Exit";
                SelectionSnapshot = "Save Snapshot";
                SelectionZoom = "Zoom Image";
                _BuildImageContextMenu();
            }
            /// <summary>
            /// Adds the items in a fixed order; the info item gets no Click handler, so clicking it
            /// raises nothing, while every other item forwards its click to MenuItemClicked.
            /// </summary>
            private void _BuildImageContextMenu()
            {
                MenuItem item;
                item = new MenuItem();
                item.Header = _camera_info_template;
                _image_context_menu.Items.Add(item);
                item = new MenuItem();
                item.Header = SelectionAdjustImage;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
                item = new MenuItem();
                item.Header = SelectionSearch;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
                item = new MenuItem();
                item.Header = SelectionPTZ;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
                item = new MenuItem();
                item.Header = SelectionResetCameraOrder;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
                item = new MenuItem();
                item.Header = SelectionSnapshot;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
                item = new MenuItem();
                item.Header = SelectionZoom;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
                item = new MenuItem();
                item.Header = SelectionExit;
                _image_context_menu.Items.Add(item);
                item.Click += new RoutedEventHandler(item_Click);
            }
            /// <summary>
            /// Passes the MenuItem itself as sender, which lets the outer handler read its Header
            /// to decide the action.
            /// </summary>
            private void item_Click(object sender, RoutedEventArgs e)
            {
                MenuItemClicked(sender, e);
            }
            /// <summary>
            /// Builds the info header from the template and tags every item with the selected
            /// camera. Example: CameraName "Lobby" and empty SiteName turn "N#S#" into a new line
            /// plus "Lobby", with S# removed. An empty camera name and empty site name give an
            /// empty header.
            /// </summary>
            public ContextMenu SetMenu(GridLayout.ImageSelectedEventArgs e)
            {
                MenuItem item = (MenuItem)_image_context_menu.Items[MENU_SELECTION_INFO];
                String header = _camera_info_template;
                header = header.Replace("C#", String.Empty);
                header = header.Replace("P#", String.Empty);
                if (!String.IsNullOrEmpty(e.CameraName))
                {
                    header = header.Replace("N#", Environment.NewLine + e.CameraName);
                }
                else
                {
                    header = header.Replace("N#", String.Empty);
                }
                if (!String.IsNullOrEmpty(e.SiteName))
                {
                    header = header.Replace("S#", Environment.NewLine + e.SiteName);
                }
                else
                {
                    header = header.Replace("S#", String.Empty);
                }
                item.Header = header;
                //camera number is visible to all menu items
                for (Int32 i = 0; i < _image_context_menu.Items.Count; i++)
                {
                    ((MenuItem)_image_context_menu.Items[i]).Tag = e.Camera;
                }
                return _image_context_menu;
            }

        }
        /// <summary>
        /// Minimum enhanced server version constant kept alongside the class settings.
        /// </summary>
        private const Int32 MINIMUM_SERVER_VERSION_REQUIREMENT = 2;
        #region Variables, Properties
        /// <summary>
        /// Blue 320x240 "Video Loss" frame drawn in Initialize and shown for channels without
        /// recent activity.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _video_loss_image;
        /// <summary>
        /// Dark red 320x240 "Connection Failed" frame drawn in Initialize and shown for every
        /// channel of a site that did not connect.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _connection_failed_image;
        /// <summary>
        /// Keyed by site key; each array holds one CameraCaptionInfo per grid channel,
        /// MaximumCameras long, created for every site during the connect worker, including sites
        /// that failed to connect.
        /// </summary>
        private Dictionary<Int32, CameraCaptionInfo[]> _camera_caption_info = new Dictionary<int, CameraCaptionInfo[]>();
        private SafeGuard.Utilities.CustomCollections.TimedHashTable _fps_collection = new SafeGuard.Utilities.CustomCollections.TimedHashTable();
        /// <summary>
        /// Key 0 holds the shared caption layout, which is loaded from settings and edited in
        /// _ConfigureCaptioning; the other keys hold one bookmark per site whose connection info,
        /// name and time are filled in to produce caption text. A site using key 0 shares its slot
        /// with the layout.
        /// </summary>
        private Dictionary<Int32, BookmarkDetails> _captioning_bookmark = new Dictionary<Int32, BookmarkDetails>();
        /// <summary>
        /// Timer period in milliseconds for pulling images; the default is 36, and a saved
        /// SpecialTiming value outside 35 to 1000 is replaced with 35.
        /// </summary>
        private Int32 _imagestack_check_interval = 36;
        private ImageContextMenu _context_menu = new ImageContextMenu();
        private GridLayout _glayout;
        private SplitterBar _splitbar;
        /// <summary>
        /// Created in Initialize with no due time, so it only fires after StartLiveImageTimer calls
        /// Change.
        /// </summary>
        private System.Threading.Timer _t_live;
        /// <summary>
        /// Mirrors whether the timer was last started or stopped, because System.Threading.Timer
        /// exposes no running state; _IsConnected reads it.
        /// </summary>
        private Boolean _t_live_isrunning = false;
        /// <summary>
        /// Taken with TryEnter by each tick, so a tick that overlaps another one skips its work
        /// instead of waiting.
        /// </summary>
        private Object _sync_timer = new Object();
        /// <summary>
        /// Guards _live_connected so that it is read together with the timer flag in _IsConnected.
        /// </summary>
        private Object _sync_connection_check = new Object();
        
        /// <summary>
        /// Guards _display_fps, which is written from the UI and read while drawing frames.
        /// </summary>
        private Object _sync_property_access = new Object();
        private DivisHighLevelAPI _divis = null;
        private FramesPerSecond _fps = new FramesPerSecond();
        private Boolean _live_connected = false;
        /// <summary>
        /// Local clock minus DVR clock for each site, indexed by site key, so site keys must fall
        /// in 0 to 31; captions subtract it from the current time.
        /// </summary>
        private TimeSpan[] _dvr_time_offset = new TimeSpan[32];
        
        /// <summary>
        /// Records which channels have delivered a frame or video loss state recently; its CanCheck
        /// and Contains decide where the video loss frame is painted.
        /// </summary>
        private VideoLossHelper _video_loss_helper = new VideoLossHelper();
        /// <summary>
        /// Site key to a map of grid channel to that site's camera number; replaced as a whole by
        /// each ConnectLive call and read by nearly every other method.
        /// </summary>
        private Dictionary<Int32, Dictionary<Int32, Int32>> _camera_locations = new Dictionary<Int32, Dictionary<Int32, Int32>>();
        /// <summary>
        /// Assigned only after a connect attempt in which at least one site connected; the setup
        /// actions index it by the selected channel's site key.
        /// </summary>
        private Dictionary<Int32, UILoginParameters> _login_param = new Dictionary<Int32, UILoginParameters>();
        /// <summary>
        /// Every channel mapped to a site that failed to connect; these channels are repainted with
        /// the failed frame whenever any image is processed.
        /// </summary>
        private List<Int32> _connection_failed_channels = new List<Int32>();
        /// <summary>
        /// Channels from 0 to MaximumCameras - 1 that no site maps, computed on each ConnectLive;
        /// video loss painting skips them.
        /// </summary>
        private List<Int32> _inactive_channels = new List<Int32>();
        private Boolean _display_fps = false;
        /// <summary>
        /// Reverse of _camera_locations, grid channel to site key, rebuilt on each ConnectLive; a
        /// channel missing here belongs to no site.
        /// </summary>
        private Dictionary<Int32, Int32> _channels_to_sitekeys = new Dictionary<Int32, Int32>();
        public Grid LiveViewParentGrid { get; set; }
        public Grid ToolBarParentGrid { get; set; }
        /// <summary>
        /// Defaults to 32 in the constructor; it is copied into the grid layout in Initialize, so
        /// it must be set before that call, and it should not exceed the 32 DVR time offset slots.
        /// </summary>
        public Int32 MaximumCameras { get; set; }
        public Window MainWindow { get; set; }
        public TextBlock FPSDsplayControl {get; set;}
        public TextBlock SelectedCameraDisplayControl {get; set;}
        public String MultiSiteName { get; set; }

        /// <summary>
        /// Per-channel cache of one camera's name, refreshed at most once a minute, plus one JPEG
        /// snapshot kept in a temp file that is unique to this instance.
        /// </summary>
        private class CameraCaptionInfo
        {
            public String Name { get; set; }
            public DateTime LastCheck { get; set; }
            public Boolean SnapShotSet { get; set; }
            /// <summary>
            /// Takes the first 17 characters of a new GUID string and drops its hyphens, leaving 15
            /// hex digits that keep each instance's snapshot file name distinct.
            /// </summary>
            private String _image_guid = Guid.NewGuid().ToString().Substring(0, 17).Replace("-", String.Empty);
            private Object _sync = new Object();
            public CameraCaptionInfo()
            {
                this.Name = String.Empty;
                // Starts an hour in the past so HasLastCheckExpired is true at once and the first
                // name lookup always goes to the server.
                this.LastCheck = DateTime.Now.AddHours(-1);
                this.SnapShotSet = false;
            }
            /// <summary>
            /// True once more than one minute has passed since the last successful name lookup; for
            /// example, a check stamped 61 seconds ago returns true and one stamped 59 seconds ago
            /// returns false.
            /// </summary>
            public Boolean HasLastCheckExpired()
            {
                Boolean result = false;
                lock (_sync)
                {
                    result = DateTime.Now.Subtract(this.LastCheck).TotalMinutes > 1;
                }
                return result;
            }
            public void SetLastCheck()
            {
                lock (_sync)
                {
                    this.LastCheck = DateTime.Now;
                }
            }
            public void ClearLastCheck()
            {
                lock (_sync)
                {
                    this.LastCheck = DateTime.Now.AddHours(-1);
                }
            }
            /// <summary>
            /// Encodes the bitmap as JPEG into this instance's temp file, replacing any earlier
            /// file; SnapShotSet becomes true only after the save finishes, and any failure is
            /// swallowed and leaves the flag as it was.
            /// </summary>
            public void SaveSnapshot(System.Windows.Media.Imaging.BitmapSource bitmap)
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                try
                {
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (System.IO.FileStream stream = new System.IO.FileStream(this.GetSnapShotFilename(), System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        encoder.Save(stream);
                        this.SnapShotSet = true;
                        stream.Close();
                    }
                }
                catch (Exception) { }
            }
            /// <summary>
            /// Reads the temp file back; the OnLoad cache option makes the image decode the whole
            /// stream during EndInit, so the file can be closed at once and the bitmap stays
            /// usable. Returns null when no snapshot was saved or the read fails.
            /// </summary>
            public System.Windows.Media.Imaging.BitmapSource GetSnapShot()
            {
                System.Windows.Media.Imaging.BitmapImage bitmap = null;
                if (this.SnapShotSet)
                {
                    try
                    {
                        using (System.IO.FileStream stream = new System.IO.FileStream(GetSnapShotFilename(), System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                            stream.Close();
                        }
                    }
                    catch (Exception)
                    {
                        bitmap = null;
                    }
                }
                return bitmap;
            }
            /// <summary>
            /// Clears the flag before deleting, so GetSnapShot stops reading the file even if the
            /// delete fails; delete errors are ignored.
            /// </summary>
            public void ClearSnapShot()
            {
                this.SnapShotSet = false;
                try
                {
                    System.IO.File.Delete(this.GetSnapShotFilename());
                }
                catch (Exception) { }
            }
            /// <summary>
            /// Every instance writes into one folder under the user's temp path, which is created
            /// on first use.
            /// </summary>
            private String GetSnapShotFolder()
            {
                String snapshot_folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SGClientSnapshots");
                if (!System.IO.Directory.Exists(snapshot_folder))
                {
                    System.IO.Directory.CreateDirectory(snapshot_folder);
                }
                return snapshot_folder;
            }
            /// <summary>
            /// Combines the shared folder with "Snapshot", this instance's hex id and a .jpg
            /// extension.
            /// </summary>
            private String GetSnapShotFilename()
            {
                return System.IO.Path.Combine(this.GetSnapShotFolder(), "Snapshot" + _image_guid + ".jpg");
            }
        }
        /// <summary>
        /// This class is for calling the divis connect channel asychronously
        /// </summary>
        public class AsyncMultisiteConnectProgressStateinfo
        {
            public Dictionary<Int32, UILoginParameters> LoginParameters { get; set; }
            public DivisHighLevelAPI Divis { get; set; }
            public Int32 MaximumCameras { get; set; }
            public List<Int32> ConnectedSites { get; set; }
            public AsyncMultisiteConnectProgressStateinfo() { }
        }
        /// <summary>
        /// This is for calling the update names asynchronously.
        /// </summary>
        public class AsyncUpdateCameraNamesProgressStateinfo
        {
            public DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
            public DivisHighLevelAPI Divis { get; set; }
            public List<CameraDataItem> NameItem { get; set; }
            public AsyncUpdateCameraNamesProgressStateinfo() { }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Sets the default camera count and starts every site's DVR time offset at zero.
        /// </summary>
        public MultiSiteViewUI()
        {
            this.MaximumCameras = 32;

            for (int i = 0; i < _dvr_time_offset.Length; i++)
            {
                _dvr_time_offset[i] = TimeSpan.Zero;
            }
        }
        #endregion
        #region Public Methods / Events
        /// <summary>
        /// calling this function will instantiate the user interface
        /// </summary>
        /// <param name="divis">the divis object to use</param>
        public void Initialize(DivisHighLevelAPI divis)
        {
            this._divis = divis;

            // Resets the site name to empty, so a caller that wants a name in the connect splash
            // must set MultiSiteName after Initialize.
            this.MultiSiteName = String.Empty;
            SafeGuard.WPF.Utilities.GraphicsHelper video_image = new SafeGuard.WPF.Utilities.GraphicsHelper();
            System.Windows.Media.Imaging.RenderTargetBitmap empty_image = video_image.CreateImageSource(new System.Windows.Size(320, 240), System.Windows.Media.Brushes.Blue, System.Windows.Media.Brushes.Blue, 0);
            this._video_loss_image = video_image.WriteOnBitmapSource(empty_image, "Video Loss", new System.Windows.Point(5, 40), new System.Windows.Media.Typeface("Tahoma"), 20, System.Windows.Media.Brushes.White);
            System.Windows.Media.Imaging.RenderTargetBitmap failed_image = video_image.CreateImageSource(new System.Windows.Size(320, 240), System.Windows.Media.Brushes.DarkRed, System.Windows.Media.Brushes.DarkRed, 0);
            this._connection_failed_image = video_image.WriteOnBitmapSource(failed_image, "Connection Failed", new System.Windows.Point(5, 40), new System.Windows.Media.Typeface("Tahoma"), 20, System.Windows.Media.Brushes.White);
            // Converts both placeholders to Bgr24, the same format BitmapSourceFromBitmap gives
            // live frames, so every image the grid receives shares one pixel format.
            FormatConvertedBitmap fc_bitmap = new FormatConvertedBitmap(this._video_loss_image, PixelFormats.Bgr24, empty_image.Palette, 100);
            this._video_loss_image = fc_bitmap;
            fc_bitmap = new FormatConvertedBitmap(this._connection_failed_image, PixelFormats.Bgr24, empty_image.Palette, 100);
            this._connection_failed_image = fc_bitmap;
            this._glayout = new GridLayout(this.LiveViewParentGrid);
            this._glayout.MaximumImagePositions = this.MaximumCameras;
            // Seeds key 0 with a default bookmark so the grid has a caption layout before any
            // saved layout is loaded in ConnectLive.
            this._captioning_bookmark[0] = new BookmarkDetails();
            this._glayout.CaptionLayout = this._captioning_bookmark[0].GetImageLayoutParameters();
            this._glayout.AfterSplitChange += new GridLayout.SplitChangeDelegate(this._glayout_AfterSplitChange);
            this._glayout.ImageSelected += new GridLayout.ImageSelectedDelegate(this._glayout_ImageSelected);
            this._splitbar = new SplitterBar(this.ToolBarParentGrid, 45);
            this._splitbar.SplitterBarSelection += new SplitterBar.SplitterBarSelectionDelegate(_splitbar_SplitterBarSelection);
            this._splitbar.Select("4", true);
            // The constructor that takes only a callback leaves the timer disabled until Change is
            // called.
            this._t_live = new System.Threading.Timer(new System.Threading.TimerCallback(_t_live_cb));
            this._video_loss_helper.NoCameraActivity += new EventHandler<EventArgs>(_video_loss_helper_NoCameraActivity);
            this._context_menu.MenuItemClicked += new RoutedEventHandler(_context_menu_MenuItemClicked);
        }

        /// <summary>
        /// This method is called when no activity is recorded on any camera as stored in the active cameras
        /// </summary>
        private void _video_loss_helper_NoCameraActivity(object sender, EventArgs e)
        {
            if (!this.MainWindow.Dispatcher.CheckAccess())
            {
                MainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<EventArgs>(_video_loss_helper_NoCameraActivity), sender, e);
                return;
            }
            if (this._IsConnected())
            {
                for (Int32 i = 0; i < this.MaximumCameras; i++)
                {
                    this._glayout.ClearImageByCameraNumber(i);
                }
            }
        }
        /// <summary>
        /// Returns the selected grid position, not a camera or channel number.
        /// </summary>
        public int GetSelectedPosition()
        {
            return this._glayout.GetSelectedPositionNumber();
        }
        /// <summary>
        /// Translates the selected grid channel into that site's own camera number; for example,
        /// channel 5 mapped to camera 1 of its site returns 1, and a channel no site maps is
        /// returned unchanged.
        /// </summary>
        public int GetSelectedCamera()
        {
            Int32 camera = this._glayout.GetSelectedCameraNumber();
            Int32 sitekey = this.GetSiteKeyFromChannel(camera);
            if (sitekey > -1)
            {
                return this._camera_locations[sitekey][camera];
            }
            return camera;
        }
        /// <summary>
        /// Returns the raw grid channel, which is the key used by _channels_to_sitekeys and the
        /// divis calls.
        /// </summary>
        public int GetSelectedChannel()
        {
            return this._glayout.GetSelectedCameraNumber();
        }
        /// <summary>
        /// Chooses the action by comparing the clicked item's Header with the static Selection
        /// strings. Reset camera order and Exit work for any channel, and every other action needs
        /// the selected channel to belong to a site. It uses the grid's current selection rather
        /// than the item's Tag.
        /// </summary>
        private void _context_menu_MenuItemClicked(object sender, RoutedEventArgs e)
        {
            Int32 camera_number = this._glayout.GetSelectedCameraNumber();

            if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionResetCameraOrder)
            {
                // Places camera i back at position i for every position, undoing any
                // rearrangement.
                for (Int32 i = 0; i < this.MaximumCameras; i++)
                {
                    this.SetCameraNumberAtPosition(i, i);
                }
            }
            if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionExit)
            {
                this.MainWindow.Close();
            }
            if (this._channels_to_sitekeys.ContainsKey(camera_number))
            {
                Int32 sitekey = this._channels_to_sitekeys[camera_number];
                if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionAdjustImage)
                {
                    // When the enhanced server answered, the AllowSettings flag read by
                    // _CheckEnhancedServerVersion decides; without that server, the image
                    // properties dialog opens for any user.
                    if (this._login_param[sitekey].ServerPresent() && !this._login_param[sitekey].AllowSettings)
                    {
                        this._DisplayNotAuthorized("User not authorized to modify settings.");
                    }
                    else
                    {
                        DivisHighLevelAPI.ImageProperties ip;
                        // Image properties are read by grid channel, and the dialog only opens if
                        // that read succeeds.
                        if (this._divis.GetImageProperties(camera_number, out ip))
                        {
                            WindowImageProperties wi = new WindowImageProperties();
                            wi.Owner = this.MainWindow;
                            wi.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            wi.NotifyPropertiesChanged += new WindowImageProperties.NotifyPropertiesChangedDelegate(wi_NotifyPropertiesChanged);
                            // Gives the dialog the live source of this channel so it can preview
                            // adjustments.
                            wi.DisplaySource = this._glayout.HookSource(camera_number);
                            wi.ShowDialog(ip);
                        }
                        else
                        {
                            this._DisplayNotAuthorized("Failed to retreive properties.");
                        }
                    }
                }
                // Search is only raised when someone subscribed, and it passes the site's own
                // camera number together with the site key.
                if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionSearch && this.SearchRequested != null)
                {
                    LiveViewUI.ContextMenuEventArgs ea = new LiveViewUI.ContextMenuEventArgs();
                    ea.CameraNumber = this._camera_locations[sitekey][camera_number];
                    ea.Parameters["sitekey"] = sitekey;
                    this.SearchRequested(this, ea);
                }
                // The PTZ request passes the grid channel rather than the site camera number, and
                // it is raised only if there is a subscriber.
                if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionPTZ && this.PTZControlRequest != null)
                {
                    LiveViewUI.ContextMenuEventArgs ea = new LiveViewUI.ContextMenuEventArgs();
                    ea.CameraNumber = camera_number;
                    ea.Parameters["sitekey"] = sitekey;
                    this.PTZControlRequest(this, ea);
                }
                if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionSnapshot)
                {
                    WindowStillImage wsi = new WindowStillImage();
                    wsi.Owner = this.MainWindow;
                    wsi.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    BookmarkDetails bm = new BookmarkDetails();
                    bm.Snapshot = this._glayout.GetImageByCameraNumber(camera_number);
                    // GetCameraNames returns an array indexed by site camera number, so the
                    // channel is first translated through _camera_locations.
                    bm.CameraName = this.GetCameraNames(sitekey)[this._camera_locations[sitekey][camera_number]];
                    bm.CameraNumber = camera_number;
                    bm.EndDate = DateTime.Now;
                    bm.StartDate = DateTime.Now;
                    wsi.Bookmark = bm;
                    wsi.ShowSpecialTab = false;
                    wsi.ShowCopyToClipboard = true;
                    // The dialog result is read but not acted on; the still image window handles
                    // its own saving.
                    Boolean result = wsi.ShowDialog().Value;
                }
                if ((String)((MenuItem)sender).Header == ImageContextMenu.SelectionZoom)
                {
                    WindowLiveZoom lz = new WindowLiveZoom();
                    lz.Owner = this.MainWindow;
                    lz.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    lz.DisplaySource = this._glayout.HookSource(camera_number);
                    BookmarkDetails bm = new BookmarkDetails();
                    bm.Snapshot = this._glayout.GetImageByCameraNumber(camera_number);
                    bm.CameraName = this.GetCameraNames(sitekey)[this._camera_locations[sitekey][camera_number]];
                    bm.CameraNumber = camera_number;
                    bm.EndDate = DateTime.Now;
                    bm.StartDate = DateTime.Now;
                    lz.Bookmark = bm;
                    lz.ShowDialog();
                }
            }
        }
        /// <summary>
        /// Writes each change from the properties dialog straight to the channel stored in those
        /// properties, while the dialog is still open.
        /// </summary>
        private void wi_NotifyPropertiesChanged(object sender, WindowImageProperties.NotifyPropertiesChangedEventArgs e)
        {
            this._divis.SetImageProperties(e.ImageProperties.Channel, e.ImageProperties);
        }
        /// <summary>
        /// Fills in camera and site names before the shared menu is built, so its header and the
        /// status text describe the clicked image. The site name falls back to the serial number
        /// and then the IP address. A channel that belongs to no site keeps whatever names the
        /// event already had.
        /// </summary>
        private void _glayout_ImageSelected(object sender, GridLayout.ImageSelectedEventArgs e)
        {
            if (this._channels_to_sitekeys.ContainsKey(e.Camera))
            {
                // Names are cached per site and per grid channel, so both indexes come from this
                // channel.
                e.CameraName = this._camera_caption_info[this._channels_to_sitekeys[e.Camera]][e.Camera].Name;
                e.SiteName = this._login_param[this._channels_to_sitekeys[e.Camera]].ConnectionInfo.SiteName;
                if (String.IsNullOrEmpty(e.SiteName))
                {
                    e.SiteName = this._login_param[this._channels_to_sitekeys[e.Camera]].ConnectionInfo.SerialNumber;
                }
                if (String.IsNullOrEmpty(e.SiteName))
                {
                    e.SiteName = this._login_param[this._channels_to_sitekeys[e.Camera]].ConnectionInfo.IPAddress;
                }
            }
            e.ImageContainer.ContextMenu = this._context_menu.SetMenu(e);
            // Shows "site, camera" in the status text, or nothing when no site name could be
            // found.
            this.SelectedCameraDisplayControl.Text = String.IsNullOrEmpty(e.SiteName) ? String.Empty : e.SiteName + ", " + e.CameraName;
        }
        /// <summary>
        /// Calling this will fullscreen the selected camera
        /// </summary>
        /// <param name="camera">the camera number</param>
        public void SelectCamera(Int32 camera, Boolean fullscreen)
        {
            if (fullscreen)
            {
                this._glayout.SetCameraFullScreen(camera);
            }
            this.SelectCamera(camera);
        }
        /// <summary>
        /// Calling this will select the camera soit's displayed bigger than the rest.
        /// It will not take out the selected camera from the stack.
        /// </summary>
        /// <param name="camera">the camera number</param>
        public void SelectCamera(Int32 camera)
        {
            this._glayout.SetSelectedByCameraNumber(camera);
        }
        /// <summary>
        /// Returns the name of the grid's current split plugin.
        /// </summary>
        public String GetSplit()
        {
            return this._glayout.GetSplitPlugin();
        }
        /// <summary>
        /// Changes the grid split and moves the splitter bar's highlight to match; the false flag
        /// is also used when the grid starts the change.
        /// </summary>
        public void SetSplit(String split_name)
        {
            this._glayout.SetSplitPlugin(split_name);
            this._splitbar.Select(split_name, false);
        }
        /// <summary>
        /// Calling this will fullscreen the selected camera
        /// </summary>
        /// <param name="position">the position of the image to fullscreen</param>
        public void SelectPosition(Int32 position, Boolean fullscreen)
        {
            if (fullscreen)
            {
                this._glayout.SetPositionFullScreen(position);
            }
            this.SelectPosition(position);
        }
        /// <summary>
        /// Calling this will select the image so it's displayed bigger than the rest.
        /// It will not take out the selected position from the stack.
        /// </summary>
        /// <param name="position">the position of the image to select</param>
        public void SelectPosition(Int32 position)
        {
            this._glayout.SetSelectedByPosition(position);
        }
        /// <summary>
        /// If you need a list of which cameras are displayed this will return the camera
        /// displayed in a given position.
        /// </summary>
        /// <param name="position">the position number</param>
        /// <returns>the camera number</returns>
        public Int32 GetCameraNumberAtPosition(Int32 position)
        {
            return this._glayout.GetCameraNumberAtPosition(position);
        }
        /// <summary>
        /// This will set a camera at a new position in the image container
        /// If the camera number is already in display, it will swap imagea
        /// </summary>
        /// <param name="new_position">the new grid position</param>
        /// <param name="camera">the camera number to be displayed there</param>
        public void SetCameraNumberAtPosition(Int32 new_position, Int32 camera)
        {
            this._glayout.SetCameraNumberAtPosition(new_position, camera);
        }
        /// <summary>
        /// If you need to obtain an array where the index is the grid position
        /// and the item is the camera number.
        /// </summary>
        /// <returns></returns>
        public Int32[] GetCameraPositions()
        {
            Int32[] positions = new Int32[this.MaximumCameras];
            for (Int32 i = 0; i < positions.Length; i++)
            {
                positions[i] = this._glayout.GetCameraNumberAtPosition(i);
            }
            return positions;
        }
        /// <summary>
        /// This will disable the interface
        /// </summary>
        public void DisableLiveViewInterface()
        {
            this.LiveViewParentGrid.Opacity = 0.50;
            this.LiveViewParentGrid.IsEnabled = false;
        }
        /// <summary>
        /// This will enable the interface
        /// </summary>
        public void EnableLiveViewInterface()
        {
            this.LiveViewParentGrid.Opacity = 1;
            this.LiveViewParentGrid.IsEnabled = true;
        }
        /// <summary>
        /// This can be called from a form_closing event handler
        /// It gives a chance to stop anything and perform a cleanup before
        /// exiting the application.
        /// </summary>
        public void Dispose()
        {
            Int32 camera;
            foreach (Int32 sitekey in this._camera_caption_info.Keys)
            {
                for (camera = 0; camera < this.MaximumCameras; camera++)
                {
                    this._camera_caption_info[sitekey][camera].ClearSnapShot();
                }
            }
        }
        #endregion
        /// <summary>
        /// Calling this method will first stop the live image stack timer
        /// and then break the connection with the server, and then it will
        /// clear out a few variables.
        /// </summary>
        public void DisconnectLive()
        {
            this._SetConnectedState(false);
            this.StopLiveImageTimer();
            Int32 index;
            for (index = 0; index < this._glayout.MaximumImagePositions; index++)
            {
                this._glayout.ClearImageByPositionNumber(index);
                this._glayout.ClearCaptionByPositionNumber(index);
            }

            AsyncMultisiteConnectProgressStateinfo psi = new AsyncMultisiteConnectProgressStateinfo();
            psi.Divis = this._divis;
            psi.LoginParameters = new Dictionary<Int32, UILoginParameters>();
            psi.MaximumCameras = this.MaximumCameras;
            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(this.MainWindow, WindowStartupLocation.CenterOwner, "[Live] Please Wait, Disconnecting...", "Disconnecting From Site");
            new ProgressSplash()
            {
                Callback = new ProgressSplash.ProgressSplashCallback(this._DoDivisLiveDisconnectAsync, psi, args)
            }.ShowDialog();
        }
        /// <summary>
        /// Disconnects every channel from 0 to MaximumCameras - 1, whether or not a site maps it,
        /// and returns true whenever the divis object is set; a message is sent to the splash only
        /// when it is missing.
        /// </summary>
        private Boolean _DoDivisLiveDisconnectAsync(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            String results_message = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncMultisiteConnectProgressStateinfo psi = (AsyncMultisiteConnectProgressStateinfo)state;

            Boolean result = false;

            if (psi.Divis != null)
            {
                for (Int32 i = 0; i < psi.MaximumCameras; i++)
                {
                    psi.Divis.DisconnectChannel(i);
                }
                result = true;
                results_message = "Disconnect Successful";
            }
            else
            {
                async_cb.BeginInvoke(results_message, null, null);
            }
            return result;
        }
        /// <summary>
        /// This method will return a value indicating whether
        /// or not the viewer is connected to a DVR server.
        /// </summary>
        /// <returns></returns>
        public Boolean IsConnected()
        {
            return this._IsConnected();
        }
        /// <summary>
        /// Collects the channels mapped by any site and returns the rest of 0 to MaximumCameras -
        /// 1. Example: with 4 cameras, site 1 mapping channels 0 and 1 and site 2 mapping channel
        /// 3, the result is [2].
        /// </summary>
        private List<Int32> _GetInactiveCameras()
        {
            List<Int32> inactive_cameras = new List<Int32>();
            List<Int32> active_cameras = new List<Int32>();
            foreach (Int32 sitekey in this._camera_locations.Keys)
            {
                foreach (Int32 camera_number in this._camera_locations[sitekey].Keys)
                {
                    if (!active_cameras.Contains(camera_number))
                        active_cameras.Add(camera_number);
                }
            }
            for (Int32 i = 0; i < this.MaximumCameras; i++)
            {
                if (!active_cameras.Contains(i))
                    inactive_cameras.Add(i);
            }
            return inactive_cameras;
        }
        /// <summary>
        /// Calling this method will do a few things.
        /// 1. It changes some buttons and controls orientation
        /// 2. It will attempt to connect to the DVR sites
        /// 3. If connected it will start the live image stack timer,
        /// otherwise it will stay stopped.
        /// 4. configure captioning properties.
        /// </summary>
        /// <param name="login_param">the login parameters of each site</param>
        /// <param name="camera_locations">the camera locations of each site</param>
        /// <param name="special_timing">true to prompt for the image stack check interval</param>
        public void ConnectLive(Dictionary<Int32, UILoginParameters> login_param, Dictionary<Int32, Dictionary<Int32, Int32>> camera_locations, Boolean prompt, Boolean special_timing)
        {
            this._camera_locations = camera_locations;
            this._inactive_channels = this._GetInactiveCameras();
            this._channels_to_sitekeys = this._GetSiteKeyFromChannels();
            LocalSavedSettings settings = new LocalSavedSettings();
            Object result;
            if (settings.Get("SpecialTiming", out result))
            {
                // Any saved value outside 35 to 1000 becomes 35 rather than the nearest bound; for
                // example, 20 and 1500 both become 35, while 500 is kept.
                if ((Int32)result < 35 || (Int32)result > 1000)
                {
                    result = 35;
                }
                this._imagestack_check_interval = (Int32)result;
            }

            // The value chosen in the dialog is used and saved only when the dialog returns true.
            if (special_timing)
            {
                WindowSpecialSpeed wss = new WindowSpecialSpeed();
                wss.Owner = this.MainWindow;
                wss.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wss.TimingValue = this._imagestack_check_interval;
                if (wss.ShowDialog().Value)
                {
                    this._imagestack_check_interval = wss.TimingValue;
                    settings.Set("SpecialTiming", this._imagestack_check_interval);
                }
            }
            // Resets the activity record so activity from a previous session does not hide video
            // loss on the new one.
            this._video_loss_helper.Reset();
            this._DoLiveLogin(login_param);
            if (this._live_connected)
            {
                foreach (Int32 sitekey in login_param.Keys)
                {
                    // -1 marks a site as not yet checked; the background check only probes sites
                    // whose version is below zero.
                    login_param[sitekey].EnhancedServerVersion = -1;
                }
                // The probe runs on a thread-pool thread so the window is not blocked; it reads
                // this._login_param, which _DoLiveLogin has just set to this same dictionary.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(_CheckEnhancedServerVersion), login_param);
                foreach (Int32 sitekey in login_param.Keys)
                {
                    this._captioning_bookmark[sitekey] = new BookmarkDetails();
                    this._captioning_bookmark[sitekey].ConnectionInformation = login_param[sitekey].ConnectionInfo;
                }
                // A saved multi-view layout replaces key 0, and from then on the grid uses that
                // layout's caption settings.
                if (settings.Get(LocalSavedSettings.SettingCategory.MultiViewCaptionLayout, out result))
                {
                    this._captioning_bookmark[0] = (BookmarkDetails)result;
                }
                this._glayout.CaptionLayout = this._captioning_bookmark[0].GetImageLayoutParameters();
                this._glayout.SetCaptionProperties();
                this.StartLiveImageTimer();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread. For each unchecked site it opens the site's clip server
        /// endpoint with no retries and reads the server version. When the server is present, it
        /// copies the PTZ, search, settings and backup flags of the user whose name and password
        /// match, and records the DVR clock offset. A failed call or no connection sets the version
        /// to 0, which leaves ServerPresent to decide the authority checks.
        /// </summary>
        private void _CheckEnhancedServerVersion(object state)
        {
            foreach (int sitekey in this._login_param.Keys)
            {
                if (this._login_param[sitekey].EnhancedServerVersion < 0)
                {
                    UILoginParameters login_param = ((Dictionary<Int32, UILoginParameters>)state)[sitekey];
                    WCFClientHelper<IClipStatus> wcf = new WCFClientHelper<IClipStatus>();
                    wcf.IPAddress = login_param.ConnectionInfo.VideoClipServer.IPAddress;
                    wcf.Port = login_param.ConnectionInfo.VideoClipServer.Port;
                    wcf.ServiceName = login_param.ConnectionInfo.VideoClipServer.ServiceName;
                    wcf.ConnectionRetries = 0;
                    // Clears any authority flags left from an earlier login before they are read
                    // again.
                    login_param.ResetAuthority();
                    if (wcf.IsConnected())
                    {
                        try
                        {
                            login_param.EnhancedServerVersion = wcf.TheService.GetServerVersion();
                            if (login_param.ServerPresent())
                            {
                                var user_list = wcf.TheService.UserManagementGetUsers();
                                // Matches on both username and password, so a stored password that
                                // differs leaves the flags as reset.
                                var user = user_list.Find(u => u.Name == login_param.ConnectionInfo.Username && u.Password == login_param.ConnectionInfo.Password);
                                if (user != null)
                                {
                                    login_param.AllowPTZ = user.Authority.PTZControl;
                                    login_param.AllowSearch = user.Authority.Search;
                                    login_param.AllowSettings = user.Authority.Settings;
                                    login_param.AllowBackup = user.Authority.Backup;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            login_param.EnhancedServerVersion = 0;
                        }
                        wcf.Close();
                    }
                    else
                    {
                        login_param.EnhancedServerVersion = 0;
                    }
                    if (login_param.ServerPresent())
                    {
                        this._login_param[sitekey].EnhancedServerVersion = login_param.EnhancedServerVersion;
                        this._login_param[sitekey].AllowPTZ = login_param.AllowPTZ;
                        this._login_param[sitekey].AllowSearch = login_param.AllowSearch;
                        this._login_param[sitekey].AllowSettings = login_param.AllowSettings;
                        AsynchronousTimeAdjust time_adjust = new AsynchronousTimeAdjust();
                        DateTime dvr_time;
                        if (time_adjust.GetDVRTime(null, this._login_param[sitekey], out dvr_time))
                        {
                            // Example: local time 12:00:10 and DVR time 12:00:00 give +10 seconds,
                            // and captions then show the current time minus 10 seconds.
                            this._dvr_time_offset[sitekey] = DateTime.Now.Subtract(dvr_time);
                        }
                        else
                        {
                            this._dvr_time_offset[sitekey] = TimeSpan.Zero;
                        }
                    }
                    else
                    {
                        this._login_param[sitekey].EnhancedServerVersion = 0;
                    }
                }
            }
        }
        /// <summary>
        /// This will start the live image stack timer.
        /// </summary>
        private void StartLiveImageTimer()
        {
            this._t_live.Change(20, this._imagestack_check_interval);
            this._t_live_isrunning = true;
        }
        /// <summary>
        /// Disables both due time and period, and clears the flag so _IsConnected turns false.
        /// </summary>
        private void StopLiveImageTimer()
        {
            this._t_live.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this._t_live_isrunning = false;
        }
        private Boolean IsLiveImageTimerRunning()
        {
            return this._t_live_isrunning;
        }
        /// <summary>
        /// This returns a value indicating whether the viewer is connected to a server
        /// or not.
        /// </summary>
        /// <returns>true if connected, otherwise false</returns>
        private Boolean _IsConnected()
        {
            Boolean result = false;
            lock (this._sync_connection_check)
            {
                if (this.IsLiveImageTimerRunning() && this._live_connected)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// This simply changes the bool vlaue that represents the state of the connection
        /// </summary>
        /// <param name="connected">true if connected, otherwise false.</param>
        private void _SetConnectedState(Boolean connected)
        {
            lock (this._sync_connection_check)
            {
                this._live_connected = connected;
            }
        }
        /// <summary>
        /// This returns the stored camera names of a site.
        /// </summary>
        public String[] GetCameraNames(Int32 sitekey)
        {
            String[] names = new String[this._camera_caption_info[sitekey].Length];
            for (Int32 i = 0; i < this.MaximumCameras; i++)
            {
                Int32 position = i;
                if (this._camera_locations[sitekey].ContainsKey(i))
                {
                    position = this._camera_locations[sitekey][i];
                }
                names[position] = this._camera_caption_info[sitekey][i].Name;
                if (String.IsNullOrEmpty(names[position]))
                {
                    names[position] = "Camera " + position.ToString();
                }
            }
            return names;
        }
        /// <summary>
        /// This performs the division live login
        /// </summary>
        private void _DoLiveLogin(Dictionary<Int32, UILoginParameters> login_param)
        {
            this.DisableLiveViewInterface();
            this._ClearCameraNames();
            AsyncMultisiteConnectProgressStateinfo psi = new AsyncMultisiteConnectProgressStateinfo();
            psi.Divis = this._divis;
            psi.LoginParameters = login_param;
            psi.MaximumCameras = this.MaximumCameras;
            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(this.MainWindow, WindowStartupLocation.CenterOwner, "[Live] Please Wait, Connecting...", "Multi-Site Name : "+this.MultiSiteName+Environment.NewLine+ "Connecting to multiple sites...");
            Boolean result = new ProgressSplash()
            {
                Callback = new ProgressSplash.ProgressSplashCallback(this._DoDivisLiveConnectAsync, psi, args)
            }.ShowDialog().Value;
            if (!result)
            {
                return;
            }
            this._login_param = login_param;
            this._SetConnectedState(true);
            this.EnableLiveViewInterface();
            this._connection_failed_channels.Clear();
            foreach (Int32 sitekey in login_param.Keys)
            {
                if (!psi.ConnectedSites.Contains(sitekey))
                {
                    foreach (Int32 camera in this._camera_locations[sitekey].Keys)
                    {
                        this._connection_failed_channels.Add(camera);
                    }
                }
            }
        }
        
        /// <summary>
        /// This will do the divis connect channel asynchronously
        /// </summary>
        /// <param name="state">object that holds the state for passing the other informaton necessary.</param>
        /// <param name="async_cb">the delegate we call to update the user interface.</param>
        private Boolean _DoDivisLiveConnectAsync(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            List<Int32> connected_sites = new List<Int32>();

            AsyncMultisiteConnectProgressStateinfo psi = (AsyncMultisiteConnectProgressStateinfo)state;

            String results_message = "FATAL ERROR: 00012, Divis Unassigned.";
            Boolean result = false;
            if (psi.Divis != null)
            {
                Int32 retries;
                String ip_address = String.Empty;

                foreach (int sitekey in psi.LoginParameters.Keys)
                {
                    result = false;
                    retries = 0;
                    ip_address = String.Empty;
                    while (retries < 5)
                    {
                        if (retries == 0)
                        {
                            // Resolution happens only when retries is 0, so a retry after an
                            // invalid login reuses the address already found.
                            ip_address = this._ResolveIPAddress(psi.LoginParameters[sitekey].ConnectionInfo, async_cb, psi.LoginParameters[sitekey].AutoDetectPorts);
                        }
                        if (!String.IsNullOrEmpty(ip_address))
                        {
                            psi.LoginParameters[sitekey].ConnectionInfo.IPAddress = ip_address;
                            // The site key is cleared and AddSite is called on every attempt, so
                            // each retry registers the site again and gets a fresh SiteIndex.
                            psi.LoginParameters[sitekey].ConnectionInfo.SiteKey = String.Empty;
                            psi.LoginParameters[sitekey].SiteIndex = psi.Divis.AddSite(psi.LoginParameters[sitekey].ConnectionInfo);
                            String name = String.IsNullOrEmpty(psi.LoginParameters[sitekey].ConnectionInfo.SiteName) ? psi.LoginParameters[sitekey].ConnectionInfo.IPAddress : psi.LoginParameters[sitekey].ConnectionInfo.SiteName;
                            results_message = "Connecting to..." + name;
                            async_cb.BeginInvoke(results_message, null, null);
                            foreach (KeyValuePair<Int32, Int32> cameras in this._camera_locations[sitekey])
                            {
                                psi.Divis.SetChannelInformation(cameras.Key, psi.LoginParameters[sitekey].SiteIndex, cameras.Value);
                            }
                            // Starts from a value that is not CONNECTION_LIVE, so a site with no
                            // mapped channels is never counted as connected.
                            DivisHighLevelAPI.ConnectionStateInfo result_state = (DivisHighLevelAPI.ConnectionStateInfo)1000;
                            foreach (KeyValuePair<Int32, Int32> cameras in this._camera_locations[sitekey])
                            {
                                result_state = psi.Divis.ConnectChannel(psi.LoginParameters[sitekey].SiteIndex, cameras.Key, psi.LoginParameters[sitekey].ConnectionInfo.Username, psi.LoginParameters[sitekey].ConnectionInfo.Password);
                                if (result_state != DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LIVE)
                                {
                                    break;
                                }
                            }
                            result = result_state == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LIVE;
                            if (result)
                            {
                                results_message = name + ", Connection Successful";
                            }
                            else
                            {
                                String connection_information = Environment.NewLine + (!String.IsNullOrEmpty(psi.LoginParameters[sitekey].ConnectionInfo.SerialNumber) ? psi.LoginParameters[sitekey].ConnectionInfo.SerialNumber + ", " + psi.LoginParameters[sitekey].ConnectionInfo.IPAddress : psi.LoginParameters[sitekey].ConnectionInfo.IPAddress);
                                if (result_state == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LOGIN_INVALID)
                                {
                                    results_message = "Invalid Login" + connection_information;
                                }
                                else if ((Int32)result_state == 999)
                                {
                                    results_message = "Connection Failed, No DVR Listening" + connection_information;
                                }
                                else
                                {
                                    results_message = result_state.ToString() + connection_information;
                                }
                            }

                            async_cb.BeginInvoke(results_message, null, null);
                            // An invalid login waits one second and tries again, up to five
                            // attempts; after the fifth a final invalid login message is shown.
                            // Any other result sets retries to 5, which ends the loop after a
                            // single attempt.
                            if (result_state == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LOGIN_INVALID)
                            {
                                results_message = "Retrying Connection...";
                                async_cb.BeginInvoke(results_message, null, null);
                                System.Threading.Thread.Sleep(1000);
                                retries++;
                                results_message = "Retrying Connection";
                                if (retries > 4)
                                {
                                    results_message = "Invalid Login" + Environment.NewLine + (!String.IsNullOrEmpty(psi.LoginParameters[sitekey].ConnectionInfo.SerialNumber) ? psi.LoginParameters[sitekey].ConnectionInfo.SerialNumber + ", " + psi.LoginParameters[sitekey].ConnectionInfo.IPAddress : psi.LoginParameters[sitekey].ConnectionInfo.IPAddress);
                                    async_cb.BeginInvoke(results_message, null, null);
                                }
                            }
                            else
                            {
                                retries = 5;
                            }
                        }
                        else
                        {
                            retries = 5;
                        }
                    }
                    // Caption info is created for every site, even one that failed, so later
                    // lookups by site key and channel find an entry. Default names are one-based:
                    // channel 2 mapped to camera 0 is named "Camera 1", and an unmapped channel 2
                    // gets "Camera 3".
                    this._camera_caption_info[sitekey] = new CameraCaptionInfo[psi.MaximumCameras];
                    for (Int32 camera = 0; camera < psi.MaximumCameras; camera++)
                    {
                        this._camera_caption_info[sitekey][camera] = new CameraCaptionInfo();
                        String default_name = "Camera " + (camera + 1).ToString();
                        if (this._camera_locations[sitekey].ContainsKey(camera))
                            default_name = "Camera " + (this._camera_locations[sitekey][camera] + 1);
                        this._camera_caption_info[sitekey][camera].Name = default_name;
                    }
                    if (result)
                    {
                        connected_sites.Add(sitekey);
                    }
                }
            }
            else
            {
                async_cb.BeginInvoke(results_message, null, null);
            }
            result = connected_sites.Count > 0;
            psi.ConnectedSites = connected_sites;
            return result;
        }
        /// <summary>
        /// Returns the address to connect to, and fills in the resolved address, ports and clip
        /// server details on the connection info. When a serial number is set, the stored IP is
        /// kept as a fallback result and cleared so the lookup goes by serial. A stored hostname
        /// without a serial is kept on the connection info while the result carries the resolved
        /// address. If the lookup fails, the result is the fallback IP or empty, and an empty
        /// result makes the caller skip the site.
        /// </summary>
        private String _ResolveIPAddress(DivisHighLevelAPI.ConnectionParameters ConnectionInfo, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb, Boolean AutoDetectPorts)
        {
            String result = String.Empty;
            String messages = String.Empty;
            if (!String.IsNullOrEmpty(ConnectionInfo.SerialNumber))
            {
                result = ConnectionInfo.IPAddress;
                ConnectionInfo.IPAddress = String.Empty;
            }
            if (String.IsNullOrEmpty(ConnectionInfo.IPAddress))
            {
                messages = "Finding IP Address for " + ConnectionInfo.SerialNumber;
                async_cb.BeginInvoke(messages, null, null);
            }
            if (!String.IsNullOrEmpty(ConnectionInfo.IPAddress))
            {
                messages = "Resolving " + ConnectionInfo.IPAddress;
                async_cb.BeginInvoke(messages, null, null);
            }
            DivisHighLevelAPI.ConnectionParameters cp;
            Hashtable pport_list;
            if (!Network.GetIPAddress(0, ConnectionInfo, out cp, out pport_list))
            {
                messages = "Failed To Find IP Address for " + ConnectionInfo.SerialNumber;
                async_cb.BeginInvoke(messages, null, null);
            }
            else if (!String.IsNullOrEmpty(cp.IPAddress))
            {
                result = cp.IPAddress;
                if (String.IsNullOrEmpty(ConnectionInfo.SerialNumber) && !String.IsNullOrEmpty(ConnectionInfo.IPAddress))
                {
                    System.Net.IPAddress parsed_address;
                    // Only a stored value that parses as a literal IP is replaced; a name that
                    // does not parse stays as entered.
                    if (System.Net.IPAddress.TryParse(ConnectionInfo.IPAddress, out parsed_address))
                    {
                        ConnectionInfo.IPAddress = cp.IPAddress;
                    }
                }
                else
                {
                    ConnectionInfo.IPAddress = cp.IPAddress;
                }
                ConnectionInfo.GeneralPort = cp.GeneralPort;
                ConnectionInfo.ToolsPort = cp.ToolsPort;
                if (ConnectionInfo.VideoClipServer == null)
                {
                    ConnectionInfo.VideoClipServer = new DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo();
                }
                // The clip server defaults to the site's own address, and with AutoDetectPorts the
                // detected clip server address and port replace it.
                ConnectionInfo.VideoClipServer.IPAddress = ConnectionInfo.IPAddress;
                if (AutoDetectPorts)
                {
                    ConnectionInfo.VideoClipServer.IPAddress = cp.VideoClipServer.IPAddress;
                    ConnectionInfo.VideoClipServer.Port = cp.VideoClipServer.Port;
                    ConnectionInfo.VideoClipServer.Port = cp.VideoClipServer.Port;
                }
            }
            return result;
        }
        
        /// <summary>
        /// This timer event will process the viewers video image stack
        /// This event will calculate fps, check if the stack has images,
        /// and then display any images found, updating user interface as it completes.
        /// </summary>
        private void _t_live_cb(Object state)
        {
            this._t_live.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this._t_ProcessLiveImages(null);
            this._t_live.Change(this._imagestack_check_interval, this._imagestack_check_interval);
        }
        /// <summary>
        /// A pass that finds another pass still holding the lock returns without processing.
        /// </summary>
        private void _t_ProcessLiveImages(Object state)
        {
            if (System.Threading.Monitor.TryEnter(this._sync_timer))
            {
                this._ProcessLiveImages();
                System.Threading.Monitor.Exit(this._sync_timer);
            }
        }
        /// <summary>
        /// This method is called by the live image stack timer
        /// It is here because most of the code that it runs can access
        /// user interface components, therefore you must check to ensure the thread
        /// that the user interface resides in, has access.
        /// </summary>
        private void _ProcessLiveImages()
        {
            if (this._IsConnected())
            {
                DivisHighLevelAPI.DivisImageData di = null;
                List<Int32> display_channels = new List<int>();
                for (Int32 channel = 0; channel < this.MaximumCameras; channel++)
                {
                    if (!display_channels.Contains(channel) && this._divis.GetLiveImageFromStack(channel, ref di))
                    {
                        this._ProcessOneImage(di);
                    }
                }
            }
        }
        /// <summary>
        /// This method is the form invoke method that actually acts on user interface
        /// components to display image data and so forth.
        /// </summary>
        /// <param name="state">the state of the previous call</param>
        private delegate void _ProcessOneImageDelegate(Object state);
        /// <summary>
        /// Re-posts itself to the window dispatcher at DataBind priority and returns at once, so
        /// the timer thread never waits on the UI. A CONNECTION_SETUP image carries frame pixels
        /// and a video loss image uses the blue placeholder; both count as activity. It also
        /// repaints failed channels and, when the helper allows, paints the video loss frame on
        /// quiet channels before drawing the frame itself.
        /// </summary>
        private void _ProcessOneImage(Object state)
        {
            if (!this.MainWindow.Dispatcher.CheckAccess())
            {
                MainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new _ProcessOneImageDelegate(_ProcessOneImage), state);
                return;
            }
            DivisHighLevelAPI.DivisImageData di = (DivisHighLevelAPI.DivisImageData)state;
            BitmapSource bitmap_display_source = null;
            if (di.ConnectionState == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_SETUP)
            {
                this._video_loss_helper.AddActivity(di.Channel);
                bitmap_display_source = this.CreateBitmapSourceFromBitmap(di.BitmapData, di.Width, di.Height);
            }
            else if (di.ConnectionState == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_VIDEO_LOSS)
            {
                this._video_loss_helper.AddActivity(di.Channel);
                bitmap_display_source = this._video_loss_image;
            }

            // Failed channels are repainted on every processed image because no frames ever arrive
            // from them.
            for (Int32 camera = 0; camera < this.MaximumCameras; camera++)
            {
                if (this._connection_failed_channels.Contains(camera))
                {
                    this._DisplayTheImage(camera, this._connection_failed_image, true);
                }
            }
            if (this._video_loss_helper.CanCheck() && this._IsConnected())
            {
                for (Int32 camera = 0; camera < this.MaximumCameras; camera++)
                {
                    // A channel gets the video loss frame only when it had no recent activity, is
                    // mapped to a site and did not fail to connect.
                    if (!this._video_loss_helper.Contains(camera) && !this._inactive_channels.Contains(camera) && !this._connection_failed_channels.Contains(camera))
                    {
                        this._DisplayTheImage(camera, this._video_loss_image, true);
                    }
                }
            }

            // Checks the connection again because DisconnectLive may have run while this call
            // waited on the dispatcher.
            if (this._IsConnected() && bitmap_display_source != null)
            {
                this._DisplayTheImage(di.Channel, bitmap_display_source, di.ConnectionState == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_VIDEO_LOSS);
            }
        }
        /// <summary>
        /// This will display the image in the grid.
        /// It displays them by camera location
        /// </summary>
        /// <param name="channel">the channel where the data was read from</param>
        /// <param name="bitmap_display_source">the image to display.</param>
        private delegate void _DisplatTheImageDelegate(Int32 channel, BitmapSource bitmap_display_source);
        /// <summary>
        /// Draws and captions the channel only when the grid shows it. The first image of each
        /// mapped channel, placeholders included, is saved as its snapshot, and later images leave
        /// the snapshot alone. Only images that are not video loss count toward FPS.
        /// </summary>
        private void _DisplayTheImage(Int32 channel, BitmapSource bitmap_display_source, Boolean video_loss)
        {
            if (this._glayout.IsCameraVisible(channel))
            {
                this._glayout.SetImageByCameraNumber(channel, bitmap_display_source);
                this._glayout.CaptionImageByCameraNumber(channel, this._GetCameraCaption(channel));
            }
            Int32 sitekey = this.GetSiteKeyFromChannel(channel);
            if (sitekey > -1 && !this._camera_caption_info[sitekey][channel].SnapShotSet)
            {
                this._camera_caption_info[sitekey][channel].SaveSnapshot(bitmap_display_source);
            }
            if (!video_loss)
            {
                this._fps.CountFrame(channel);
                this._DisplayFPS(this._fps.FPS());
            }
        }
        /// <summary>
        /// Shows "FPS : " with the value when DisplayFPS is on, or hides the control when it is
        /// off; it changes Visibility only when it differs from the wanted state.
        /// </summary>
        private void _DisplayFPS(Double fps)
        {
            if(this.DisplayFPS)
            {
                if (this.FPSDsplayControl != null)
                {
                    if (this.FPSDsplayControl.Visibility != Visibility.Visible)
                        this.FPSDsplayControl.Visibility = Visibility.Visible;
                    FPSDsplayControl.Text = "FPS : " + fps.ToString();
                }
            }
            else
            {
                if (this.FPSDsplayControl != null)
                {
                    if (this.FPSDsplayControl.Visibility != Visibility.Hidden)
                        this.FPSDsplayControl.Visibility = Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// This retreives a camera by camera
        /// </summary>
        /// <param name="channel">the channel to retrieve</param>
        /// <returns>the camera name</returns>
        private String _GetCameraName(Int32 channel)
        {
            String result = String.Empty;
            Int32 sitekey = this.GetSiteKeyFromChannel(channel);
            
            if (sitekey > -1 && channel < this.MaximumCameras)
            {
                if (this._camera_caption_info[sitekey][channel].HasLastCheckExpired())
                {
                    String hold_result;
                    if (this._divis.GetCameraName(channel, out hold_result))
                    {
                        result = hold_result;
                        this._camera_caption_info[sitekey][channel].SetLastCheck();
                        this._camera_caption_info[sitekey][channel].Name = result;
                    }
                }
                else
                {
                    result = this._camera_caption_info[sitekey][channel].Name;
                }
            }
            return result;
        }
        /// <summary>
        /// Empties every cached name, expires every last check and deletes every snapshot, so a new
        /// login fetches fresh names and saves new snapshots.
        /// </summary>
        private void _ClearCameraNames()
        {
            Int32 camera;
            foreach (Int32 sitekey in this._camera_caption_info.Keys)
            {
                for (camera = 0; camera < this._camera_caption_info[sitekey].Length; camera++)
                {
                    this._camera_caption_info[sitekey][camera].Name = String.Empty;
                    this._camera_caption_info[sitekey][camera].ClearLastCheck();
                    this._camera_caption_info[sitekey][camera].ClearSnapShot();
                }
            }
        }
        /// <summary>
        /// When two sites map the same channel, the site enumerated last owns it.
        /// </summary>
        private Dictionary<Int32, Int32> _GetSiteKeyFromChannels()
        {
            Dictionary<Int32, Int32> results = new Dictionary<Int32, Int32>();
            foreach (Int32 sitekey in this._camera_locations.Keys)
            {
                foreach (Int32 channel in this._camera_locations[sitekey].Keys)
                {
                    results[channel] = sitekey;
                }
            }
            return results;
        }
        /// <summary>
        /// Returns -1 for a channel that no site maps; callers check for this before indexing
        /// per-site arrays.
        /// </summary>
        public Int32 GetSiteKeyFromChannel(Int32 channel)
        {
            Int32 sitekey = -1;
            
            if (this._channels_to_sitekeys.ContainsKey(channel))
            {
                sitekey = this._channels_to_sitekeys[channel];
            }
            return sitekey;
        }
        /// <summary>
        /// Requires a mapped channel, since the dictionary indexers have no fallback. It fills the
        /// site's caption bookmark with the site camera number, the current name and the
        /// DVR-adjusted time, then lets the bookmark format the caption lines.
        /// </summary>
        private String[] _GetCameraCaption(Int32 channel)
        {
            Int32 sitekey = this._channels_to_sitekeys[channel];
            this._captioning_bookmark[sitekey].CameraNumber = this._camera_locations[sitekey][channel];
            this._captioning_bookmark[sitekey].CameraName = this._GetCameraName(channel);
            this._captioning_bookmark[sitekey].StartDate = DateTime.Now.Subtract(this._dvr_time_offset[sitekey]);
            return this._captioning_bookmark[sitekey].GetCaptionText();
        }
        #region Bitmap / Bitmap source conversions
        /// <summary>
        /// A positive height marks bottom-up rows, which Rotate180FlipX turns upright by flipping
        /// vertically; a negative height marks top-down rows, which are used as they are. The GDI+
        /// bitmap is disposed after it has been converted.
        /// </summary>
        public BitmapSource CreateBitmapSourceFromBitmap(Byte[] pixels, Int32 width, Int32 height)
        {
            System.Drawing.Bitmap bitmap = this.CopyDataToBitmap(pixels, width, height);
            if (height > 0)
            {
                bitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
            }
            BitmapSource bitmap_result = this.BitmapSourceFromBitmap(bitmap);
            bitmap.Dispose();
            return bitmap_result;
        }
        /// <summary>
        /// Frees the GDI bitmap handle that GetHbitmap creates.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);
        /// <summary>
        /// GetHbitmap creates a GDI handle that must be released, so DeleteObject runs in finally
        /// even when the conversion throws. The result is converted to Bgr24 to match the
        /// placeholder frames.
        /// </summary>
        private BitmapSource BitmapSourceFromBitmap(System.Drawing.Bitmap bm)
        {
            BitmapSource bmp = null;
            IntPtr hbmp = bm.GetHbitmap();
            FormatConvertedBitmap fc = new FormatConvertedBitmap();
            try
            {
                bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero,
                    Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                fc.BeginInit();
                fc.Source = bmp;
                fc.DestinationFormat = PixelFormats.Bgr24;
                fc.EndInit();

            }
            finally
            {
                DeleteObject(hbmp);
            }
            return fc;
        }
        /// <summary>
        /// Copies the raw bytes straight into the locked bitmap, so the source rows must use the
        /// same padded stride. For example, width 320 gives a stride of 960 bytes and 240 rows need
        /// 230400 bytes. A shorter buffer fills only part of the image, and extra bytes are
        /// ignored.
        /// </summary>
        private System.Drawing.Bitmap CopyDataToBitmap(Byte[] data, Int32 width, Int32 height)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, Math.Abs(height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bitmapdata = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);

            Int32 buffer_length = Math.Abs(bitmapdata.Stride) * bmp.Height;
            System.Runtime.InteropServices.Marshal.Copy(data, 0, bitmapdata.Scan0, Math.Min(data.Length, buffer_length));
            bmp.UnlockBits(bitmapdata);
            bitmapdata = null;
            return bmp;
        }
        #endregion
        #region Caption Configuration
        /// <summary>
        /// Keeps the splitter bar highlight in step only when the grid split changed from an image
        /// double-click; the false flag is also what SetSplit uses.
        /// </summary>
        private void _glayout_AfterSplitChange(object sender, GridLayout.SplitChangeEventArgs e)
        {
            if (e.InitiatedFromImageDblClick)
            {
                this._splitbar.Select(e.NewSplit, false);
            }
        }
        /// <summary>
        /// Any action other than "setup" or "newconnection" is treated as a split plugin name and
        /// applied to the grid.
        /// </summary>
        private void _splitbar_SplitterBarSelection(object sender, SplitterBar.SplitterBarSelectionEventArgs e)
        {
            if (e.Action != "setup" && e.Action != "newconnection")
            {
                this._glayout.SetSplitPlugin(e.Action);
            }
            else
            {
                if (e.Action == "setup")
                {
                    this._ShowConfigurationMenu();
                }
                if (e.Action == "newconnection")
                {
                    this._DoNewConnection(false);
                }
            }
        }
        /// <summary>
        /// Raises the request with the given prompt flag, and only when there is a subscriber.
        /// </summary>
        private void _DoNewConnection(Boolean prompt)
        {
            if (this.NewConnectionRequested != null)
            {
                this.NewConnectionRequested(this, new LiveViewUI.NewConnectionRequestedEventArgs(prompt));
            }
        }
        /// <summary>
        /// Shows the message through a progress splash whose worker only posts the text and reports
        /// failure.
        /// </summary>
        private void _DisplayNotAuthorized(String message)
        {
            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(this.MainWindow, WindowStartupLocation.CenterOwner, "Access Error...", "User not Authorized");
            new ProgressSplash()
            {
                Callback = new ProgressSplash.ProgressSplashCallback(this._DoDisplayNotAuthorized, message, args)
            }.ShowDialog();
        }
        /// <summary>
        /// Posts the message asynchronously and returns false, which the splash takes as an
        /// unsuccessful operation.
        /// </summary>
        private Boolean _DoDisplayNotAuthorized(Object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            async_cb.BeginInvoke((String)state, null, null);
            return false;
        }
        public Boolean ShowConfigurationMenu()
        {
            return this._ShowConfigurationMenu();
        }
        /// <summary>
        /// This method ensures that the logged in credentials are valid
        /// then generates and displays a selection menu of possible configuration
        /// options.
        /// </summary>
        private Boolean _ShowConfigurationMenu()
        {
            Boolean result = false;
            ClientOptionsDataItem cod = this._GetClientOptions();
            List<WindowConfiguration.ConfigurationMenuiItem> items = new List<WindowConfiguration.ConfigurationMenuiItem>(new WindowConfiguration.ConfigurationMenuiItem[]{
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.ClientOptions, "Client Options"),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.Users, "Manage Users"),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.MenuTitle, "Advanced Tools"),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.SystemInformation, "DVR System Information"),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.VNCViewer, "Connect with VNC", !cod.ShowAdvancedSettings),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.FileUpload, "File Upload", !cod.ShowAdvancedSettings),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.FileDownload, "File Download"),
                new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.DebugLogs, "Debug Logs Managenent", !cod.ShowAdvancedSettings)
            });
            if (this.IsConnected())
            {
                items.Insert(2, new WindowConfiguration.ConfigurationMenuiItem(MainMenuSelection.NameCameras, "Name Cameras"));
            }
            WindowConfiguration cw = new WindowConfiguration(items);
            cw.Owner = this.MainWindow;
            cw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (cw.ShowDialog().Value)
            {
                MainMenuSelection selection = (MainMenuSelection)cw.Selection;
                // Every choice except Client Options warns when no camera is selected; Client
                // Options runs even without a site.
                Int32 sitekey = this._GetSelectedSiteKeyUI(selection != MainMenuSelection.ClientOptions);
                if (sitekey > -1 || selection == MainMenuSelection.ClientOptions)
                {
                    switch (selection)
                    {
                        case MainMenuSelection.ClientOptions:
                            this._ClientOptions();
                            break;
                        case MainMenuSelection.Users:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Manage Users"))
                            {
                                this._ManageUsers(sitekey);
                            }
                            break;
                        case MainMenuSelection.NameCameras:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Rename Cameras"))
                            {
                                this._NameCameras(sitekey);
                                result = true;
                            }
                            break;
                        case MainMenuSelection.EnableCameras:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Modify Cameras"))
                            {
                                this._EnableCameras(sitekey);
                                result = true;
                            }
                            break;
                        case MainMenuSelection.PTZ:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Modify Settings"))
                            {
                                this._SetupPTZ(sitekey);
                                result = true;
                            }
                            break;
                        case MainMenuSelection.VNCViewer:
                            if (this.IsAuthorizedToVNC(sitekey, "User Is Not Authorized"))
                            {
                                this._VNC(sitekey);
                            }
                            break;
                        case MainMenuSelection.ChangeDateTime:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Auhtorized To Change DVR Time."))
                            {
                                this._ChangeTime(sitekey);
                                result = true;
                            }
                            break;
                        case MainMenuSelection.RebootDVR:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Reboot System"))
                            {
                                this._RebootDVR(sitekey);
                                result = true;
                            }
                            break;
                        case MainMenuSelection.FileUpload:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Upload Files"))
                            {
                                this._UploadFile(sitekey);
                            }
                            break;
                        case MainMenuSelection.SetupCameras:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized To Setup Cameras"))
                            {
                                this._SetupCameras(sitekey);
                                result = true;
                            }
                            break;
                        case MainMenuSelection.SystemInformation:
                            this._SystemInfo(sitekey);
                            break;
                        case MainMenuSelection.FileDownload:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized"))
                            {
                                this._FileDownload(sitekey);
                            }
                            break;
                        case MainMenuSelection.DebugLogs:
                            if (this.IsAuthorizedToChangeSettings(sitekey, "User Not Authorized"))
                            {
                                this._DebugManagement(sitekey);
                            }
                            break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the site key of the channel selected in the grid, or -1 when nothing is selected
        /// or the channel belongs to no site.
        /// </summary>
        public Int32 GetSelectSiteKey()
        {
            Int32 sitekey = -1;
            Int32 camera = this.GetSelectedChannel();
            if (camera > -1 && this._channels_to_sitekeys.ContainsKey(camera))
            {
                sitekey = this._channels_to_sitekeys[camera];
            }
            return sitekey;
        }
        /// <summary>
        /// Same lookup as GetSelectSiteKey, with an optional message box asking the user to select
        /// a camera when none is found.
        /// </summary>
        private Int32 _GetSelectedSiteKeyUI(Boolean prompt)
        {
            Int32 sitekey = this.GetSelectSiteKey();// gets the site key from the camera number selected from the UI context menu
            if (sitekey < 0)
            {
                if (prompt)
                {
                    MessageBoxSafeguard.Show(this.MainWindow, "Please Select A Camera", MessageBoxButton.OK);
                }
            }
            return sitekey;
        }
        /// <summary>
        /// Opens the debug file window for the selected site's connection.
        /// </summary>
        private void _DebugManagement(Int32 sitekey)
        {
            WindowDebugFile wdf = new WindowDebugFile();
            wdf.ConnectionInfo = this._login_param[sitekey].ConnectionInfo;
            wdf.Owner = this.MainWindow;
            wdf.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wdf.ShowDialog();
        }
        /// <summary>
        /// Lists files on the site and lets the user download or delete one. A download stores the
        /// local target in OutputFilename and the remote name in OutputPath, and applies the
        /// delayed-download option from the client settings. After a delete the method calls itself
        /// to show the refreshed list, so the cycle repeats until the user cancels or downloads.
        /// </summary>
        private void _FileDownload(Int32 sitekey)
        {
            List<AsynchronousFileManagement.FileDateItem> files;
            AsynchronousFileManagement afm = new AsynchronousFileManagement();
            if (afm.GetFileListing(this.MainWindow, this._login_param[sitekey].ConnectionInfo, out files))
            {
                WindowFileList var_file_list = new WindowFileList();
                var_file_list.Files = files;
                var_file_list.Owner = this.MainWindow;
                var_file_list.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (var_file_list.ShowDialog().Value)
                {
                    if (var_file_list.Action == WindowFileList.FileManagementAction.DOWNLOAD)
                    {
                        Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                        sfd.CheckFileExists = false;
                        sfd.CheckPathExists = false;
                        sfd.FileName = var_file_list.SelectedFile.FileName;
                        sfd.DefaultExt = ".*";
                        sfd.Filter = "All Files (.*)|*.*";
                        sfd.OverwritePrompt = true;
                        if (sfd.ShowDialog() == true)
                        {
                            String source_filename = var_file_list.SelectedFile.FileName;
                            String local_output_filename = sfd.FileName;
                            BookmarkDetails bm = new BookmarkDetails();
                            bm.BuildParameters.OutputFilename = local_output_filename;
                            bm.BuildParameters.OutputPath = source_filename;
                            bm.CameraName = "FILE DOWNLOAD";
                            bm.CameraNumber = 0;
                            SafeGuard.WPF.Utilities.GraphicsHelper gh = new SafeGuard.WPF.Utilities.GraphicsHelper();
                            String msg = "FILE DOWNLOAD" + Environment.NewLine + source_filename;
                            bm.Snapshot = gh.WriteOnBitmapSource(gh.CreateImageSource(new System.Windows.Size(320, 240), System.Windows.Media.Brushes.Green), new Point(10, 10), gh.GetTextFormat(msg, new Typeface("Arial"), 22, Brushes.White));
                            bm.ConnectionInformation = this._login_param[sitekey].ConnectionInfo;
                            BookmarkManager bkm = new BookmarkManager();
                            LocalSavedSettings settings = new LocalSavedSettings();
                            ClientOptionsDataItem cod = null;
                            Object result;
                            if (settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out result))
                            {
                                cod = (ClientOptionsDataItem)result;
                            }
                            Boolean delay_download = cod != null ? cod.DelayedDownloads : false;
                            bkm.PromptForBookmarkProcessingDelay(delay_download, ref bm);
                            bkm.DownloadBookMark(this.MainWindow, bm);
                        }
                    }
                    if (var_file_list.Action == WindowFileList.FileManagementAction.DELETE)
                    {
                        afm.DeleteFile(this.MainWindow, this._login_param[sitekey].ConnectionInfo, var_file_list.SelectedFile.FileName);
                        this._FileDownload(sitekey);
                    }
                }
            }
        }
        /// <summary>
        /// Opens the system information form only when the information could be read from the site.
        /// </summary>
        private void _SystemInfo(Int32 sitekey)
        {
            Hashtable info = new Hashtable();
            AsynchronousSystemInformation asi = new AsynchronousSystemInformation();
            if (asi.GetSystemInformation(this.MainWindow, this._login_param[sitekey].ConnectionInfo, out info))
            {
                FormSystemInformation fsi = new FormSystemInformation();
                fsi.SystemInformation = info;
                fsi.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                fsi.ShowDialog();
                fsi.Dispose();
            }
        }
        /// <summary>
        /// This is called when setup cameras is selected from the setup menu.
        /// </summary>
        /// <param name="sitekey">the site key of the server</param>
        private void _SetupCameras(Int32 sitekey)
        {
            List<CameraSetupDataItem> cameras;
            List<String> config_stamp_before = new List<String>();
            Int32 total_cameras;
            AsynchronousCameraSetup acs = new AsynchronousCameraSetup();
            if (acs.GetCameraSetupInformation(this.MainWindow, this._login_param[sitekey], out cameras, out total_cameras))
            {
                List<Int32> inactive_channels = this.GetInactiveChannels(sitekey);
                List<CameraSetupDataItem> full_data = new List<CameraSetupDataItem>();
                List<Int32> cameras_to_use = new List<Int32>();
                List<Int32> local_to_divis = new List<Int32>();
                for (Int32 camera = 0; camera < total_cameras; camera++)
                {
                    CameraSetupDataItem item = new CameraSetupDataItem();
                    // Channels of other sites and unmapped channels count as inactive here, and
                    // their entries get an empty name.
                    if (!inactive_channels.Contains(camera))
                    {
                        if (!local_to_divis.Contains(this._camera_locations[sitekey][camera]))
                        {
                            local_to_divis.Add(this._camera_locations[sitekey][camera]);
                            item.CameraNumber = this._camera_locations[sitekey][camera];
                            item.CameraName = this._camera_caption_info[sitekey][camera].Name;
                            item.Snapshot = this._camera_caption_info[sitekey][camera].GetSnapShot();
                            cameras_to_use.Add(camera);
                        }
                    }
                    else
                    {
                        item.CameraName = String.Empty;
                    }
                    cameras[camera].CameraNumber = item.CameraNumber;
                    cameras[camera].CameraName = item.CameraName;
                    cameras[camera].Snapshot = item.Snapshot;
                    config_stamp_before.Add(cameras[camera].Serialize());
                }
                foreach (Int32 index in cameras_to_use)
                {
                    full_data.Add(cameras[index]);
                }
                WindowCameraSetup var_cs = new WindowCameraSetup(full_data);
                var_cs.Owner = this.MainWindow;
                var_cs.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Boolean result = var_cs.ShowDialog().Value;
                if (result)
                {
                    Boolean save_changes = false;
                    for (Int32 i = 0; i < full_data.Count; i++)
                    {
                        save_changes = full_data[i].Serialize() != config_stamp_before[cameras_to_use[i]];
                        if (save_changes)
                        {
                            break;
                        }
                    }
                    if (save_changes)
                    {
                        acs.SetCameraInformation(this.MainWindow, this._login_param[sitekey], full_data);
                        this._DoLiveReconnect(this._login_param, false);
                    }
                }
            }
        }
        /// <summary>
        /// After a file is picked and confirmed, the upload request is saved under "UPLOAD_FILE" in
        /// the local settings for the external upload tool to read, and that tool is then started.
        /// </summary>
        private void _UploadFile(Int32 sitekey)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            if (ofd.ShowDialog().Value && MessageBoxSafeguard.Show(this.MainWindow, "Upload : " + System.IO.Path.GetFileName(ofd.FileName) + " ? ", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                BookmarkDetails b = new BookmarkDetails();
                b.ConnectionInformation = this._login_param[sitekey].ConnectionInfo;
                b.BuildParameters.OutputFilename = ofd.FileName;
                b.Notes = ".bin";
                LocalSavedSettings settings = new LocalSavedSettings();
                settings.Set("UPLOAD_FILE", b);
                this.NotifyClientOptionsChanged();
                this._StartUploader();
            }
        }
        /// <summary>
        /// Starts the uploader executable from the application's start folder through the shell;
        /// any error is shown with the full path, and the method returns false in that case.
        /// </summary>
        private Boolean _StartUploader()
        {
            Boolean result = false;
            String exe = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "SGClientUploadTool.exe");
            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = exe;
                p.StartInfo.UseShellExecute = true;
                result = p.Start();
            }
            catch (Exception ex)
            {
                MessageBoxSafeguard.Show(this.MainWindow, ex.Message + Environment.NewLine + exe);
            }
            return result;
        }
        /// <summary>
        /// This will ask for confirmation and then restart the DVR.
        /// </summary>
        /// <param name="sitekey">the site key of the server</param>
        private void _RebootDVR(Int32 sitekey)
        {
            if (MessageBoxSafeguard.Show(this.MainWindow, "Reboot the DVR ?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                AsynchronousShutDown var_asd = new AsynchronousShutDown();
                if (var_asd.Restart(this.MainWindow, this._login_param[sitekey], this._divis))
                {
                    this._DoNewConnection(false);
                }
            }
        }
        #region Time Change
        /// <summary>
        /// Repeats until done: reads the DVR time, shows the time form and, on OK, writes the new
        /// time. A successful write reconnects and ends the loop, while a failed write goes round
        /// again with a fresh read. Cancelling the form or failing the read ends it.
        /// </summary>
        private void _ChangeTime(Int32 sitekey)
        {
            Boolean retry = true;
            while (retry)
            {
                AsynchronousTimeAdjust time_adj = new AsynchronousTimeAdjust();
                DateTime results = DateTime.MinValue;
                if (time_adj.GetDVRTime(this.MainWindow, this._login_param[sitekey], out results))
                {
                    TimeChangeForm var_tcf = new TimeChangeForm(results);
                    var_tcf.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                    if (var_tcf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (time_adj.SetDVRTime(this.MainWindow, this._login_param[sitekey], var_tcf.NewDate))
                        {
                            this._DoLiveReconnect(this._login_param, false);
                            retry = false;
                        }
                    }
                    else
                    {
                        retry = false;
                    }
                    var_tcf.Dispose();
                }
                else
                {
                    retry = false;
                }
            }
        }
        #endregion
        /// <summary>
        /// When the check fails, the message tells the user that the version is unsupported if no
        /// enhanced server is present, or shows the caller's message if one is.
        /// </summary>
        private Boolean IsAuthorizedToChangeSettings(Int32 sitekey, String not_authorized_message)
        {
            Boolean result = this._login_param[sitekey].IsAuthorizedToChangeSettings();
            if (!result)
            {
                String reason = "The DVR version does not support this function.";
                if (this._login_param[sitekey].ServerPresent())
                {
                    reason = not_authorized_message;
                }
                this._DisplayNotAuthorized(reason);
            }
            return result;
        }
        /// <summary>
        /// With the enhanced server present, the user's AllowSettings flag decides; otherwise divis
        /// is asked whether the user has setup authority on this site's index.
        /// </summary>
        private Boolean IsAuthorizedToVNC(Int32 sitekey, String not_authorized_message)
        {
            Boolean result = false;
            if (this._login_param[sitekey].ServerPresent())
            {
                result = this._login_param[sitekey].AllowSettings;
            }
            else
            {
                result = this._divis.IsUserAuthorized(this._login_param[sitekey].SiteIndex, DivisHighLevelAPI.AuthorizationRequest.Setup);
            }
            if (!result)
            {
                this._DisplayNotAuthorized(not_authorized_message);
            }
            return result;
        }
        /// <summary>
        /// This will connect with the DVR VNC server at port 3016
        /// </summary>
        private void _VNC(Int32 sitekey)
        {
            AsynchronousVNC vnc = new AsynchronousVNC();
            Int32 user_port_temp = this._login_param[sitekey].ConnectionInfo.SetupPort;
            this._login_param[sitekey].ConnectionInfo.SetupPort = 3016;
            vnc.Connect(this.MainWindow, this._login_param[sitekey]);
            this._login_param[sitekey].ConnectionInfo.SetupPort = user_port_temp;
        }
        /// <summary>
        /// Lists each of this site's cameras once, with name and snapshot, for the PTZ setup
        /// window. The inactive check runs before the mapping lookup, so channels of other sites
        /// are never indexed in this site's map. Changes are saved and every site reconnected only
        /// when an item reports PTZSetupChanged.
        /// </summary>
        private void _SetupPTZ(Int32 sitekey)
        {
            List<CameraDataItem> cam_data = new List<CameraDataItem>();
            List<Int32> inactive_channels = this.GetInactiveChannels(sitekey);
            List<Int32> cameras_to_use = new List<Int32>();
            for (Int32 i = 0; i < this.MaximumCameras; i++)
            {
                if (!inactive_channels.Contains(i) && !cameras_to_use.Contains(this._camera_locations[sitekey][i]))
                {
                    cameras_to_use.Add(this._camera_locations[sitekey][i]);
                    CameraDataItem cdi = new CameraDataItem();
                    cdi.CameraNumber = this._camera_locations[sitekey][i];
                    cdi.Name =  this._camera_caption_info[sitekey][i].Name;
                    if (this._camera_caption_info[sitekey][i].SnapShotSet)
                    {
                        cdi.Snapshot = this._camera_caption_info[sitekey][i].GetSnapShot();
                    }
                    cam_data.Add(cdi);
                }
            }
            AsynchronousPTZSetup asr = new AsynchronousPTZSetup();
            String[] ptz_camera_type_list;
            List<PTZCameraTypeParameters> ptz_camera_type_params;
            if (asr.GetConfigurationData(this.MainWindow, this._login_param[sitekey], cam_data, out ptz_camera_type_list, out ptz_camera_type_params))
            {
                WindowPTZSetup var_pts = new WindowPTZSetup(cam_data, ptz_camera_type_list, ptz_camera_type_params);
                var_pts.Owner = this.MainWindow;
                var_pts.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Boolean result = var_pts.ShowDialog().Value;
                if (result)
                {
                    Boolean save_changes = false;
                    foreach (CameraDataItem cdi in cam_data)
                    {
                        if (cdi.PTZSetupChanged)
                        {
                            save_changes = true;
                            break;
                        }
                    }
                    if (save_changes)
                    {
                        asr.SetCameraInformation(this.MainWindow, this._login_param[sitekey], cam_data);
                        this._DoLiveReconnect(this._login_param, false);
                    }
                }
            }
        }
        /// <summary>
        /// Loops over the camera count the site reports and uses the channel index both for
        /// _camera_locations and for the returned list. Each site camera appears once, and only
        /// active channels go into the dialog. Changes are saved and every site reconnected only
        /// when an item reports EnabledChanged.
        /// </summary>
        private void _EnableCameras(Int32 sitekey)
        {
            List<CameraDataItem> camera_caption;
            Int32 num_cam;
            AsynchronousChannelEnable ace = new AsynchronousChannelEnable();
            if (ace.GetCameraInformation(this.MainWindow, this._login_param[sitekey], out camera_caption, out num_cam))
            {
                List<Int32> inactive_channels = this.GetInactiveChannels(sitekey);
                List<CameraDataItem> full_data = new List<CameraDataItem>();
                List<Int32> cameras_to_use = new List<Int32>();
                List<Int32> local_to_divis = new List<Int32>(); ;
                for (Int32 camera = 0; camera < num_cam; camera++)
                {
                    if (this._camera_locations[sitekey].ContainsKey(camera) && !local_to_divis.Contains(this._camera_locations[sitekey][camera]))
                    {
                        local_to_divis.Add(this._camera_locations[sitekey][camera]);
                        CameraDataItem item = new CameraDataItem();
                        item.CameraNumber = camera;
                        if (!inactive_channels.Contains(camera))
                        {
                            item.Name = this._camera_caption_info[sitekey][camera].Name;
                            if (this._camera_caption_info[sitekey][camera].SnapShotSet)
                            {
                                item.Snapshot = this._camera_caption_info[sitekey][camera].GetSnapShot();
                            }
                            cameras_to_use.Add(camera);
                        }
                        else
                        {
                            item.Name = String.Empty;
                        }
                        camera_caption[camera].Name = item.Name;
                        camera_caption[camera].Snapshot = item.Snapshot;
                    }
                }
                foreach (Int32 index in cameras_to_use)
                {
                    full_data.Add(camera_caption[index]);
                }
                WindowEnableCameras var_enc = new WindowEnableCameras(full_data);
                var_enc.Owner = this.MainWindow;
                var_enc.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Boolean result = var_enc.ShowDialog().Value;
                if (result)
                {
                    Boolean save_changes = false;
                    foreach (CameraDataItem cdi in full_data)
                    {
                        if (cdi.EnabledChanged)
                        {
                            save_changes = true;
                            break;
                        }
                    }
                    if (save_changes)
                    {
                        ace.SetCameraInformation(this.MainWindow, this._login_param[sitekey], full_data);
                        this._DoLiveReconnect(this._login_param, false);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the globally unmapped channels plus every channel owned by another site.
        /// Example: with 4 cameras, site 1 mapping 0 and 1 and site 2 mapping 3, asking for site 1
        /// gives [2, 3].
        /// </summary>
        public List<Int32> GetInactiveChannels(Int32 sitekey)
        {
            List<Int32> channels = new List<Int32>(this._inactive_channels);
            for (Int32 camera = 0; camera < this.MaximumCameras; camera++)
            {
                if (!channels.Contains(camera) && this.GetSiteKeyFromChannel(camera) != sitekey)
                {
                    channels.Add(camera);
                }
            }
            return channels;
        }
        /// <summary>
        /// Offers each of this site's cameras once for renaming. After a successful update it
        /// expires every cached name and fetches each again, then reconnects every site. Nothing is
        /// sent to the site unless at least one item reports NameChanged.
        /// </summary>
        private void _NameCameras(Int32 sitekey)
        {
            List<CameraDataItem> camera_caption = new List<CameraDataItem>();
            List<Int32> inactive_channels = this.GetInactiveChannels(sitekey);
            List<Int32> local_to_divis = new List<Int32>(); ;
            for (Int32 i = 0; i < this.MaximumCameras; i++)
            {
                if (!inactive_channels.Contains(i) && !local_to_divis.Contains(this._camera_locations[sitekey][i]))
                {
                    local_to_divis.Add(this._camera_locations[sitekey][i]);
                    CameraDataItem cdi = new CameraDataItem();
                    cdi.CameraNumber = this._camera_locations[sitekey][i];
                    cdi.Name = this._camera_caption_info[sitekey][i].Name;
                    if (this._camera_caption_info[sitekey][i].SnapShotSet)
                    {
                        cdi.Snapshot = this._camera_caption_info[sitekey][i].GetSnapShot();
                    }
                    camera_caption.Add(cdi);
                }
            }
            WindowNameCameras var_wnc = new WindowNameCameras(camera_caption);
            var_wnc.Owner = this.MainWindow;
            var_wnc.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Boolean result = var_wnc.ShowDialog().Value;
            if (result)
            {
                Boolean save_changes = false;
                foreach (CameraDataItem cdi in camera_caption)
                {
                    if (cdi.NameChanged)
                    {
                        save_changes = true;
                        break;
                    }
                }
                if (save_changes)
                {
                    AsynchronousCameraNaming asr = new AsynchronousCameraNaming();
                    if (asr.UpdateNames(this.MainWindow, this._login_param[sitekey], camera_caption))
                    {
                        for (Int32 camera = 0; camera < this._camera_caption_info[sitekey].Length; camera++)
                        {
                            this._camera_caption_info[sitekey][camera].ClearLastCheck();
                            this._GetCameraName(camera);
                        }
                        this._DoLiveReconnect(this._login_param, false);
                    }
                }
            }
        }
        /// <summary>
        /// Returns one image per channel of the site: the saved snapshot, or a 100x100 black "?"
        /// image when none was saved, each resized to the requested size. A snapshot that fails to
        /// load stays null and is not resized.
        /// </summary>
        public BitmapSource[] GetSnapShots(Int32 sitekey, System.Windows.Size size)
        {
            BitmapSource[] snapshots = new BitmapSource[this._camera_caption_info[sitekey].Length];
            SafeGuard.WPF.Utilities.GraphicsHelper gh = new SafeGuard.WPF.Utilities.GraphicsHelper();
            BitmapSource empty_snap_shot = gh.CreateImageSource(new System.Windows.Size(100, 100), System.Windows.Media.Brushes.Black);
            empty_snap_shot = gh.WriteOnBitmapSource(empty_snap_shot, "?", new System.Windows.Point(10, 10), new System.Windows.Media.Typeface("Tahoma"), 30, System.Windows.Media.Brushes.White);
            for (Int32 i = 0; i < this._camera_caption_info[sitekey].Length; i++)
            {
                if(this._camera_caption_info[sitekey][i].SnapShotSet)
                    snapshots[i] = this._camera_caption_info[sitekey][i].GetSnapShot();
                else
                    snapshots[i] = empty_snap_shot;
                if(snapshots[i] != null)
                    snapshots[i] = gh.ResizeBitmapSource(snapshots[i], size);
            }
            return snapshots;
        }
        /// <summary>
        /// Does nothing unless connected; otherwise it disconnects every site and connects again
        /// with the same channel mappings and without the timing dialog.
        /// </summary>
        private void _DoLiveReconnect(Dictionary<Int32, UILoginParameters> login_param, Boolean prompt)
        {
            if (this.IsConnected())
            {
                this.DisconnectLive();
                this.ConnectLive(login_param, this._camera_locations, prompt, false);
            }
        }
        /// <summary>
        /// Passes the names of all grid channels, not only this site's, to the user management
        /// form; channels that belong to no site appear as empty strings.
        /// </summary>
        private void _ManageUsers(Int32 sitekey)
        {
            List<String> camera_names = new List<String>();
            for (Int32 i = 0; i < this.MaximumCameras; i++)
            {
                camera_names.Add(this._GetCameraName(i));
            }
            String[] list = new String[camera_names.Count];
            camera_names.CopyTo(list);
            UserManagementForm var_ufm = new UserManagementForm(this._login_param[sitekey].ConnectionInfo, list);
            var_ufm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            var_ufm.ShowDialog();
            var_ufm.Dispose();
        }
        /// <summary>
        /// Returns the first saved snapshot among the site's channels, or null when none has one.
        /// </summary>
        public BitmapSource GetArchivedSnapshot(Int32 sitekey)
        {
            BitmapSource result = null;
            for (Int32 i = 0; i < this.MaximumCameras; i++)
            {
                if (this._camera_caption_info[sitekey][i].SnapShotSet)
                {
                    result = this._camera_caption_info[sitekey][i].GetSnapShot();
                    break;
                }
            }
            return result;
        }
        #endregion
        
        public event LiveViewUI.NewConnectionRequestedDelegate NewConnectionRequested;
        public event LiveViewUI.SearchRequestedDelegate SearchRequested;
        public event LiveViewUI.PTZControlRequestDelegate PTZControlRequest;
        /// <summary>
        /// Starts with an empty delegate so it is never null.
        /// </summary>
        public event EventHandler<EventArgs> ClientOptionsChanged = delegate { };
        /// <summary>
        /// Read while drawing frames and set from the UI, so both accessors take the same lock.
        /// </summary>
        public Boolean DisplayFPS
        {
            get
            {
                Boolean result = false;
                lock (this._sync_property_access)
                {
                    result = this._display_fps;
                }
                return result;
            }
            set
            {
                lock (this._sync_property_access)
                {
                    this._display_fps = value;
                }
            }
        }
        /// <summary>
        /// Opens the client options submenu and runs the chosen editor; cancelling does nothing.
        /// </summary>
        private void _ClientOptions()
        {
            List<WindowConfiguration.ConfigurationMenuiItem> items = new List<WindowConfiguration.ConfigurationMenuiItem>(new WindowConfiguration.ConfigurationMenuiItem[]{
                new WindowConfiguration.ConfigurationMenuiItem(ClientOptionsMenuSelection.ClientCaption, "Image Captions"),
                new WindowConfiguration.ConfigurationMenuiItem(ClientOptionsMenuSelection.ClientOther, "Options"),
                new WindowConfiguration.ConfigurationMenuiItem(ClientOptionsMenuSelection.ClientFilenameEditor, "Video Clip Filename Editor")
            });
            WindowConfiguration cw = new WindowConfiguration(items);
            cw.Owner = this.MainWindow;
            cw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (cw.ShowDialog().Value)
            {
                ClientOptionsMenuSelection selection = (ClientOptionsMenuSelection)cw.Selection;

                switch (selection)
                {
                    case ClientOptionsMenuSelection.ClientCaption:
                        this._ConfigureCaptioning();
                        break;
                    case ClientOptionsMenuSelection.ClientOther:
                        this._ClientOptionsDetail();
                        break;
                    case ClientOptionsMenuSelection.ClientFilenameEditor:
                        this._ClientFilenameEditor();
                        break;
                }
            }
        }
        /// <summary>
        /// Loads any saved filename selections into the builder and saves the edited ones and
        /// raises ClientOptionsChanged only when the builder returns true.
        /// </summary>
        private void _ClientFilenameEditor()
        {
            LocalSavedSettings settings = new LocalSavedSettings();
            SafeGuard.WPF.UI.ClipOutput.FilenameBuilder fb = new SafeGuard.WPF.UI.ClipOutput.FilenameBuilder();
            Object result;
            if (settings.Exists(LocalSavedSettings.SettingCategory.CustomizedClipFilename) && settings.Get(LocalSavedSettings.SettingCategory.CustomizedClipFilename, out result))
            {
                fb.Selections = (List<String[]>)result;
            }
            if (fb.ShowDialog())
            {
                settings.Set(LocalSavedSettings.SettingCategory.CustomizedClipFilename, fb.Selections);
                this.NotifyClientOptionsChanged();
            }
        }
        /// <summary>
        /// Returns the saved client options, or a new default object when nothing is saved or the
        /// saved value has another type.
        /// </summary>
        private ClientOptionsDataItem _GetClientOptions()
        {
            ClientOptionsDataItem cod = new ClientOptionsDataItem();
            LocalSavedSettings settings = new LocalSavedSettings();
            if (settings.Exists(LocalSavedSettings.SettingCategory.ClientOptions))
            {
                Object local_result;
                settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out local_result);
                if (local_result.GetType() == typeof(ClientOptionsDataItem))
                {
                    cod = (ClientOptionsDataItem)local_result;
                }
            }
            return cod;
        }
        /// <summary>
        /// The same options object handed to the dialog is saved when the dialog returns true, and
        /// listeners are then notified.
        /// </summary>
        private void _ClientOptionsDetail()
        {
            WindowClientOptions wco = new WindowClientOptions();
            wco.Owner = this.MainWindow;
            wco.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            ClientOptionsDataItem cod = this._GetClientOptions();
            wco.AddDataContext(cod);
            if (wco.ShowDialog().Value)
            {
                LocalSavedSettings settings = new LocalSavedSettings();
                settings.Set(LocalSavedSettings.SettingCategory.ClientOptions, cod);
                this.NotifyClientOptionsChanged();
            }
        }
        /// <summary>
        /// Gives the still image window a copy of the shared layout made by a serialize and
        /// deserialize round trip, so cancelling leaves the layout untouched. When site 0 has
        /// caption info, its first snapshot is attached as a preview. On OK the edited layout is
        /// copied back, applied to the grid, saved and announced.
        /// </summary>
        private void _ConfigureCaptioning()
        {
            SafeGuard.Utilities.XML.Binary.Serialize ser = new SafeGuard.Utilities.XML.Binary.Serialize();
            if (this._camera_caption_info.ContainsKey(0))
            {
                this._captioning_bookmark[0].Snapshot = this.GetArchivedSnapshot(0);
            }
            Byte[] camera_setup_stamp = ser.ToArray(this._captioning_bookmark[0]);
            WindowStillImage ws = new WindowStillImage();
            ws.Owner = this.MainWindow;
            ws.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            ws.Bookmark = (BookmarkDetails)ser.FromArray(camera_setup_stamp);
            ws.ShowSaveAsDialog = false;
            ws.AllowHeaderFooter = false;
            ws.AllowQuality = false;
            ws.AllowResolution = false;
            ws.ShowSpecialTab = false;
            if (ws.ShowDialog().Value)
            {
                LocalSavedSettings settings = new LocalSavedSettings();

                camera_setup_stamp = ser.ToArray(ws.Bookmark);
                this._captioning_bookmark[0] = (BookmarkDetails)ser.FromArray(camera_setup_stamp);
                this._glayout.CaptionLayout = this._captioning_bookmark[0].GetImageLayoutParameters();
                this._glayout.SetCaptionProperties();
                settings.Set(LocalSavedSettings.SettingCategory.MultiViewCaptionLayout, this._captioning_bookmark[0]);
                this.NotifyClientOptionsChanged();
            }
        }
        /// <summary>
        /// Raises ClientOptionsChanged with empty arguments; the null check stays harmless because
        /// the event starts with an empty delegate.
        /// </summary>
        private void NotifyClientOptionsChanged()
        {
            if (this.ClientOptionsChanged != null)
            {
                this.ClientOptionsChanged(this, new EventArgs());
            }
        }
    }
}

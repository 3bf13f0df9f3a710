/*
 * Runs the main window of a video client in one of two startup modes, chosen in Window1_Loaded by
 * whether the command line carries "autostartmulti": a single-site live pane or a multi-site pane.
 * The constructor wires the live, multi-site, search and bookmark helper objects to the XAML
 * controls. Each tab change disables the target pane, then schedules a 200 ms one-shot timer whose
 * callback marshals back onto the dispatcher, where _SwitchMode disconnects one pane and connects
 * or re-enables another. Per-connection layout is written to LocalSavedSettings under a site
 * signature whenever live view disconnects, and read back after connecting. Closing disconnects
 * everything and then waits in a progress splash until Divis reports no connected channels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Threading;

using VideoClipBuilder.Common;

using SafeGuard.WPF.UI;
using SafeGuard.Server.Divis;
using SafeGuard.WPFClient;

using SafeGuard.WPF.Utilities;

namespace WpfTimeGridTest
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Single Divis instance shared by the live, multi-site and search panes through their
        /// Initialize calls in Window1_Loaded. It is initialized there, queried for inactive
        /// cameras when search connects, sent PTZ commands, and uninitialized only after
        /// UnInitializeDivis has waited for every channel to disconnect.
        /// </summary>
        DivisHighLevelAPI _divis = new DivisHighLevelAPI();

        /// <summary>
        /// Log target for tab header clicks; MainTabControl_MouseLeftButtonDown is the only writer.
        /// </summary>
        private SafeGuard.Utilities.Logging.DebugLogging _debug_log_tabctrl = new SafeGuard.Utilities.Logging.DebugLogging();

        /// <summary>
        /// Login of the single-site connection. LoadLastLogin replaces this instance with the saved
        /// or autostart parameters, and ConnectLive receives it. Authority checks in _SwitchMode
        /// and the PTZ handler read it in both modes, and every non-multi-site settings key is
        /// derived from its ConnectionInfo.
        /// </summary>
        private SafeGuard.WPF.UI.UILoginParameters _login_param = new SafeGuard.WPF.UI.UILoginParameters();

        /// <summary>
        /// Reset and restarted whenever the Live, Search or Bookmarks header text is clicked.
        /// </summary>
        private Stopwatch _mouse_clicked_tab = new Stopwatch();

        /// <summary>
        /// Search pane: it owns playback of recorded images and is connected on demand when the
        /// Search or Bookmarks flows need it. Disconnecting it is how the Live and MultiSite
        /// switches leave search.
        /// </summary>
        private SafeGuard.WPFClient.SearchUI _search_ui = new SafeGuard.WPFClient.SearchUI();
        /// <summary>
        /// Single-site live pane, active only when the window did not start in multi-site mode.
        /// </summary>
        private SafeGuard.WPFClient.LiveViewUI _live_ui = new SafeGuard.WPFClient.LiveViewUI();
        /// <summary>
        /// Multi-site live pane, active only when multisite is true. It maps grid channels to site
        /// keys for the other panes.
        /// </summary>
        private SafeGuard.WPFClient.MultiSiteViewUI _multi_ui = new SafeGuard.WPFClient.MultiSiteViewUI();
        /// <summary>
        /// Bookmark list manager bound to listBoxBookmarks. Its contents are persisted by
        /// SaveBookmarks under the selected site's signature.
        /// </summary>
        private SafeGuard.WPF.UI.BookmarkManager _bookmarks = new SafeGuard.WPF.UI.BookmarkManager();

        /// <summary>
        /// Pending mode-switch timer. Holding it in a field keeps the System.Threading.Timer
        /// referenced, so it is not garbage-collected before the 200 ms callback fires. Each
        /// _SwitchModeAsync call stores a new timer here.
        /// </summary>
        private Timer _t_mode_start = null;

        /// <summary>
        /// Persistent settings store. Keys are either a SettingCategory value or a string, such as
        /// a site signature followed by "_" and a category name.
        /// </summary>
        private SafeGuard.WPFClient.LocalSavedSettings _settings = new SafeGuard.WPFClient.LocalSavedSettings();

        /// <summary>
        /// The constructor concatenates PROGRAM_NAME, PROGRAM_SUBVERSION and PROGRAM_SUFFIX in that
        /// order to form the window title.
        /// </summary>
        private const string PROGRAM_NAME = "SafeGuard Remote Client v8.2";
        private const string PROGRAM_SUBVERSION = ".0";

        private const string PROGRAM_SUFFIX = " H264";


        /// <summary>
        /// XAML names of the tab items. MainTabControl_SelectionChanged compares them with the Name
        /// of the newly selected TabItem to pick the mode.
        /// </summary>
        private const string TAB_LIVE_NAME = "tabItemLive";
        private const string TAB_SEARCH_NAME = "tabItemSearch";
        private const string TAB_BOOKMARK_NAME = "tabItemBookmark";
        private const string TAB_MULTISITE_NAME = "tabItemMultisite";

        /// <summary>
        /// Visible header texts. The mouse-down handler matches them against the Text of the
        /// TextBlock that was clicked, not against the tab names above.
        /// </summary>
        private const string TAB_LIVE_TEXT = "Live";
        private const string TAB_SEARCH_TEXT = "Search";
        private const string TAB_BOOKMARK_TEXT = "View Bookmarks";
        /// <summary>
        /// Prefix of every multi-site settings key, built as prefix + multi-site name + "_" +
        /// category. For a multi-site named "North" the window rectangle is stored under
        /// "multisiteNorth_WindowLocation".
        /// </summary>
        private const string KEY_SITESIGNATURE_MULTISITE = "multisite";

        /// <summary>
        /// Passed to the search pane as its camera limit. It is also the number of grid positions
        /// LoadLastLiveSetupForThisConnection fills with the identity layout (position i shows
        /// camera i) when nothing is saved.
        /// </summary>
        private int _maximum_cameras = 32;

        //used to remember last camera selected prior to going to search tab.  last one selected on live tab is the one used to select on the search tab
        private int _camera_to_select_on_search = -1;

        /// <summary>
        /// Set once in Window1_Loaded from the command line. Nearly every handler branches on it to
        /// choose between _live_ui/_login_param and _multi_ui/login_param_multisite.
        /// </summary>
        private bool multisite = false;

        /// <summary>
        /// Title assembled in the constructor and assigned to Title.
        /// </summary>
        private string _title_mainwindow = string.Empty; 

        /// <summary>
        /// One mode per tab. Live is the first member, so it is the default value of
        /// ModeChangedArgs.Mode when the selected tab matches no known name.
        /// </summary>
        private enum InterfaceModes 
        {
            Live
            , Search
            , Bookmarks
            , MultiSite
        }

        /// <summary>
        /// Payload carried through the timer state object from _SwitchModeAsync to _SwitchMode.
        /// </summary>
        private class ModeChangedArgs
        {
            public InterfaceModes Mode { get; set; }

            /// <summary>
            /// only for search - which camera to select on load.
            /// </summary>
            public int SearchCameraSelectedOnLoad { get; set; } 

            /// <summary>
            /// Defaults to camera 0, so a search entered by a plain tab click starts on the first
            /// camera unless _SwitchModeAsync substitutes a remembered one.
            /// </summary>
            public ModeChangedArgs()
            {
                SearchCameraSelectedOnLoad = 0;
            }
        }

        /// <summary>
        /// Only wires controls and handlers here. Connecting to cameras, reading the command line
        /// and initializing Divis all wait for the Loaded event, when the XAML elements exist and
        /// the window can own dialogs.
        /// </summary>
        public Window1()
        {
            InitializeComponent();

            _title_mainwindow = PROGRAM_NAME + PROGRAM_SUBVERSION + PROGRAM_SUFFIX;
            Title = _title_mainwindow;

            // The live pane builds its camera grid inside GridLive and its split toolbar inside
            // GridSplits. The F5 toggle later hides or shows that toolbar grid.
            _live_ui.LiveViewParentGrid = GridLive;
            _live_ui.MainWindow = this;
            _live_ui.ToolBarParentGrid = GridSplits;

            // The multi-site pane gets its own pair of grids, so the two live panes never share
            // layout elements.
            _multi_ui.LiveViewParentGrid = GridMultiSite;
            _multi_ui.MainWindow = this;
            _multi_ui.ToolBarParentGrid = GridMultiSiteSplits;

            // Hands the search pane every control it drives: calendar, hour chart, still image,
            // speed slider and status labels.
            _search_ui.Calendar = wpfBasicCalendar;
            _search_ui.CameraNameDisplayLabel = labelCameraName;
            _search_ui.DateDisplayLabel = labelDate;
            _search_ui.ImageDisplayControl = imageDisplay;
            _search_ui.MainWindow = this;
            _search_ui.SearchParentGrid = GridSearchBase;
            _search_ui.SpeedControlSlider = slider1;
            _search_ui.SpeedDisplayLabel = labelSpeed;
            _search_ui.TimeChartParentGrid = gridHourChart;
            _search_ui.TimeDisplayLabel = labelTime;
            _search_ui.AutoAdvancePleaseWaitLabel = labelAutoAdvanceWait;
            _search_ui.MaximumCameras = _maximum_cameras;

            // Double-clicking or otherwise choosing a bookmark raises GotoImage, which
            // _bookmarks_GotoImage answers by opening that moment in search.
            _bookmarks.Parent = this;
            _bookmarks.BookmarkCountLabel = labelBookmarkCount;
            _bookmarks.AttachToListBox(listBoxBookmarks);
            _bookmarks.GotoImage += _bookmarks_GotoImage;

            // Clears the search status labels so nothing shows until a search image is loaded.
            labelDate.Content = string.Empty;
            labelTime.Content = string.Empty;
            labelCameraName.Content = string.Empty;

            btnSaveStill.Cursor = Cursors.Hand;
            btnSaveStill.Click += btnSaveStill_Click;
            btnBookmark.Click += btnBookmark_Click;
            buttonChangeClipAppearance.Click += buttonChangeClipAppearance_Click;

            // The selection is set before SelectionChanged is subscribed, so this initial
            // assignment can never start a mode switch.
            MainTabControl.SelectedIndex = 0;
            MainTabControl.SelectionChanged += MainTabControl_SelectionChanged;

            //zoom and drag handling for the search image
            scrollViewer.ScrollChanged += OnScrollViewerScrollChanged;
            // Subscribed to both the bubbling and the preview release events, so the drag ends
            // even when a child marks the bubbling event handled. The handler only resets state,
            // so running twice per release is harmless.
            scrollViewer.MouseLeftButtonUp += OnMouseLeftButtonUp;
            scrollViewer.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
            // Preview event so the wheel zooms before the ScrollViewer would use it to scroll.
            scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
            // Preview event so a press on the image starts a drag even if the image or a child
            // would handle the bubbling event.
            scrollViewer.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
            scrollViewer.MouseMove += OnMouseMove;
            // The zoom slider drives the scale transform; OnScrollViewerScrollChanged then
            // recenters the image.
            slider.ValueChanged += OnSliderValueChanged;

            ((ContentControl)tabItemLive.Header).MouseLeftButtonDown += MainTabControl_MouseLeftButtonDown;
            ((ContentControl)tabItemSearch.Header).MouseLeftButtonDown += MainTabControl_MouseLeftButtonDown;

            // Keeps keyboard focus off the tab strip, so arrow keys cannot change tabs and start
            // mode switches.
            tabItemLive.IsTabStop = false;
            tabItemSearch.IsTabStop = false;
            MainTabControl.Focusable = false;

            // Closing runs before the window is torn down, so DisconnectLive can still read window
            // geometry and pane layout to save it.
            this.Loaded += Window1_Loaded;
            Closing += Window1_Closing;
            this.PreviewKeyDown += Window1_PreviewKeyDown;
        }

        /// <summary>
        /// Logins of the multi-site's sites, keyed by site key. The bookmark, still-image and
        /// search handlers index it with GetSiteKeyFromChannel(GetSelectedChannel()), so those
        /// flows always act on the site of the selected channel.
        /// </summary>
        Dictionary<int, UILoginParameters> login_param_multisite = null;
        /// <summary>
        /// Camera assignments per site key. _ConnectMultiSite drops any login whose key has no
        /// entry here before connecting.
        /// </summary>
        Dictionary<int, Dictionary<int, int>> camera_locations_multisite = null;

        /// <summary>
        /// Connects the named multi-site: it loads the sites and camera assignments, drops
        /// unassigned sites and connects. On success it re-subscribes the pane events, selects the
        /// multi-site tab and restores the saved layout. If no site connects, or the name is empty,
        /// it shows a message, tears Divis down and closes the window.
        /// </summary>
        private void _ConnectMultiSite(string multisite_name)
        {
            _multi_ui.MultiSiteName = multisite_name;
            SafeGuard.WPF.UI.MultiSiteManager mm = new SafeGuard.WPF.UI.MultiSiteManager();
            if (!string.IsNullOrEmpty(multisite_name))
            {
                login_param_multisite = mm.GetSites(multisite_name);
                camera_locations_multisite = mm.GetCameraAssigments(multisite_name, login_param_multisite);
                // The keys are collected first and removed afterwards, because removing entries
                // from a Dictionary while enumerating its Keys throws InvalidOperationException.
                // Example: sites {1, 2, 3} with assignments for {1, 3} leave sites {1, 3} to
                // connect.
                List<int> todelete = new List<int>();
                foreach (int k in login_param_multisite.Keys)
                {
                    if (!camera_locations_multisite.ContainsKey(k))
                    {
                        todelete.Add(k);
                    }
                }
                for (int i = 0; i < todelete.Count; i++)
                {
                    login_param_multisite.Remove(todelete[i]);
                }
                // Holding the A key while connecting sets the final flag. The single-site call in
                // Window1_Loaded notes that this flag shows all connections after a failed
                // connect.
                _multi_ui.ConnectLive(login_param_multisite, camera_locations_multisite, false, Keyboard.IsKeyDown(Key.A));
                if (_multi_ui.IsConnected())
                {
                    // This method runs again on every multi-site reset. Removing a handler that is
                    // not attached is a no-op, so unsubscribing before subscribing leaves each
                    // handler attached exactly once.
                    _multi_ui.NewConnectionRequested -= _live_ui_NewConnectionRequested;
                    _multi_ui.SearchRequested -= _live_ui_SearchRequested;
                    _multi_ui.PTZControlRequest -= _live_ui_PTZControlRequest;
                    _multi_ui.ClientOptionsChanged -= _live_ui_ClientOptionsChanged;
                    // Starts from a 32-way split. LoadLastLiveSetupForThisConnection below
                    // replaces it when a split was saved for this multi-site.
                    _multi_ui.SetSplit("32");
                    
                    _multi_ui.NewConnectionRequested += _live_ui_NewConnectionRequested;
                    _multi_ui.SearchRequested += _live_ui_SearchRequested;
                    _multi_ui.PTZControlRequest += _live_ui_PTZControlRequest;
                    _multi_ui.ClientOptionsChanged += _live_ui_ClientOptionsChanged;

                    // Index 3 is the multi-site tab. Selecting it raises SelectionChanged, which
                    // disables the pane and schedules a MultiSite switch that skips ConnectLive
                    // because the pane is already connected. The next line turns the interface
                    // back on after that synchronous disable.
                    MainTabControl.SelectedIndex = 3;
                    _multi_ui.EnableLiveViewInterface();
                    LoadLastLiveSetupForThisConnection(multisite_name);
                    if (!_IsWindowBorderVisible())
                    {
                        this.UpdateLayout(); //test for window positioning on real screen space
                    }
                }
                else
                {
                    // Failure path for a non-empty name: the pane is disconnected and disposed
                    // before Divis is released, then the window closes.
                    SafeGuard.WPF.UI.MessageBoxSafeguard.Show(this, "Multi-Site Name : " + _multi_ui.MultiSiteName + Environment.NewLine + "Multi-Site Connect Failure, Unable to connect to any sites.");
                    _multi_ui.DisconnectLive();
                    _multi_ui.Dispose();
                    UnInitializeDivis();
                    Close();
                }
            }
            else
            {
                // An empty name means no multi-site was configured for autostart, so nothing was
                // connected and only Divis needs releasing.
                SafeGuard.WPF.UI.MessageBoxSafeguard.Show(this, "Multi-Site Connect Failure, Unable to connect to any sites.");
                UnInitializeDivis();
                Close();
            }


            

        }

        /// <summary>
        /// Window-level shortcuts, previewed so they work whichever child has focus: F5 toggles the
        /// live toolbar, F6 toggles the tabs together with the connection info bar, and F7 toggles
        /// the window border. Each key reads the current state back from the UI and inverts it. The
        /// event is not marked handled, so the key still reaches the focused element.
        /// </summary>
        private void Window1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                if (_IsWindowToobarVisible())
                {
                    _SetWindowToolbarVisibility(false);
                }
                else
                {
                    _SetWindowToolbarVisibility(true);
                }
            }

            if (e.Key == Key.F6)
            {
                if (_IsWindowsTabsVisible())
                {
                    _SetWindowTabsVisibility(false);
                }
                else
                {
                    _SetWindowTabsVisibility(true);
                }
            }

            if (e.Key == Key.F7)
            {
                if (_IsWindowBorderVisible())
                {
                    _SetWindowBorderVisiblilty(false);
                }
                else
                {
                    _SetWindowBorderVisiblilty(true);
                }
            }

            
        }


        /// <summary>
        /// Applies one visibility to every tab item. GridConnectionInfo follows the same flag and
        /// is set inside the loop, so with no tab items it is left unchanged.
        /// </summary>
        private void _SetWindowTabsVisibility(bool visible)
        {
            foreach (TabItem t in MainTabControl.Items)
            {
                if (!visible)
                {
                    t.Visibility = Visibility.Collapsed;
                    GridConnectionInfo.Visibility = Visibility.Collapsed;
                }
                else
                {
                    t.Visibility = Visibility.Visible;
                    GridConnectionInfo.Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Only the first tab is inspected, since the setter always changes all tabs together. With
        /// no tabs this returns false, so F6 would then call the setter with true.
        /// </summary>
        private bool _IsWindowsTabsVisible()
        {
            bool ret = false;
            if (MainTabControl.Items.Count > 0)
            {
                ret = ((TabItem)MainTabControl.Items[0]).Visibility == Visibility.Visible;
            }
            return ret;
        }

        /// <summary>
        /// Collapses rather than hides the toolbar grid, so the camera grid can take the freed
        /// space. The toolbar belongs to whichever live pane the startup mode selected.
        /// </summary>
        private void _SetWindowToolbarVisibility(bool visible)
        {
            if (multisite)
            {
                if (visible)
                {
                    _multi_ui.ToolBarParentGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    _multi_ui.ToolBarParentGrid.Visibility = Visibility.Collapsed;
                }

            }
            else
            {
                if (visible)
                {
                    _live_ui.ToolBarParentGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    _live_ui.ToolBarParentGrid.Visibility = Visibility.Collapsed;
                }

            }

        }

        /// <summary>
        /// Reads the same pane that _SetWindowToolbarVisibility writes, so F5 always toggles the
        /// toolbar of the active startup mode.
        /// </summary>
        private bool _IsWindowToobarVisible()
        {
            if (multisite)
            {
                return _multi_ui.ToolBarParentGrid.Visibility == Visibility.Visible;
            }
            else
            {
                return _live_ui.ToolBarParentGrid.Visibility == Visibility.Visible;
            }
            
        }

        /// <summary>
        /// Hides the border with WindowStyle.None and restores it as SingleBorderWindow, whatever
        /// style the XAML declared.
        /// </summary>
        private void _SetWindowBorderVisiblilty(bool visible)
        {

            if (visible)
            {
                this.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
            }
            else
            {
                this.WindowStyle = System.Windows.WindowStyle.None;
            }

           
        }
        /// <summary>
        /// Any style other than SingleBorderWindow counts as hidden, so the first F7 press from
        /// another bordered style switches to SingleBorderWindow.
        /// </summary>
        private bool _IsWindowBorderVisible()
        {
            return this.WindowStyle == System.Windows.WindowStyle.SingleBorderWindow;
        }

        /// <summary>
        /// Sets an application-wide resize cursor over the splitters named HorizontalSplitter or
        /// VerticalSplitter. It is skipped while the window shows the Wait cursor, so a busy
        /// indicator is not replaced.
        /// </summary>
        void GridSplitter_MouseEnter(object sender, MouseEventArgs e)
        {
            if (((FrameworkElement)sender).Name == "HorizontalSplitter" && this.Cursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.SizeNS;
            }
            if (((FrameworkElement)sender).Name == "VerticalSplitter" && this.Cursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.SizeWE;
            }
        }

        /// <summary>
        /// Leaves an Arrow override in place instead of clearing it. The same Wait check as
        /// MouseEnter keeps a busy cursor visible.
        /// </summary>
        void GridSplitter_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Edits the default clip layout. The saved ClipLayout, or a fresh ImageLayoutParameters,
        /// is loaded into a throwaway bookmark with the live pane's archived snapshot as preview,
        /// and a still-image editor opens without the save-as and special tabs. Only OK writes the
        /// edited layout back as the new default; cancelling leaves the setting untouched.
        /// </summary>
        void buttonChangeClipAppearance_Click(object sender, RoutedEventArgs e)
        {
            BookmarkDetails details = new BookmarkDetails();

            object o;
            if (_settings.Get(LocalSavedSettings.SettingCategory.ClipLayout, out o))
            {
                ImageLayoutParameters layout = (ImageLayoutParameters)o;
                details.SetImageLayoutParameters(layout);            
            }
            else
            {
                details.SetImageLayoutParameters(new ImageLayoutParameters());
            }

            details.Snapshot = _live_ui.GetArchivedSnapshot();

            WindowStillImage w = new WindowStillImage();
            w.Owner = this;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Bookmark = details;
            w.Bookmark.ConnectionInformation = _login_param.ConnectionInfo;
            w.ShowSaveAsDialog = false;
            w.ShowSpecialTab = false;
            // ShowDialog returns bool?. A dialog closed without setting DialogResult yields false
            // here.
            if (w.ShowDialog().Value)
            {
                _settings.Set(LocalSavedSettings.SettingCategory.ClipLayout, w.Bookmark.GetImageLayoutParameters());
            }

        }

        /// <summary>
        /// The order matters. DisconnectLive first saves the layout while the live pane can still
        /// report camera positions and split. Search is then stopped and the active live pane
        /// disposed. UnInitializeDivis runs last, because it waits until Divis has no channels
        /// still connected.
        /// </summary>
        void Window1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DisconnectLive();
            if (_search_ui.IsConnected())
            {
                _search_ui.DisconnectSearch();
            }
            if (multisite)
            {
                _multi_ui.Dispose();
            }
            else
            {
                _live_ui.Dispose();
            }
            
            UnInitializeDivis();
        }
        /// <summary>
        /// Saves the current layout before disconnecting, since every saved value is read from a
        /// live pane. When the single-site pane is connected the multi-site pane is not checked.
        /// </summary>
        private void DisconnectLive()
        {
            SavelastLiveSetupForThisConnection();
            if (_live_ui.IsConnected())
            {
                _live_ui.DisconnectLive();
            }
            else if (_multi_ui.IsConnected())
            {
                _multi_ui.DisconnectLive();
            }
        }

        /// <summary>
        /// Writes six entries per connection: window rectangle, window state, camera positions,
        /// split, selected camera and appearance flags. In single-site mode each key comes from
        /// General.GetSiteSignature for the connection. In multi-site mode each key is overridden
        /// to prefix + name + "_" + category, the same form _SetWindowPosition and
        /// LoadLastLiveSetupForThisConnection read back.
        /// </summary>
        private void SavelastLiveSetupForThisConnection()
        {
            Rect r = new Rect(this.Left, this.Top, this.Width, this.Height);

            string sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.WindowLocation);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + _multi_ui.MultiSiteName + "_" + LocalSavedSettings.SettingCategory.WindowLocation.ToString();
            }
            _settings.Set(sig, r);

            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.WindowState);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE+ _multi_ui.MultiSiteName + "_" + LocalSavedSettings.SettingCategory.WindowState.ToString();
            }
            // Stored separately from the rectangle so _SetWindowPosition can apply the full
            // rectangle for Normal but only the origin before maximizing.
            _settings.Set(sig, this.WindowState);

            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.ScreenPositions);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + _multi_ui.MultiSiteName + "_" + LocalSavedSettings.SettingCategory.ScreenPositions.ToString();
            }
            // Camera numbers per grid position. LoadLastLiveSetupForThisConnection replays this
            // array with SetCameraNumberAtPosition, index by index.
            _settings.Set(sig, multisite ? _multi_ui.GetCameraPositions() : _live_ui.GetCameraPositions());

            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.ScreenSplit);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + _multi_ui.MultiSiteName + "_" + LocalSavedSettings.SettingCategory.ScreenSplit.ToString();
            }
            _settings.Set(sig, multisite ? _multi_ui.GetSplit() : _live_ui.GetSplit());

            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.SelectedCamera);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + _multi_ui.MultiSiteName + "_" + LocalSavedSettings.SettingCategory.SelectedCamera.ToString();
            }
            // The multi-site pane is asked for its selected channel, the single-site pane for its
            // selected camera; LoadLastLiveSetupForThisConnection passes the value straight back
            // to SelectCamera.
            _settings.Set(sig, multisite? _multi_ui.GetSelectedChannel() : _live_ui.GetSelectedCamera());

            // _SetWindowPosition casts all three entries to bool, so all three keys must be
            // present in every saved table.
            Hashtable windowappearance = new Hashtable();
            windowappearance[LocalSavedSettings.SettingCategoryWindowAppearance.BorderVisible.ToString()] = _IsWindowBorderVisible();
            windowappearance[LocalSavedSettings.SettingCategoryWindowAppearance.ToolbarVisible.ToString()] = _IsWindowToobarVisible();
            windowappearance[LocalSavedSettings.SettingCategoryWindowAppearance.TabsVisible.ToString()] = _IsWindowsTabsVisible();

            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.WindowAppearance);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + _multi_ui.MultiSiteName + "_" + LocalSavedSettings.SettingCategory.WindowAppearance.ToString();
            }
            _settings.Set(sig, windowappearance);
        }

        /// <summary>
        /// Opens a bookmark's moment in search. Live view is disconnected and search connected on
        /// camera 0 for the appropriate site if needed; the search tab is selected only when
        /// GotoDateWithProgressDialog returns true. Selecting the tab schedules a Search switch
        /// that finds search already connected and takes its EnableSearchInterface branch.
        /// </summary>
        void _bookmarks_GotoImage(object sender, SafeGuard.WPF.UI.BookmarkManager.GotoImageEventArgs e)
        {
            DisconnectLive();
            if(!_search_ui.IsConnected())
            {
                if (multisite)
                {
                    // The bookmark is opened against the site that owns the currently selected
                    // channel, and the search pane is flagged as multi-site before connecting.
                    int key = _multi_ui.GetSiteKeyFromChannel(_multi_ui.GetSelectedChannel());
                    _search_ui.MultiSite = true;
                    _search_ui.ConnectSearch(login_param_multisite[key], _multi_ui.GetCameraNames(key), _divis.GetInactiveCameras(login_param_multisite[key].SiteIndex), 0, false);
                }
                else
                {
                    _search_ui.ConnectSearch(_login_param, _live_ui.GetCameraNames(), _divis.GetInactiveCameras(_login_param.SiteIndex), 0, false);
                }
            }
            tabItemSearch.IsSelected = _search_ui.GotoDateWithProgressDialog(e);
        }

        /// <summary>
        /// Adds a bookmark for the image shown in search. It requires an image and the selected
        /// site's backup right. Playback is stopped and the image's BookmarkDetails is given a
        /// fixed 640x480 layout without overlay and a thumbnail. The bookmark is detached by a
        /// serialization round trip, allowed a longer range when client options say so, then added
        /// and persisted.
        /// </summary>
        private void btnBookmark_Click(object sender, RoutedEventArgs e)
        {
            UILoginParameters lp = _login_param;
            if (multisite)
            {
                lp = login_param_multisite[_multi_ui.GetSiteKeyFromChannel(_multi_ui.GetSelectedChannel())];
            }

            if (imageDisplay.Source != null && lp.AllowBackup)
            {
                _search_ui.StopButtonClicked();
                BookmarkDetails details = (BookmarkDetails)imageDisplay.Tag;
                details.ConnectionInformation = lp.ConnectionInfo;
                ImageLayoutParameters layout = new ImageLayoutParameters();
                layout.Overlay = false;
                layout.FrameResolution = new System.Drawing.Size(640, 480);
                details.SetImageLayoutParameters(layout);

                SafeGuard.WPF.Utilities.GraphicsHelper g = new SafeGuard.WPF.Utilities.GraphicsHelper();
                // A 177x100 thumbnail replaces the full frame in the bookmark's snapshot.
                details.Snapshot = g.ResizeBitmapSource((BitmapSource)imageDisplay.Source, new Size(177, 100));

                //need to serialize for a deep copy
                SafeGuard.Utilities.XML.Binary.Serialize s = new SafeGuard.Utilities.XML.Binary.Serialize();
                byte[] b = s.ToArray(details);
               
                details = (BookmarkDetails)s.FromArray(b);  //release memory of existing image

                ClientOptionsDataItem clientoptions = null;
                object o;
                if (_settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o))
                {
                    clientoptions = (ClientOptionsDataItem)o;
                }
                if (clientoptions != null && clientoptions.OverrideClipTimeRestriction)
                {
                    // One year in hours: 365 × 24 = 8760. The manager keeps this limit for later
                    // bookmarks, and the bookmark records it under "overridemaxrange" in
                    // OtherData.
                    _bookmarks.MaximumClipHours = (int)new TimeSpan(365, 0, 0, 0).TotalHours;
                    details.OtherData["overridemaxrange"] = _bookmarks.MaximumClipHours;
                }
                // SaveBookmarks persists immediately, so the new bookmark survives a crash or
                // close.
                _bookmarks.AddBookmark(details, true);
                SaveBookmarks();
            }
            else //user not authorized to backup, explain to them
            {
                // Reached either without backup rights or with no image shown. Missing rights take
                // precedence in the message.
                if (!lp.AllowBackup)
                {
                    _DisplayNotAuthorized();
                }
                else
                {
                    MessageBoxSafeguard.Show(this, "Please Select a time");
                }
            }
        }

        /// <summary>
        /// Saves the shown search frame as a still, checking the backup right of the selected
        /// channel's site. When zoom exceeds 1.0 the scroll viewer is handed over as the capture
        /// element, so the saved still is grabbed from the zoomed view rather than the plain image.
        /// </summary>
        private void btnSaveStill_Click(object sender, RoutedEventArgs e)
        {
            UILoginParameters lp = _login_param;
            if (multisite)
            {
                lp = login_param_multisite[_multi_ui.GetSiteKeyFromChannel(_multi_ui.GetSelectedChannel())];
            }
            if(lp.AllowBackup)
            {
                _search_ui.StopButtonClicked();

                //determine if scroll viewer used for image grabbing
                if (slider.Value > 1.0)
                {
                    //image will have more resolution in this case
                    _search_ui.ZoomUIElement = scrollViewer;
                }
                else
                {
                    _search_ui.ZoomUIElement = null;
                }

                _search_ui.SaveStillImage();
            }
            else
            {
                _DisplayNotAuthorized();
            }
        }

        /// <summary>
        /// Only a click that lands directly on a header TextBlock whose text is one of the three
        /// tab labels restarts the stopwatch and logs; clicks on other parts of the header are
        /// ignored.
        /// </summary>
        private void MainTabControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource.GetType() == typeof(TextBlock))
            {
                TextBlock text = (TextBlock)e.OriginalSource;
                if (text.Text == TAB_LIVE_TEXT
                    || text.Text == TAB_SEARCH_TEXT
                    || text.Text == TAB_BOOKMARK_TEXT)
                {
                    _mouse_clicked_tab.Reset();
                    _mouse_clicked_tab.Start();
                    _debug_log_tabctrl.WriteToLog("Header mouseDown");
                }
            }
            
        }

        /// <summary>
        /// SelectionChanged bubbles up from selectors inside the tabs, such as the bookmark list,
        /// so only events raised by MainTabControl itself change the mode. The target pane's
        /// interface is disabled synchronously, before the deferred switch. A tab name matching
        /// none of the constants leaves Mode at its default, Live.
        /// </summary>
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == MainTabControl) //bubbling event from children ignore
            {
                ModeChangedArgs mode = new ModeChangedArgs();
                TabItem i = (TabItem)e.AddedItems[0];
                if (i.Name == TAB_SEARCH_NAME)
                {
                    _search_ui.DisableSearchInterface();
                    mode.Mode = InterfaceModes.Search;
                }
                else if (i.Name == TAB_LIVE_NAME)
                {
                    _live_ui.DisableLiveViewInterface();
                    mode.Mode = InterfaceModes.Live;
                }
                else if (i.Name == TAB_BOOKMARK_NAME)
                {
                    mode.Mode = InterfaceModes.Bookmarks;
                }
                else if (i.Name == TAB_MULTISITE_NAME)
                {
                    _multi_ui.DisableLiveViewInterface();
                    mode.Mode = InterfaceModes.MultiSite;
                }
                _SwitchModeAsync(mode);
            }
            else if (e.OriginalSource.GetType() == typeof(TabControl))
            {
                e.Handled = true;//quit bubbling
            }
        }

        /// <summary>
        /// A camera remembered from a live-view search request is moved into the args once and
        /// cleared to -1, so a later plain tab click starts search on camera 0 again. The switch
        /// then runs 200 ms later on a one-shot timer (period Infinite).
        /// </summary>
        private void _SwitchModeAsync(ModeChangedArgs e)
        {
            if (_camera_to_select_on_search > -1)
            {
                e.SearchCameraSelectedOnLoad = _camera_to_select_on_search;
                _camera_to_select_on_search = -1;
            }

            _t_mode_start = new Timer(_t_mode_start_cb, e, 200, Timeout.Infinite);
        }

        /// <summary>
        /// Lets _SwitchMode post itself to the dispatcher with its argument.
        /// </summary>
        delegate void _SwitchModeDelegate(ModeChangedArgs mode);

        /// <summary>
        /// Performs the deferred switch. Called from the timer thread, it re-posts itself with
        /// BeginInvoke and returns, so the body always runs on the UI thread. Search and Bookmarks
        /// are gated on user rights and a selected camera and bounce back to the live tab when
        /// refused; Live and MultiSite drop search and connect their pane if needed.
        /// </summary>
        private void _SwitchMode(ModeChangedArgs mode)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new _SwitchModeDelegate(_SwitchMode), mode);
                return;
            }

            // Only the multi-site pane can report no selection (a negative camera); in single-site
            // mode a camera always counts as selected.
            bool has_camera = true;
            if (multisite)
            {
                int selected_camera = _multi_ui.GetSelectedCamera();
                if (selected_camera < 0)
                {
                    has_camera = false;
                }
            }


            // When search is refused, the code returns to tab 0 (single-site) or tab 3
            // (multi-site). That selection change schedules another switch, whose Live or
            // MultiSite branch reconnects only if the pane is not already connected.
            if (mode.Mode == InterfaceModes.Search)
            {
                //dont allow if users profile doesnt allow it,
                if ((_login_param.ServerPresent() && !_login_param.AllowSearch) || !has_camera)
                {
                    //switch back to live view
                    if (!multisite)
                    {
                        MainTabControl.SelectedIndex = 0;
                        _DisplayNotAuthorized();
                        _live_ui.EnableLiveViewInterface();
                    }
                    else
                    {
                        if (!has_camera)
                        {
                            MainTabControl.SelectedIndex = 3;
                            SafeGuard.WPF.UI.MessageBoxSafeguard.Show(this, "Please Select A Camera First", MessageBoxButton.OK);
             
                        }
                        else
                        {
                            MainTabControl.SelectedIndex = 3;
                            _DisplayNotAuthorized();
                        }
                        _multi_ui.EnableLiveViewInterface();
                    }
                }
                else
                {
                    if (!multisite)
                    {
                        // Snapshots of 150x150 pixels are taken before DisconnectLive below,
                        // because they come from the live pane's current images.
                        _search_ui.LiveImageSnapShots = _live_ui.GetSnapShots(new Size(150, 150));
                    }
                    else
                    {
                        int ch = _multi_ui.GetSelectedChannel();
                        int key = _multi_ui.GetSiteKeyFromChannel(ch);
                        _search_ui.LiveImageSnapShots = _multi_ui.GetSnapShots(key, new Size(150, 150));    
                    }

                    //switching between modes only, dont want to destroy objects
                    DisconnectLive();

                    // Connects search only on first entry; otherwise it just re-enables the
                    // existing session. In multi-site mode a failed connect returns to the
                    // multi-site tab. Single-site failures are reported through UserLoginFailed,
                    // which switches back to Live.
                    if (!_search_ui.IsConnected())
                    {
                        if (multisite)
                        {
                            int ch = _multi_ui.GetSelectedChannel();
                            int key = _multi_ui.GetSiteKeyFromChannel(ch); 
                            _search_ui.MultiSite = true;
                            
                            if (!_search_ui.ConnectSearch(login_param_multisite[key]
                                , _multi_ui.GetCameraNames(key)
                                , _divis.GetInactiveCameras(login_param_multisite[key].SiteIndex)
                                , mode.SearchCameraSelectedOnLoad, false))
                            {
                                MainTabControl.SelectedIndex = 3;
                                _multi_ui.EnableLiveViewInterface();
                            }
                        }
                        else
                        {
                            _search_ui.ConnectSearch(_login_param, _live_ui.GetCameraNames(), _divis.GetInactiveCameras(_login_param.SiteIndex), mode.SearchCameraSelectedOnLoad, false);
                        }
                    }
                    else
                    {
                        _search_ui.EnableSearchInterface();
                    }

                    // Resets zoom each time search is entered. The Slider coerces the value to its
                    // own range, and OnSliderValueChanged applies it as the scale only while
                    // search is connected.
                    slider.Value = 0;
                }
            }
            else if (mode.Mode == InterfaceModes.Live)
            {
                // Search is dropped before live connects. The prompt flag is false, so returning
                // to live reuses _login_param without showing the login dialog.
                if (_search_ui.IsConnected())
                {
                    _search_ui.DisconnectSearch();
                }

                if (!_live_ui.IsConnected())
                {
                    _live_ui.ConnectLive(_login_param, false, false);
                }
            }
            else if (mode.Mode == InterfaceModes.MultiSite)
            {
                if (_search_ui.IsConnected())
                {
                    _search_ui.DisconnectSearch();
                }

                // Reconnects with the stored site and camera dictionaries, and without the
                // show-all flag used at startup.
                if (!_multi_ui.IsConnected())
                {
                    _multi_ui.ConnectLive(login_param_multisite, camera_locations_multisite, false, false);
                }
            }
            else if (mode.Mode == InterfaceModes.Bookmarks)
            {
                // The bookmarks tab needs both backup and search rights when a server is present,
                // and in multi-site mode a selected camera. A refusal returns to the live tab just
                // as the search branch does.
                if ((_login_param.ServerPresent() && (!_login_param.AllowBackup || !_login_param.AllowSearch)) || !has_camera)
                {
                    if (!multisite)
                    {
                        //switch back to live view
                        MainTabControl.SelectedIndex = 0;
                        _DisplayNotAuthorized();
                        _live_ui.EnableLiveViewInterface();
                    }
                    else
                    {
                        if (!has_camera)
                        {
                            MainTabControl.SelectedIndex = 3;
                            SafeGuard.WPF.UI.MessageBoxSafeguard.Show(this, "Please Select A Camera First", MessageBoxButton.OK);
             
                        }
                        else
                        {
                            MainTabControl.SelectedIndex = 3;
                            _DisplayNotAuthorized();
                        }
                        _multi_ui.EnableLiveViewInterface();
                    }
                }
                else
                {
                    // Live view is disconnected, which also saves its layout, before the bookmark
                    // list is loaded.
                    DisconnectLive();
                    LoadBookmarks();
                }
            }
        }

        /// <summary>
        /// Ensures the server bookmark list is fetched once per single-site connection.
        /// NewConnectionRequested clears it, and LoadBookmarks forces it false on every multi-site
        /// load because the selected site can change.
        /// </summary>
        private bool _bookmarks_retreived_from_server = false;

        /// <summary>
        /// Fills the bookmark manager from the saved list under the selected site's signature, then
        /// fetches server bookmarks when the site has a server and they were not fetched yet. In
        /// multi-site mode the manager is cleared first, because each site keeps its own list.
        /// </summary>
        private void LoadBookmarks()
        {
            UILoginParameters lp = null;
            if (multisite)
            {
                int cam = _multi_ui.GetSelectedChannel();
                int key = _multi_ui.GetSiteKeyFromChannel(cam);
                lp = login_param_multisite[key];
                _bookmarks.Clear();
            }
            else
            {
                lp = _login_param;
            }
            object o;
            if (_settings.Get(General.GetSiteSignature(lp.ConnectionInfo, LocalSavedSettings.SettingCategory.Bookmarks), out o))
            {
                List<BookmarkDetails> ls = (List<BookmarkDetails>)o;
                foreach(BookmarkDetails b in ls)
                {
                    _bookmarks.AddBookmark(b, false);
                }
            }

            if (multisite)
            {
                _bookmarks_retreived_from_server = false; //need to IF it is server present, otherwise no point
            }
            if (!_bookmarks_retreived_from_server)
            {
                if (lp.ServerPresent())
                {
                    // The manager is pointed at the site's clip server before the asynchronous
                    // fetch adds server bookmarks into it. SaveBookmarks then runs, and its
                    // EndDate filter leaves server-side entries out of the local copy.
                    _bookmarks.ServerInfo = lp.ConnectionInfo.VideoClipServer;
                    SafeGuard.WPF.UI.AsynchronousGetServerBookmarks a = new AsynchronousGetServerBookmarks();
                    a.GetBookmarks(this, lp, _bookmarks);
                    _bookmarks_retreived_from_server = true;
                    SaveBookmarks();
                }
            }
        }
        /// <summary>
        /// Persists only local bookmarks, keyed by the selected site's signature, so LoadBookmarks
        /// reads back the same list. An empty result still overwrites the previously saved list.
        /// </summary>
        private void SaveBookmarks()
        {
            List<BookmarkDetails> ls = _bookmarks.GetBookmarks();
            List<BookmarkDetails> tosave = new List<BookmarkDetails>();
            foreach(BookmarkDetails dets in ls)
            {
                if (dets.EndDate.Year != 1900) //server side downloads are not saved, they remain in server copy
                {
                    tosave.Add(dets);
                }
            }

            UILoginParameters lp = null;
            if (multisite)
            {
                int cam = _multi_ui.GetSelectedChannel();
                int key = _multi_ui.GetSiteKeyFromChannel(cam);
                lp = login_param_multisite[key];
            }
            else
            {
                lp = _login_param;
            }
            _settings.Set(General.GetSiteSignature(lp.ConnectionInfo, LocalSavedSettings.SettingCategory.Bookmarks), tosave);
        }

        /// <summary>
        /// Shows a modal notice through ProgressSplash instead of a message box. The callback posts
        /// the text and returns false, and ShowDialog blocks until the splash closes.
        /// </summary>
        private void _DisplayNotAuthorized()
        {
            ProgressSplash.ProgressSplashInitArgs i = new ProgressSplash.ProgressSplashInitArgs(this, WindowStartupLocation.CenterOwner, "Access Error...", "User not Authorized");
            ProgressSplash p = new ProgressSplash();
            p.Callback = new ProgressSplash.ProgressSplashCallback(_DoDisplayNotAuthorized, new object(), i);
            p.ShowDialog();
        }

        /// <summary>
        /// The delegate's BeginInvoke posts the status text without waiting for the splash to
        /// display it.
        /// </summary>
        private bool _DoDisplayNotAuthorized(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate del_async)
        {
            //dont care about return values here, just waiting on a window to exit
            del_async.BeginInvoke("User Not Authorized", null, null);
            return false;
        }

        /// <summary>
        /// Same splash-as-message pattern as _DisplayNotAuthorized, with a prompt to choose a
        /// camera.
        /// </summary>
        private void _DisplaySelectACamera()
        {
            ProgressSplash.ProgressSplashInitArgs i = new ProgressSplash.ProgressSplashInitArgs(this, WindowStartupLocation.CenterOwner, "No Site Selected...", "Please Select A Camera.");
            ProgressSplash p = new ProgressSplash();
            p.Callback = new ProgressSplash.ProgressSplashCallback(_DoDisplaySelectACamera, new object(), i);
            p.ShowDialog();
        }

        private bool _DoDisplaySelectACamera(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate del_async)
        {
            //dont care about return values here, just waiting on a window to exit
            del_async.BeginInvoke("Please Select A Camera", null, null);
            return false;
        }



        #region DIVIS

        /// <summary>
        /// Shows a modal splash whose callback waits on a worker until Divis reports no connected
        /// channels. Divis.UnInitialize runs only after the splash returns, so it never runs while
        /// channels are still connected.
        /// </summary>
        private void UnInitializeDivis()
        {
            AsyncUnitializeDivisProgressInfo info = new AsyncUnitializeDivisProgressInfo();
            info.Divis = _divis;
            ProgressSplash.ProgressSplashInitArgs i = new ProgressSplash.ProgressSplashInitArgs(this, WindowStartupLocation.CenterOwner, "Disconnecting Please Wait...", "Disconnecting Channels");
            ProgressSplash p = new ProgressSplash();
            p.Callback = new ProgressSplash.ProgressSplashCallback(_DoUnitializeDivis, info, i);
            p.ShowDialog();
            _divis.UnInitialize();
        }


        /// <summary>
        /// State object handed through ProgressSplash to _DoUnitializeDivis.
        /// </summary>
        private class AsyncUnitializeDivisProgressInfo
        {
            public DivisHighLevelAPI Divis { get; set; }
        }

        /// <summary>
        /// Posts a status, then polls ChannelsStillConnected every 200 ms and returns true once it
        /// reports none. The loop ends only when that call returns false; the list of remaining
        /// channels is not used. Without a Divis instance it posts the error text and returns
        /// false.
        /// </summary>
        private bool _DoUnitializeDivis(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate del_async)
        {
            bool done = false;

            string status = "FATAL ERROR: 00012, Required Paramater Not Set.";
            AsyncUnitializeDivisProgressInfo info = (AsyncUnitializeDivisProgressInfo)state;
            if (info.Divis != null)
            {
                status = "Disconnecting channels...";
                //dont care about return values here, just waiting on a window to exit
                del_async.BeginInvoke(status, null, null);
                List<int> chlst;
                while (info.Divis.ChannelsStillConnected (out chlst) ) 
                {
                    Thread.Sleep(200);
                }
                
                status = "All channels disconnected.";
                //dont care about return values here, just waiting on a window to exit
                del_async.BeginInvoke(status, null, null);

                done = true;
            }
            else
            {
                //dont care about return values here, just waiting on a window to exit
                del_async.BeginInvoke(status, null, null);
            }

            return done;
        }

        #endregion DIVIS
        /// <summary>
        /// Runs on a thread-pool thread; _SwitchMode marshals itself to the dispatcher.
        /// </summary>
        private void _t_mode_start_cb(object state)
        {
            ModeChangedArgs mode = (ModeChangedArgs)state;
            _SwitchMode(mode);
        }

        /// <summary>
        /// Startup. Divis and the pane for the chosen mode are initialized, the search pane always,
        /// then the window connects. Single-site restores the last login, connects live (prompting
        /// unless autostarting), restores position and layout, hooks the pane events and saves the
        /// login. Multi-site reads the multi-site name from settings and connects it.
        /// </summary>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {

            _divis.DebugConsole = false;
            _divis.Initialize();

            //decide what type of startup we should do based on command line params
            SafeGuard.Utilities.Commandline args = new SafeGuard.Utilities.Commandline();
            // Only the presence of the argument matters; the multi-site name itself comes from the
            // "autostartmulti" settings entry.
            multisite = args.Arguments.ContainsKey("autostartmulti");

            if (!multisite)
            {
                // The multi-site tab is disabled so it cannot be selected in single-site mode; the
                // multi-site branch disables the live tab the same way.
                tabItemMultisite.IsEnabled = false;

                //FPS / Info display setup
                TextBoxFPS.Visibility = Visibility.Hidden; //we want to make it visible based on client prefs
                _live_ui.FPSDsplayControl = TextBoxFPS;

                _live_ui.Initialize(_divis);
            }
            else
            {
                tabItemLive.IsEnabled = false;
                _multi_ui.FPSDsplayControl = TextBoxFPS;
                _multi_ui.SelectedCameraDisplayControl = TextBoxConnectionInfo;
                _multi_ui.Initialize(_divis);
            }

            _search_ui.Initialize(_divis);

            // Stays true in multi-site mode, where it is not used.
            bool prompt = true;
            if (!multisite)
            {
                LoadLastLogin(out prompt);
                if (!prompt)
                {
                    // When autostarting, the saved connection is already known, so the window is
                    // placed before connecting.
                    _SetWindowPosition(General.GetSiteSignature(_login_param.ConnectionInfo));
                }

                //autostart directly connects to the last login done
                _live_ui.ConnectLive(_login_param, prompt, Keyboard.IsKeyDown(Key.A));//the key specifies wether to show all connections on a failed connect

                // After a prompted connect, the window is placed using _login_param's connection
                // info as it stands once ConnectLive returns.
                if (prompt)
                {
                    _SetWindowPosition(General.GetSiteSignature(_login_param.ConnectionInfo));
                }
                LoadLastLiveSetupForThisConnection("");
                // Handlers are attached only after the first connect and layout restore.
                _live_ui.NewConnectionRequested += _live_ui_NewConnectionRequested;
                _live_ui.SearchRequested += _live_ui_SearchRequested;
                _live_ui.PTZControlRequest += _live_ui_PTZControlRequest;
                _live_ui.ClientOptionsChanged += _live_ui_ClientOptionsChanged;

                // Subscribed only in single-site mode, where a failed search login sends the
                // window back to Live.
                _search_ui.UserLoginFailed += _search_ui_UserLoginFailed;

                // Saved after connecting, so the next start offers this login. LoadLastLogin
                // blanks the password unless Remember is set.
                SavelastLogin();
            }
            else
            {
                string multisite_name ="";
                object o;
                // A missing entry leaves the name empty, and _ConnectMultiSite then shows its
                // failure message and closes the window.
                if (_settings.Get("autostartmulti", out o))
                {
                    multisite_name = (string)o;
                }
                // The signature "multisite" + name gets "_" + category appended in
                // _SetWindowPosition, which matches the keys SavelastLiveSetupForThisConnection
                // writes in multi-site mode.
                _SetWindowPosition(KEY_SITESIGNATURE_MULTISITE + multisite_name);
                _ConnectMultiSite(multisite_name);
            }
            

        }

        /// <summary>
        /// Restores geometry only when a WindowLocation entry exists for the signature. State
        /// defaults to Normal. Normal applies the whole rectangle; Maximized sets Top and Left
        /// before the state, so the window maximizes from the saved origin. A saved Minimized state
        /// matches neither branch and leaves the geometry unchanged. Appearance flags are restored
        /// only inside the location check.
        /// </summary>
        private void _SetWindowPosition(string site_signature)
        {
            if (_settings.Exists(site_signature + "_"  + LocalSavedSettings.SettingCategory.WindowLocation.ToString()))
            {
                WindowState state = WindowState.Normal;
                object saved_state;
                if (_settings.Exists(site_signature + "_" + LocalSavedSettings.SettingCategory.WindowState.ToString()))
                {
                    if (_settings.Get(site_signature + "_" + LocalSavedSettings.SettingCategory.WindowState.ToString(), out saved_state))
                    {
                        state = (WindowState)saved_state;
                    }
                }

                object o;
                if (_settings.Get(site_signature + "_" + LocalSavedSettings.SettingCategory.WindowLocation.ToString(), out o))
                {
                    Rect screen_location = (Rect)o;
                    if (state == WindowState.Normal)
                    {
                        this.Top = screen_location.Top;
                        this.Left = screen_location.Left;
                        this.Height = screen_location.Height;
                        this.Width = screen_location.Width;

                    }
                    else if (state == WindowState.Maximized)
                    {
                        this.Top = screen_location.Top;
                        this.Left = screen_location.Left;
                        this.WindowState = state;
                    }

                    
                }

                if (_settings.Get(site_signature + "_" + LocalSavedSettings.SettingCategory.WindowAppearance.ToString(), out o))
                {
                    Hashtable appearance = (Hashtable)o;
                    // Each flag is read with a bool cast, so every saved appearance table must
                    // hold all three keys, as SavelastLiveSetupForThisConnection writes them.
                    _SetWindowBorderVisiblilty((bool)appearance[LocalSavedSettings.SettingCategoryWindowAppearance.BorderVisible.ToString()]);
                    _SetWindowTabsVisibility((bool)appearance[LocalSavedSettings.SettingCategoryWindowAppearance.TabsVisible.ToString()]);
                    _SetWindowToolbarVisibility((bool)appearance[LocalSavedSettings.SettingCategoryWindowAppearance.ToolbarVisible.ToString()]);
                }
            }
        }

        /// <summary>
        /// May be raised off the UI thread, in which case it re-posts itself through the
        /// dispatcher. The options are re-read from settings rather than taken from the event.
        /// </summary>
        private void _live_ui_ClientOptionsChanged(object sender, EventArgs e)
        {
            if (!this.CheckAccess()) //thread syncing
            {
                this.Dispatcher.BeginInvoke(new EventHandler<EventArgs>(_live_ui_ClientOptionsChanged), sender, e);
                return;
            }
            object o;
            if (_settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o))
            {
                ClientOptionsDataItem io = (ClientOptionsDataItem)o;
                DisplayConnectionInformation(io);
                

            }
        }

        /// <summary>
        /// Single-site mode applies the FPS flag and, when the serial number option is on, shows
        /// "serial [address]", or the address alone when no serial number is known. For serial S
        /// and address A the text is "S [A]". Multi-site mode applies only the FPS flag and clears
        /// the text, since the multi-site pane uses that box to display the selected camera.
        /// </summary>
        private void DisplayConnectionInformation( ClientOptionsDataItem options)
        {
            if (!multisite)
            {
                _live_ui.DisplayFPS = options.ShowFPS;
                

                if (options.ShowSerialNumber)
                {
                    TextBoxConnectionInfo.Visibility = Visibility.Visible;
                    if (string.IsNullOrEmpty(_login_param.ConnectionInfo.SerialNumber))
                    {
                        TextBoxConnectionInfo.Text = _login_param.ConnectionInfo.IPAddress;
                    }
                    else
                    {
                        TextBoxConnectionInfo.Text = _login_param.ConnectionInfo.SerialNumber + " [" + _login_param.ConnectionInfo.IPAddress + "]";
                    }
                }
                else
                {
                    TextBoxConnectionInfo.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                _multi_ui.DisplayFPS = options.ShowFPS;
                TextBoxConnectionInfo.Text = String.Empty;
            }
        }

        /// <summary>
        /// Opens the PTZ form for the requested camera unless the server denies PTZ. The right is
        /// checked on _login_param in both modes. Any previous form is closed first. The form is
        /// shown at zero opacity, moved so it sits horizontally centred just below the mouse, then
        /// made opaque, so it never appears at its default location.
        /// </summary>
        private void _live_ui_PTZControlRequest(object sender, SafeGuard.WPFClient.LiveViewUI.ContextMenuEventArgs e)
        {
            if(_login_param.ServerPresent() && !_login_param.AllowPTZ)
            {
                _DisplayNotAuthorized();
            }
            else
            {
                ClosePTZController();
                // The form gets an empty name list.
                _control_ptz = new FormPTZControl(e.CameraNumber, new List<string>());
                _control_ptz.DirectionChange += control_ptz_DirectionChange;
                _control_ptz.TopMost = true;
                _control_ptz.Opacity = 0;
                _control_ptz.Show();
                _control_ptz.Location = new System.Drawing.Point(System.Windows.Forms.Control.MousePosition.X - _control_ptz.Width / 2, System.Windows.Forms.Control.MousePosition.Y);
                _control_ptz.Opacity = 1;
           }
        }

        /// <summary>
        /// Closes the current PTZ form, if any, before a new one opens or a new connection starts.
        /// </summary>
        private void ClosePTZController()
        {
            if (_control_ptz != null)
            {
                _control_ptz.Close();
            }
        }

        /// <summary>
        /// The PTZ form currently open, if any.
        /// </summary>
        private FormPTZControl _control_ptz = null;

        /// <summary>
        /// The target is the camera or channel selected when each direction change arrives, not the
        /// camera number the form was opened with.
        /// </summary>
        private void control_ptz_DirectionChange(object sender, FormPTZControl.DirectionChangedEventArgs e)
        {
            int cam = 0;
            if (multisite)
            {
                cam = _multi_ui.GetSelectedChannel();
            }
            else
            {
                cam = _live_ui.GetSelectedCamera();
            }
            // Enable and Preset pass through unchanged from the form's event.
            _divis.SendPTZCommand(cam, ConvertToDivisPTZ(e.Direction), e.Enable, e.Preset);
        }

        /// <summary>
        /// Maps form directions to Divis commands one to one; PRESET1 and PRESET2 become PGMOne and
        /// PGMTwo. Any direction not listed maps to None.
        /// </summary>
        private DivisHighLevelAPI.PTZCommand ConvertToDivisPTZ(FormPTZControl.PTZDirection direction)
        {
            DivisHighLevelAPI.PTZCommand cmd = DivisHighLevelAPI.PTZCommand.None;
            switch(direction)
            {
                case FormPTZControl.PTZDirection.ZOOMOut:
                    cmd = DivisHighLevelAPI.PTZCommand.ZoomOut;
                    break;
                case FormPTZControl.PTZDirection.FOCUSNear:
                    cmd = DivisHighLevelAPI.PTZCommand.FocusNear;
                    break;
                case FormPTZControl.PTZDirection.FOCUSFar:
                    cmd = DivisHighLevelAPI.PTZCommand.FocusFar;
                    break;
                case FormPTZControl.PTZDirection.ROTATERight:
                    cmd = DivisHighLevelAPI.PTZCommand.Right;
                    break;
                case FormPTZControl.PTZDirection.ROTATELeft:
                    cmd = DivisHighLevelAPI.PTZCommand.Left;
                    break;
                case FormPTZControl.PTZDirection.ROTATEStop:
                    cmd = DivisHighLevelAPI.PTZCommand.Stop;
                    break;
                case FormPTZControl.PTZDirection.IRISClose:
                    cmd =DivisHighLevelAPI.PTZCommand.IrisClose;
                    break;
                case FormPTZControl.PTZDirection.TILTDown:
                    cmd = DivisHighLevelAPI.PTZCommand.Down;
                    break;
                case FormPTZControl.PTZDirection.TILTUp:
                    cmd = DivisHighLevelAPI.PTZCommand.Up;
                    break;
                case FormPTZControl.PTZDirection.ZOOMIn:
                    cmd = DivisHighLevelAPI.PTZCommand.ZoomIn;
                    break;
                case FormPTZControl.PTZDirection.IRISOpen:
                    cmd = DivisHighLevelAPI.PTZCommand.IrisOpen;
                    break;
                case FormPTZControl.PTZDirection.PRESET1:
                    cmd = DivisHighLevelAPI.PTZCommand.PGMOne;
                    break;
                case FormPTZControl.PTZDirection.PRESET2:
                    cmd = DivisHighLevelAPI.PTZCommand.PGMTwo;
                    break;


            }
            return cmd;
        }

        /// <summary>
        /// Selecting tab 0 already schedules a Live switch; this schedules another. The Live branch
        /// connects only when not connected, so the repeat does nothing more.
        /// </summary>
        private void _search_ui_UserLoginFailed(object state, EventArgs e)
        {
            MainTabControl.SelectedIndex = 0;
            ModeChangedArgs m = new ModeChangedArgs();
            m.Mode = InterfaceModes.Live;
            _SwitchModeAsync(m); //can get into a deadlock if not async, thread is waiting on itself to continue
        }

        /// <summary>
        /// Selecting the search tab raises SelectionChanged, and _SwitchModeAsync moves the
        /// remembered camera into the args. If the search tab is already selected no event fires,
        /// and the camera stays remembered until the next switch.
        /// </summary>
        private void _live_ui_SearchRequested(object sender, SafeGuard.WPFClient.LiveViewUI.ContextMenuEventArgs e)
        {
            //switch to the search tab, make sure its been selected
            _camera_to_select_on_search = e.CameraNumber;
            MainTabControl.SelectedIndex = 1;
        }

        /// <summary>
        /// Stores the whole login object. LoadLastLogin decides on reload whether the password
        /// survives.
        /// </summary>
        private void SavelastLogin()
        {
            _settings.Set(LocalSavedSettings.SettingCategory.LastLogin, _login_param);

        }

        /// <summary>
        /// Loads the saved login with authority reset, blanking the password unless Remember is
        /// set. An "autostart" argument with a saved autostart login replaces it and returns early
        /// with prompt false. Without the argument, the site name is cleared. With the argument but
        /// no saved autostart entry, the site name is kept and the prompt still shows.
        /// </summary>
        private void LoadLastLogin(out bool prompt)
        {
            prompt = true;
            object o;
            if (_settings.Get(LocalSavedSettings.SettingCategory.LastLogin, out o))
            {
                if (o != null)
                {
                    _login_param = (UILoginParameters)o;
                    _login_param.ResetAuthority();
                    if (!_login_param.Remember)
                    {
                        _login_param.ConnectionInfo.Password = string.Empty;
                    }
                }
            }

            //command line override, note that single app instance module is obeyed, hence if already running we dont want to load it again,
            //and one shot module wont be able to open any new windows anyway
            //we are assuming app crashed, or we can prompt that it seems to be already running.
            SafeGuard.Utilities.Commandline args = new SafeGuard.Utilities.Commandline();
            if (args.Arguments.ContainsKey("autostart"))
            {
                if (_settings.Get("autostart", out o))
                {
                    if (o != null)
                    {
                        _login_param = (UILoginParameters)o;
                        _login_param.ResetAuthority();
                        prompt = false; //we want to skip this window and go straight to autoconnect
                        return;
                    }
                }
            }
            else
            {
                _login_param.ConnectionInfo.SiteName = string.Empty;//this is the only attribute this user will have had, blowing away any saved settings so they wont show by default.
            }

        }

        /// <summary>
        /// Restores the grid for a connection: camera per position (identity over _maximum_cameras
        /// positions when none is saved), selected camera (default 0), split (default "4") and
        /// client display options. The multi-site keys use the name passed in, so they match what
        /// SavelastLiveSetupForThisConnection wrote under _multi_ui.MultiSiteName.
        /// </summary>
        private void LoadLastLiveSetupForThisConnection(string multisitename)
        {
            object o;
            string sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.ScreenPositions);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + multisitename + "_" + LocalSavedSettings.SettingCategory.ScreenPositions.ToString();
            }
            if (_settings.Get(sig, out o))
            {
                // Position i gets camarray[i]; a saved array shorter than the grid leaves the
                // remaining positions as they are.
                int[] camarray = (int[])o;
                for (int i = 0; i < camarray.Length; i++)
                {
                    if (multisite)
                    {
                        _multi_ui.SetCameraNumberAtPosition(i, camarray[i]);
                    }
                    else
                    {
                        _live_ui.SetCameraNumberAtPosition(i, camarray[i]);
                    }
                    
                }
            }
            else
            {
                for (int i = 0; i < _maximum_cameras; i++)
                {
                    if (multisite)
                    {
                        _multi_ui.SetCameraNumberAtPosition(i, i);
                    }
                    else
                    {
                        _live_ui.SetCameraNumberAtPosition(i, i);
                    }
                }
            }

            object nSelectedCamera;
            int selectedCamera = 0;
            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.SelectedCamera);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + multisitename + "_" + LocalSavedSettings.SettingCategory.SelectedCamera.ToString();
            }
            if (_settings.Get(sig, out nSelectedCamera))
            {
                selectedCamera = (int)nSelectedCamera;
            }

            string split = "4";
            sig = General.GetSiteSignature(_login_param.ConnectionInfo, LocalSavedSettings.SettingCategory.ScreenSplit);
            if (multisite)
            {
                sig = KEY_SITESIGNATURE_MULTISITE + multisitename + "_" + LocalSavedSettings.SettingCategory.ScreenSplit.ToString();
            }
            // The same object variable is reused to read the split string.
            if (_settings.Get(sig, out nSelectedCamera))
            {
                split = (string)nSelectedCamera;
            }
            // Only a single-camera split passes true to SelectCamera; every other split uses the
            // one-argument overload.
            if (split == "1")
            {
                if (multisite)
                {
                    _multi_ui.SetSplit(split);
                    _multi_ui.SelectCamera(selectedCamera, true);
                }
                else
                {
                    _live_ui.SetSplit(split);
                    _live_ui.SelectCamera(selectedCamera, true);
                }

            }
            else
            {
                if (multisite)
                {
                    _multi_ui.SetSplit(split);
                    _multi_ui.SelectCamera(selectedCamera); 
                }
                else
                {
                    _live_ui.SetSplit(split);
                    _live_ui.SelectCamera(selectedCamera); 
                }
                               
            }

            if (_settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o))
            {
                // The exact type check keeps a stored value of another type from reaching the
                // cast.
                if (o.GetType() == typeof(ClientOptionsDataItem))
                {
                    ClientOptionsDataItem io = (ClientOptionsDataItem)o;
                    DisplayConnectionInformation(io);
                }
            }
            
        }

        /// <summary>
        /// Starts over with a new connection. Any PTZ form is closed and the user is optionally
        /// asked to confirm. Bookmarks and the server-fetch flag are cleared so the new site's list
        /// loads fresh. Single-site disconnects (saving the old connection's layout under its own
        /// signature), prompts for a login, restores the new connection's layout and saves the
        /// login. Multi-site asks again and reconnects the same multi-site.
        /// </summary>
        private void _live_ui_NewConnectionRequested(object sender, SafeGuard.WPFClient.LiveViewUI.NewConnectionRequestedEventArgs e)
        {
            bool proceed = true;
            ClosePTZController();
            if (e.Prompt)
            {
                proceed = (SafeGuard.WPF.UI.MessageBoxSafeguard.Show(this, "Start A New Connection ?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            }
            

            if (proceed)
            {
                _bookmarks.Clear(); 
                _bookmarks_retreived_from_server = false;
                if (!multisite)
                {
                    _live_ui.DisableLiveViewInterface();
                    DisconnectLive();

                    // Authority is reset before ConnectLive, so rights from the previous login are
                    // not kept for the new one.
                    _login_param.ResetAuthority();
                    _live_ui.ConnectLive(_login_param, true, false);

                    LoadLastLiveSetupForThisConnection("");

                    SavelastLogin();
                }
                else
                {
                    if (SafeGuard.WPF.UI.MessageBoxSafeguard.Show(this, "Reset The Multi-Site Connection ?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        _multi_ui.DisableLiveViewInterface();
                        DisconnectLive();
                        // _ConnectMultiSite already restores the saved layout when it succeeds;
                        // the next line restores it a second time.
                        _ConnectMultiSite(_multi_ui.MultiSiteName);
                        LoadLastLiveSetupForThisConnection(_multi_ui.MultiSiteName);

                    }
                }
            }
           
        }

        #region search mode stuff

        /// <summary>
        /// Forward play; the search pane runs playback on its own.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            _search_ui.ForwardPlayButtonClicked();
        }

        /// <summary>
        /// Stops playback in the search pane.
        /// </summary>
        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            _search_ui.StopButtonClicked();
        }

        /// <summary>
        /// Reverse play in the search pane.
        /// </summary>
        private void button2_Click_1(object sender, RoutedEventArgs e)
        {
            _search_ui.ReversePlayButtonClicked();
        }

        /// <summary>
        /// Steps the search image back by one frame.
        /// </summary>
        private void buttonBackOne_Click(object sender, RoutedEventArgs e)
        {
            _search_ui.BackOneFrameButtonClicked();
        }

        /// <summary>
        /// Steps the search image forward by one frame.
        /// </summary>
        private void buttonForwardOne_Click(object sender, RoutedEventArgs e)
        {
            _search_ui.ForwardOneFrameButtonClicked();
        }

        #endregion

        /// <summary>
        /// Forwarded so the bookmark manager handles presses on list item buttons.
        /// </summary>
        private void btnItem_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            _bookmarks.DoElementMouseButtonDown(sender, e);
        }

        /// <summary>
        /// Shared handler for the buttons in a bookmark item, told apart by Name. "GetClip" on a
        /// clip (start differs from end) checks for a running server job, offers to copy the
        /// bookmark or continue, then asks about delayed processing. "CustomLayout" edits the
        /// clip's own layout and stops there. Otherwise the default layout, file name template and
        /// concurrency are applied, the click is passed to the manager, the debug flags are cleared
        /// and the list is saved.
        /// </summary>
        private void btnGetClick_Clicked(object sender, RoutedEventArgs e)
        {
            UILoginParameters lp = _login_param;
            if (multisite)
            {
                int cam = _multi_ui.GetSelectedChannel();
                int key = _multi_ui.GetSiteKeyFromChannel(cam);
                lp = login_param_multisite[key];
              
            }
            BookmarkDetails dets = ((Button)sender).DataContext as BookmarkDetails;
            // The bookmark gets the connection info of the selected channel's site before any
            // check or download.
            dets.ConnectionInformation = lp.ConnectionInfo;

            //Notes downloads : if bookmark is in progress, give the option to show the progress, if its done give the option to make a new copy
            BookmarkDetails backup_bookmark = null;
            bool abort = false;
            // Start equal to end means a snapshot, so only clips reach the progress check and the
            // copy prompt.
            if (((Button)sender).Name == "GetClip" && dets.StartDate != dets.EndDate) //only clips have notes and status :vs snapshots
            {
                SafeGuard.WPF.UI.AsynchronousProgressExists progress_check = new AsynchronousProgressExists();
                bool running = progress_check.ProgressExists(this, lp.ConnectionInfo.VideoClipServer, dets);
                if (running)
                {
                    WindowClipOption w = new WindowClipOption();
                    w.Owner = this;
                    w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    if (w.ShowDialog().Value)
                    {
                        if (w.CreateNewBookmark)
                        {
                            SafeGuard.Utilities.XML.Binary.Serialize ser = new SafeGuard.Utilities.XML.Binary.Serialize();
                            // The copy is deep-cloned, then given a new ID and the default video
                            // file name, so it is tracked and written separately from the running
                            // original.
                            backup_bookmark = (BookmarkDetails)ser.CloneObject(dets);
                            backup_bookmark.CreateNewID();
                            backup_bookmark.BuildParameters.OutputFilename = backup_bookmark.GetDefaulVideoFileName();
                            // Notes "gate" become "[Copy Of], gate".
                            backup_bookmark.Notes = "[Copy Of], " + backup_bookmark.Notes;
                            backup_bookmark.BuildParameters.EnableLogging = w.DEBUGEnableLogging;
                            backup_bookmark.BuildParameters.ShowInterface = w.DEBUGShowInterface;
                          
                            _bookmarks.AddBookmark(backup_bookmark, false);
                            ((Button)sender).DataContext = backup_bookmark;
                        }
                        else
                        {
                            ((Button)sender).DataContext = dets; //proceed with the download
                        }
                    }
                    else
                    {
                        // Cancelling the option dialog sets abort, which skips the delay prompt
                        // and the download below.
                        abort = true;
                    }
                }

                if (!abort)
                {
                    BookmarkDetails nd = (BookmarkDetails)((Button)sender).DataContext;
                    ClientOptionsDataItem clientoptions = null;
                    object o;
                    bool clientdelay = false;
                    if (_settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o))
                    {
                        clientoptions = (ClientOptionsDataItem)o;
                    }
                    clientdelay = clientoptions != null ? clientoptions.DelayedDownloads : false;
                    // The delay prompt acts on the bookmark now bound to the button, either the
                    // copy or the original.
                    _bookmarks.PromptForBookmarkProcessingDelay(clientdelay, ref nd);
                }
                
            }

            // CustomLayout sets abort, so editing a layout never starts a download in the same
            // click.
            if (((Button)sender).Name == "CustomLayout" && dets.StartDate != dets.EndDate)
            {
                abort = true;
                AssignIndividualCustomLayout(ref dets);
            }

            if (!abort)
            {
                object o;
                if (_settings.Get(LocalSavedSettings.SettingCategory.ClipLayout, out o))
                {
                    ImageLayoutParameters layout = (ImageLayoutParameters)o;
                    // The default ClipLayout goes to the copy when one exists, otherwise to the
                    // original, and never overrides a custom layout.
                    if (backup_bookmark == null)
                    {
                        if (!dets.HasCustomLayout())
                        {
                            dets.SetImageLayoutParameters(layout);
                        }
                    }
                    else
                    {
                        if (!backup_bookmark.HasCustomLayout())
                        {
                            backup_bookmark.SetImageLayoutParameters(layout);
                        }
                    }
                }

                //needs to be here since caller of bookmarks module doesnt have access to _login_param
                _bookmarks.ServerPresent = lp.ServerPresent();

                // The saved template, a list of string arrays, is expanded per bookmark, and
                // invalid file name characters are removed from the result.
                if (_settings.Exists(LocalSavedSettings.SettingCategory.CustomizedClipFilename))
                {
                    if (_settings.Get(LocalSavedSettings.SettingCategory.CustomizedClipFilename, out o))
                    {
                        SafeGuard.WPF.UI.ClipOutput.SubstitutionHandler subst_handler = new SafeGuard.WPF.UI.ClipOutput.SubstitutionHandler();
                        if (backup_bookmark != null)
                        {
                            // Each bookmark's name is substituted from its own fields, so a copy
                            // does not take the running original's output file.
                            backup_bookmark.BuildParameters.OutputFilename = SafeGuard.Utilities.File.FileTools.RemoveInvalidFileNameChars(subst_handler.DoSubstitutions((List<string[]>)o, backup_bookmark));
                        }
                        if (dets != null)
                        {
                            dets.BuildParameters.OutputFilename = SafeGuard.Utilities.File.FileTools.RemoveInvalidFileNameChars(subst_handler.DoSubstitutions((List<string[]>)o, dets));
                        }
                    }
                }

                // Each bookmark about to be processed gets the concurrent-download setting from
                // client options.
                if (_settings.Exists(LocalSavedSettings.SettingCategory.ClientOptions))
                {
                    if (_settings.Get(LocalSavedSettings.SettingCategory.ClientOptions, out o))
                    {
                        ClientOptionsDataItem clientoptions = (ClientOptionsDataItem)o;
                        if (backup_bookmark != null)
                        {
                            backup_bookmark.SetDownloadConcurrent(clientoptions.ConcurrentDownloads);
                        }
                        if (dets != null)
                        {
                            dets.SetDownloadConcurrent(clientoptions.ConcurrentDownloads);
                        }
                    }
                }
                // The manager works from the button, whose DataContext may now be the copy instead
                // of dets.
                _bookmarks.DoButtonClicked(sender, e);

                // Debug logging and interface flags are cleared after hand-off and before
                // SaveBookmarks, so they are not persisted.
                if (dets != null)
                {
                    dets.BuildParameters.EnableLogging = false;
                    dets.BuildParameters.ShowInterface = false;
                }
                if (backup_bookmark != null)
                {
                    backup_bookmark.BuildParameters.EnableLogging = false;
                    backup_bookmark.BuildParameters.ShowInterface = false;
                }
                SaveBookmarks();
            }
        }

        /// <summary>
        /// Edits the clip's own layout on a deep clone in the still-image editor. Only OK copies
        /// the layout and skip-frames back into the original and marks it as using a custom layout;
        /// cancelling leaves the original untouched.
        /// </summary>
        private void AssignIndividualCustomLayout(ref BookmarkDetails bookmark_original)
        {
            BookmarkDetails bookmark_copy = null;
            if (bookmark_original != null)
            {
                SafeGuard.Utilities.XML.Binary.Serialize ser = new SafeGuard.Utilities.XML.Binary.Serialize();
                bookmark_copy = (BookmarkDetails)ser.CloneObject(bookmark_original);
            }

            if (bookmark_copy == null)
            {
                bookmark_copy = new BookmarkDetails();
                bookmark_copy.Snapshot = _live_ui.GetArchivedSnapshot();
            }

            object o;
            // The default ClipLayout, or a fresh one, is used only when the clone has no layout of
            // its own.
            if (bookmark_copy.GetImageLayoutParameters() == null)
            {
                if (_settings.Get(LocalSavedSettings.SettingCategory.ClipLayout, out o))
                {
                    ImageLayoutParameters layout = (ImageLayoutParameters)o;
                    bookmark_copy.SetImageLayoutParameters(layout);
                }
                else
                {
                    bookmark_copy.SetImageLayoutParameters(new ImageLayoutParameters());
                }
            }
           

            WindowStillImage w = new WindowStillImage();
            w.Owner = this;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Bookmark = bookmark_copy;
            // The editor uses _login_param's connection info in both modes.
            w.Bookmark.ConnectionInformation = _login_param.ConnectionInfo;
            w.ShowSaveAsDialog = false;
            if (w.ShowDialog().Value)
            {
                bookmark_original.SetImageLayoutParameters(bookmark_copy.GetImageLayoutParameters());
                bookmark_original.SetSkipFrames(bookmark_copy.GetSkipFrames());
                bookmark_original.SetUseCustomLayout(true);
            }
        }

        #region software stuff

        /// <summary>
        /// Opens the link's absolute URI in a new process via ProcessStartInfo and marks the
        /// navigation handled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            string uriToLaunch = e.Uri.AbsoluteUri;
            ProcessStartInfo startInfo = new ProcessStartInfo(uriToLaunch);
            Process.Start(startInfo);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the configuration menu of whichever live pane the startup mode uses.
        /// </summary>
        private void btnSetup_Click(object sender, RoutedEventArgs e)
        {
            if (multisite)
            {
                _multi_ui.ShowConfigurationMenu();
            }
            else
            {
                if (_live_ui != null)
                {
                    _live_ui.ShowConfigurationMenu();
                }
            }
        }

        #endregion

        #region zoom control region

        /// <summary>
        /// Anchors for zoom recentering in grid3 coordinates. The center anchor is set on each
        /// slider change, the mouse anchor on each wheel zoom (consumed once), and the drag point
        /// while the left button is down.
        /// </summary>
        private Point? lastCenterPositionOnTarget;
        private Point? lastMousePositionOnTarget;
        private Point? lastDragPoint;

        /// <summary>
        /// Pans by the pointer's movement since the last event. Moving right 10 px lowers the
        /// horizontal offset by 10, so the image follows the pointer.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_search_ui.IsConnected())
            {
                if (lastDragPoint.HasValue)
                {
                    Point posNow = e.GetPosition(scrollViewer);

                    double dX = posNow.X - lastDragPoint.Value.X;
                    double dY = posNow.Y - lastDragPoint.Value.Y;

                    lastDragPoint = posNow;

                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - dX);
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - dY);
                }
            }
        }
        /// <summary>
        /// A drag starts only inside the viewport, not over the scroll bars. Capturing the mouse
        /// keeps move and release events arriving after the pointer leaves the viewer.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_search_ui.IsConnected())
            {
                Point pos = e.GetPosition(scrollViewer);

                if (pos.X <= scrollViewer.ViewportWidth && pos.Y < scrollViewer.ViewportHeight) //make sure we're not in the scroll bars
                {
                    scrollViewer.Cursor = Cursors.SizeAll;
                    lastDragPoint = pos;
                    Mouse.Capture(scrollViewer);
                }
            }
        }
        /// <summary>
        /// Records the pointer position on grid3 so the scroll handler keeps that point under the
        /// pointer. Each notch changes zoom by a fixed 0.25 regardless of Delta's size. Marking the
        /// event handled stops the viewer from scrolling.
        /// </summary>
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_search_ui.IsConnected())
            {

                lastMousePositionOnTarget = Mouse.GetPosition(grid3);

                if (e.Delta > 0)
                {
                    //fixed steps reduce flickering and icon loss on some graphics cards
                    slider.Value += .25;
                }
                if (e.Delta < 0)
                {
                    //fixed steps reduce flickering and icon loss on some graphics cards
                    slider.Value -= .25;
                }
                e.Handled = true;
            }
        }
        /// <summary>
        /// Ends a drag: restores the cursor, releases capture and clears the drag point so
        /// OnMouseMove stops panning.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_search_ui.IsConnected())
            {
                scrollViewer.Cursor = Cursors.Arrow;
                scrollViewer.ReleaseMouseCapture();
                lastDragPoint = null;
            }
        }

        /// <summary>
        /// Applies the slider value as both scale factors, then records the viewport center on
        /// grid3 as the fallback anchor for OnScrollViewerScrollChanged.
        /// </summary>
        private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_search_ui.IsConnected())
            {
                //workaround for the Image control having big issues with icons when they XY goes below 0. so its transform is not touched after the initial load,
                //we use scale transform on our zoom instead,
                //need to make sure this fires AFTER the image is present in the window, or it wont work
                scaleTransform.ScaleX = e.NewValue;
                scaleTransform.ScaleY = e.NewValue;

                Point centerOfViewport = new Point(scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2);
                lastCenterPositionOnTarget = scrollViewer.TranslatePoint(centerOfViewport, grid3);
            }
        }

        /// <summary>
        /// After zoom changes the extent, the offsets are shifted so the anchor stays put: the
        /// pointer from a wheel zoom, otherwise the viewport center. The anchor's drift in grid3
        /// units times extent/ActualWidth gives pixels. With extent 1600 and width 800 the factor
        /// is 2, so a 50-unit drift left raises the offset by 100. A zero-size grid gives 0/0, NaN,
        /// and the update is skipped.
        /// </summary>
        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_search_ui.IsConnected())
            {


                if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
                {
                    Point? targetBefore = null;
                    Point? targetNow = null;

                    if (!lastMousePositionOnTarget.HasValue)
                    {
                        if (lastCenterPositionOnTarget.HasValue)
                        {
                            var centerOfViewport = new Point(scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2);
                            Point centerOfTargetNow = scrollViewer.TranslatePoint(centerOfViewport, grid3);

                            targetBefore = lastCenterPositionOnTarget;
                            targetNow = centerOfTargetNow;
                        }
                    }
                    else
                    {
                        targetBefore = lastMousePositionOnTarget;
                        targetNow = Mouse.GetPosition(grid3);

                        // The mouse anchor applies to one extent change only; later changes from
                        // the slider fall back to the center.
                        lastMousePositionOnTarget = null;
                    }


                    if (targetBefore.HasValue)
                    {
                        double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                        double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                        double multiplicatorX = e.ExtentWidth / grid3.ActualWidth;
                        double multiplicatorY = e.ExtentHeight / grid3.ActualHeight;

                        double newOffsetX = scrollViewer.HorizontalOffset - dXInTargetPixels * multiplicatorX;
                        double newOffsetY = scrollViewer.VerticalOffset - dYInTargetPixels * multiplicatorY;

                        if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                        {
                            return;
                        }

                        scrollViewer.ScrollToHorizontalOffset(newOffsetX);
                        scrollViewer.ScrollToVerticalOffset(newOffsetY);
                    }
                }
            }

        }

        #endregion zoom control region

        #region Exit Handler
        /// <summary>
        /// Asks how to leave search: null does nothing, true closes the window, and false returns
        /// to the live tab of the current mode, whose switch reconnects live view.
        /// </summary>
        private void btnSearchExit_Click(object sender, RoutedEventArgs e)
        {
            SafeGuard.WPFClient.WindowSearchExit w = new SafeGuard.WPFClient.WindowSearchExit();
            w.Owner = this;
            w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            w.ShowDialog();
            bool? selection = w.Selection;
            if (selection.HasValue)
            {
                if (selection.Value)
                {
                    this.Close();
                }
                else
                {
                    if (multisite)
                    {
                        MainTabControl.SelectedIndex = 3; 
                    }
                    else
                    {
                        MainTabControl.SelectedIndex = 0; 
                    }
                }
            }

        }
        #endregion

    }
}

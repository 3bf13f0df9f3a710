/*
 * Drives the playback tab of a DVR client. Connect and go-to requests are packed into a
 * SearchRequest and run through a modal ProgressSplash worker. The results come back on the UI
 * thread, where they fill the camera picker and show the found frame. Every frame goes through
 * _ShowImage, which updates the shared state: current time, loaded day and month, and minute
 * flags. It then redraws the hour chart from that state and stamps a bookmark. The calendar, chart
 * clicks, picker and playback timer all seek relative to _current_time. Each therefore needs a
 * connection and a selected camera, which _connected and _camera > -1 guard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SafeGuard.Server.Divis;
using SafeGuard.WPF.UI;
using SafeGuard.WPF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// The search (playback) tab: a camera picker, the calendar of recorded days, a 24-hour chart
    /// of recorded minutes and the playback controls. Every frame shown is also put on
    /// ImageDisplayControl.Tag as a BookmarkDetails, which the bookmark button reads.
    /// Everything except the connect and go-to work runs on the UI thread.
    /// </summary>
    public class SearchUI
    {
        #region Private Data Members
        /// <summary>
        /// State handed to the ProgressSplash workers; Data is a field so it can be an out argument.
        /// </summary>
        private class SearchRequest
        {
            public UILoginParameters Login;
            /// <summary>
            /// A negative Site means the site has not been added yet; _DoConnectAsync then adds it
            /// and writes the new index back here.
            /// </summary>
            public int Site;
            public int Camera;
            public DateTime Time;
            /// <summary>
            /// Filled by the worker so that ConnectSearch can tell a refused login apart from other
            /// failures once the dialog closes.
            /// </summary>
            public DivisHighLevelAPI.ConnectionStateInfo Result;
            public DivisHighLevelAPI.DivisImageData Data;
        }

        /// <summary>
        /// Width of the hour chart bitmap and the length expected of _minutes, one entry per minute
        /// of a day.
        /// </summary>
        private const int MINUTES_PER_DAY = 1440;

        private DivisHighLevelAPI _divis;
        private UILoginParameters _login_param;
        private bool _connected = false;
        /// <summary>
        /// Stays -1 until a connect succeeds; it is passed to every DivisHighLevelAPI call.
        /// </summary>
        private int _site = -1;
        /// <summary>
        /// -1 means no camera is selected, and every seek and play path checks for this before
        /// touching the API.
        /// </summary>
        private int _camera = -1;
        private string[] _camera_names = new string[0];
        /// <summary>
        /// MinValue means no frame has been shown yet, so _SelectCamera falls back to the camera's
        /// newest image instead of seeking at this time.
        /// </summary>
        private DateTime _current_time = DateTime.MinValue;
        /// <summary>
        /// The day whose minute flags are in _minutes. Resetting it to MinValue makes the next
        /// _ShowImage reload the day, because no real frame date equals MinValue.
        /// </summary>
        private DateTime _day = DateTime.MinValue;
        /// <summary>
        /// First day of the month loaded into the calendar. MinValue forces _LoadDay to reload the
        /// month.
        /// </summary>
        private DateTime _month = DateTime.MinValue;
        /// <summary>
        /// One flag per minute of _day, or null when the day could not be read. A null array draws
        /// an all-grey chart and makes _IsRecorded false.
        /// </summary>
        private bool[] _minutes;
        private CalendarExtender _calendar_ext;
        private ListBox _camera_list;
        private Image _chart_image;
        private DispatcherTimer _play_timer = new DispatcherTimer();
        private DivisHighLevelAPI.SearchDirection _play_direction;
        /// <summary>
        /// Set while the code changes the picker's selection itself, so
        /// _camera_list_SelectionChanged does not start a second camera switch.
        /// </summary>
        private bool _filling_camera_list = false;
        #endregion

        #region Properties
        public BasicCalendar Calendar { private get; set; }
        public Label CameraNameDisplayLabel { private get; set; }
        public Label DateDisplayLabel { private get; set; }
        public Label TimeDisplayLabel { private get; set; }
        public Label SpeedDisplayLabel { private get; set; }
        public Label AutoAdvancePleaseWaitLabel { private get; set; }
        public Image ImageDisplayControl { private get; set; }
        public Window MainWindow { private get; set; }
        public Grid SearchParentGrid { private get; set; }
        public Grid TimeChartParentGrid { private get; set; }
        public Slider SpeedControlSlider { private get; set; }
        /// <summary>
        /// Caps how many camera names become picker entries; the constructor sets it to 32.
        /// </summary>
        public int MaximumCameras { private get; set; }
        /// <summary>
        /// When set, SaveStillImage renders this element (the zoomed view) instead of the frame.
        /// </summary>
        public FrameworkElement ZoomUIElement { private get; set; }
        /// <summary>
        /// Picker thumbnails, indexed like the camera names.
        /// </summary>
        public BitmapSource[] LiveImageSnapShots { private get; set; }
        /// <summary>
        /// Multi-site: the names only hold the site's cameras, the others are null and not listed.
        /// Camera numbers are the site's DVR camera numbers in both modes.
        /// </summary>
        public bool MultiSite { private get; set; }

        /// <summary>
        /// Raised after a search connect was refused for a bad user name or password.
        /// </summary>
        public event EventHandler<EventArgs> UserLoginFailed;
        #endregion

        public SearchUI()
        {
            // Default cap, which the caller can override before Initialize.
            MaximumCameras = 32;
        }

        #region Initialization
        /// <summary>
        /// Builds the camera picker in column 0 of SearchParentGrid, the hour chart and the
        /// calendar extender, and sets up the speed slider. Call once, after the properties.
        /// </summary>
        public void Initialize(DivisHighLevelAPI divis)
        {
            // Kept for the connect, seek and recorded-data calls; it must be set before any of
            // them run.
            _divis = divis;

            // The existing content keeps row 0; the picker takes the rest of column 0.
            SearchParentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            SearchParentGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            // Children outside column 0 now span both new rows, so only column 0 loses room to the
            // picker.
            foreach (UIElement child in SearchParentGrid.Children)
            {
                if (Grid.GetColumn(child) != 0)
                {
                    Grid.SetRowSpan(child, 2);
                }
            }
            _camera_list = new ListBox();
            _camera_list.Margin = new Thickness(2);
            // Selection events pass through _filling_camera_list, so a refill of the list does not
            // switch cameras.
            _camera_list.SelectionChanged += new SelectionChangedEventHandler(_camera_list_SelectionChanged);
            Grid.SetRow(_camera_list, 1);
            Grid.SetColumn(_camera_list, 0);
            SearchParentGrid.Children.Add(_camera_list);

            // Hour chart: one bitmap pixel per minute, stretched over 24 columns of hour labels.
            TimeChartParentGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            TimeChartParentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            for (int hour = 0; hour < 24; hour++)
            {
                TimeChartParentGrid.ColumnDefinitions.Add(new ColumnDefinition());
                TextBlock text = new TextBlock() { Text = hour.ToString("00"), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Left };
                Grid.SetRow(text, 1);
                Grid.SetColumn(text, hour);
                TimeChartParentGrid.Children.Add(text);
            }
            _chart_image = new Image() { Stretch = Stretch.Fill, Margin = new Thickness(0, 4, 0, 2), Cursor = Cursors.Hand };
            // Nearest-neighbour scaling keeps each minute a hard-edged stripe when the 1440-pixel
            // bitmap is stretched.
            RenderOptions.SetBitmapScalingMode(_chart_image, BitmapScalingMode.NearestNeighbor);
            _chart_image.MouseLeftButtonDown += new MouseButtonEventHandler(_chart_image_MouseLeftButtonDown);
            Grid.SetColumnSpan(_chart_image, 24);
            TimeChartParentGrid.Children.Add(_chart_image);
            // Draws the empty chart, all grey with no marker because nothing is connected yet.
            _DrawChart();

            _calendar_ext = new CalendarExtender(Calendar.InnerCalendar, Calendar.PreviousButton, Calendar.NextButton);
            _calendar_ext.DateSelected += new CalendarExtender.DateSelectionChangedDelegate(_calendar_ext_DateSelected);
            _calendar_ext.MonthChanged += new CalendarExtender.DateSelectionChangedDelegate(_calendar_ext_MonthChanged);
            _calendar_ext.DateWithNoDataSelected += new CalendarExtender.DateSelectionChangedDelegate(_calendar_ext_DateWithNoDataSelected);

            SpeedControlSlider.Minimum = 1;
            SpeedControlSlider.Maximum = 8;
            SpeedControlSlider.TickFrequency = 1;
            SpeedControlSlider.IsSnapToTickEnabled = true;
            SpeedControlSlider.Value = 1;
            SpeedControlSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(SpeedControlSlider_ValueChanged);
            // Sets the timer interval and speed label from the slider's starting value of 1.
            _SetSpeed();

            AutoAdvancePleaseWaitLabel.Content = "Please wait, searching for the next recording...";
            // The label is only shown by the play timer while it waits to seek across a gap.
            AutoAdvancePleaseWaitLabel.Visibility = Visibility.Collapsed;

            _play_timer.Tick += new EventHandler(_play_timer_Tick);
        }
        #endregion

        #region Connection
        public bool IsConnected()
        {
            return _connected;
        }

        /// <summary>
        /// Opens the playback connection (adding the site first if it has no index yet), fills the
        /// picker, selects <paramref name="camera"/> and shows its newest image. A bad login raises
        /// UserLoginFailed; any failure returns false after a message. <paramref name="prompt"/> is
        /// not used: the login is always the one given.
        /// </summary>
        public bool ConnectSearch(UILoginParameters login_param, string[] camera_names, List<int> inactive_cameras, int camera, bool prompt)
        {
            SearchRequest request = new SearchRequest() { Login = login_param, Site = login_param.SiteIndex };
            // The ProgressSplash runs _DoConnectAsync with the request as state; the dialog result
            // is the callback's return value.
            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Search] Please Wait, Connecting...", "Connecting to " + General.GetSiteSignature(login_param.ConnectionInfo));
            bool result = new ProgressSplash()
            {
                Callback = new ProgressSplash.ProgressSplashCallback(_DoConnectAsync, request, args)
            }.ShowDialog().Value;
            // Copied back even on failure, so a site added during a failed attempt is reused on
            // the next try instead of being added again.
            login_param.SiteIndex = request.Site;
            if (!result)
            {
                if (request.Result == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LOGIN_INVALID && UserLoginFailed != null)
                {
                    UserLoginFailed(this, EventArgs.Empty);
                }
                return false;
            }

            _login_param = login_param;
            _site = request.Site;
            _connected = true;
            // A null name array leaves the picker empty and connects with no camera selected.
            _camera_names = camera_names ?? new string[0];

            // Fill the picker, skipping inactive cameras and, in multi-site, the site's unused ones.
            _filling_camera_list = true;
            _camera_list.Items.Clear();
            ListBoxItem select = null;
            // At most MaximumCameras entries are built. Each keeps its zero-based camera number in
            // Tag, and the label shows it one-based, e.g. index 0 shows as "1 Lobby".
            for (int i = 0; i < Math.Min(_camera_names.Length, MaximumCameras); i++)
            {
                if ((inactive_cameras != null && inactive_cameras.Contains(i)) || (MultiSite && _camera_names[i] == null))
                {
                    continue;
                }
                StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal };
                // A thumbnail is added only if the snapshot array is long enough and has an image
                // at this index; otherwise the entry is text only.
                if (LiveImageSnapShots != null && i < LiveImageSnapShots.Length && LiveImageSnapShots[i] != null)
                {
                    panel.Children.Add(new Image() { Source = LiveImageSnapShots[i], Width = 60, Height = 45, Margin = new Thickness(0, 0, 4, 0) });
                }
                panel.Children.Add(new TextBlock() { Text = (i + 1).ToString() + " " + _camera_names[i], VerticalAlignment = VerticalAlignment.Center });
                ListBoxItem item = new ListBoxItem() { Content = panel, Tag = i };
                _camera_list.Items.Add(item);
                // The first listed camera is the fallback choice, replaced by the requested one if
                // it is listed. If camera 5 is inactive, the first active camera is selected.
                if (select == null || i == camera)
                {
                    select = item;
                }
            }
            if (select != null)
            {
                _camera_list.SelectedItem = select;
                _camera_list.ScrollIntoView(select);
            }
            _filling_camera_list = false;

            // Clearing both makes _SelectCamera treat this as a fresh connection and show the
            // newest image, not one at a time left from an earlier session.
            _camera = -1;
            _current_time = DateTime.MinValue;
            if (select != null)
            {
                _SelectCamera((int)select.Tag);
            }
            EnableSearchInterface();
            return true;
        }

        /// <summary>
        /// Runs under the ProgressSplash; a false return closes the dialog unsuccessfully after the
        /// message is passed to async_cb.
        /// </summary>
        private bool _DoConnectAsync(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            SearchRequest request = (SearchRequest)state;
            if (request.Site < 0)
            {
                request.Site = _divis.AddSite(request.Login.ConnectionInfo);
            }
            request.Result = _divis.ConnectSearch(request.Site, request.Login.ConnectionInfo.Username, request.Login.ConnectionInfo.Password);
            // Only CONNECTION_LIVE counts as success; any other state is reported with its numeric
            // value.
            if (request.Result == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LIVE)
            {
                return true;
            }
            string msg = "Unable to connect to the DVR for search (" + ((int)request.Result).ToString() + ").";
            if (request.Result == DivisHighLevelAPI.ConnectionStateInfo.CONNECTION_LOGIN_INVALID)
            {
                msg = "Search login failed: the user name or password is not valid.";
            }
            async_cb.BeginInvoke(msg, null, null);
            return false;
        }

        public void DisconnectSearch()
        {
            // The timer is stopped first so no tick can seek through a closed connection.
            StopButtonClicked();
            if (_connected)
            {
                _divis.DisconnectSearch(_site);
            }
            _connected = false;
            _camera = -1;
            _minutes = null;
            _day = DateTime.MinValue;
            _month = DateTime.MinValue;
            ImageDisplayControl.Source = null;
            ImageDisplayControl.Tag = null;
            CameraNameDisplayLabel.Content = string.Empty;
            DateDisplayLabel.Content = string.Empty;
            TimeDisplayLabel.Content = string.Empty;
            // With _minutes null and _connected false, the chart redraws all grey with no marker.
            _DrawChart();
        }

        public void EnableSearchInterface()
        {
            SearchParentGrid.IsEnabled = true;
        }

        public void DisableSearchInterface()
        {
            SearchParentGrid.IsEnabled = false;
        }
        #endregion

        #region Go To Date
        /// <summary>
        /// Shows the first image at or after the bookmark's StartDate on its camera, seeking under
        /// a ProgressSplash. True if an image was found.
        /// </summary>
        public bool GotoDateWithProgressDialog(BookmarkManager.GotoImageEventArgs e)
        {
            if (!_connected || e == null || e.Bookmark == null)
            {
                return false;
            }
            // Playback stops so the timer cannot move the frame while the seek dialog is up.
            StopButtonClicked();
            SearchRequest request = new SearchRequest() { Site = _site, Camera = e.Bookmark.CameraNumber, Time = e.Bookmark.StartDate };
            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Search] Please Wait, Searching...", "Searching for " + request.Time.ToString());
            bool result = new ProgressSplash()
            {
                Callback = new ProgressSplash.ProgressSplashCallback(_DoGotoAsync, request, args)
            }.ShowDialog().Value;
            if (result)
            {
                // The picker is moved to the bookmark's camera without raising a camera switch;
                // _ShowImage below shows the found frame instead of the newest. If that camera is
                // not listed, the picker keeps its old selection.
                _filling_camera_list = true;
                foreach (ListBoxItem item in _camera_list.Items)
                {
                    if ((int)item.Tag == request.Camera)
                    {
                        _camera_list.SelectedItem = item;
                        _camera_list.ScrollIntoView(item);
                    }
                }
                _filling_camera_list = false;
                _camera = request.Camera;
                // The resets force _ShowImage to reload the day and month for the new camera, even
                // when the date matches the one loaded.
                _day = DateTime.MinValue;
                _month = DateTime.MinValue;
                _ShowImage(request.Data);
            }
            return result;
        }

        private bool _DoGotoAsync(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            SearchRequest request = (SearchRequest)state;
            // AtOrAfter returns the bookmark's own frame when one exists at that instant, or else
            // the next later one.
            if (_divis.GetRecordedImage(request.Site, request.Camera, request.Time, DivisHighLevelAPI.SearchDirection.AtOrAfter, out request.Data))
            {
                return true;
            }
            // The message shows the camera number one-based, matching the picker.
            async_cb.BeginInvoke("No recorded image found for camera " + (request.Camera + 1).ToString() + " at " + request.Time.ToString(), null, null);
            return false;
        }
        #endregion

        #region Playback Controls
        public void StopButtonClicked()
        {
            _play_timer.Stop();
            // Hiding the label here keeps a stop during a pending gap seek from leaving the wait
            // message on screen.
            AutoAdvancePleaseWaitLabel.Visibility = Visibility.Collapsed;
        }

        public void ForwardPlayButtonClicked()
        {
            _Play(DivisHighLevelAPI.SearchDirection.Next);
        }

        public void ReversePlayButtonClicked()
        {
            _Play(DivisHighLevelAPI.SearchDirection.Previous);
        }

        public void BackOneFrameButtonClicked()
        {
            StopButtonClicked();
            // Single steps stop playback first so the timer cannot move the frame right after the
            // step.
            _Step(DivisHighLevelAPI.SearchDirection.Previous);
        }

        public void ForwardOneFrameButtonClicked()
        {
            StopButtonClicked();
            _Step(DivisHighLevelAPI.SearchDirection.Next);
        }

        private void _Play(DivisHighLevelAPI.SearchDirection direction)
        {
            // Without a connection and a selected camera the buttons do nothing. When already
            // playing, only the direction changes.
            if (_connected && _camera > -1)
            {
                _play_direction = direction;
                _play_timer.Start();
            }
        }

        /// <summary>
        /// One playback step per tick. Before a step into a minute without recordings the wait
        /// label is shown and the seek waits for the next tick, so the label is drawn first.
        /// </summary>
        private void _play_timer_Tick(object sender, EventArgs e)
        {
            // Looks one second ahead in the play direction only to decide whether the next step
            // leaves recorded time. The step itself is a Next or Previous search from
            // _current_time.
            DateTime next = _current_time.AddSeconds(_play_direction == DivisHighLevelAPI.SearchDirection.Next ? 1 : -1);
            // A minute outside _day also counts as unrecorded, so crossing midnight shows the wait
            // label for one tick as well.
            if (!_IsRecorded(next) && AutoAdvancePleaseWaitLabel.Visibility != Visibility.Visible)
            {
                AutoAdvancePleaseWaitLabel.Visibility = Visibility.Visible;
                return;
            }
            bool found = _Step(_play_direction);
            AutoAdvancePleaseWaitLabel.Visibility = Visibility.Collapsed;
            if (!found)
            {
                // Playback ends when no further frame exists in that direction.
                StopButtonClicked();
            }
        }

        private void SpeedControlSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _SetSpeed();
        }

        /// <summary>
        /// Speed xN steps N frames a second.
        /// </summary>
        private void _SetSpeed()
        {
            // The slider snaps to whole steps from 1 to 8. The floor of 1 prevents a division by
            // zero, and x3 gives an interval of 1000 / 3 = 333 ms.
            int speed = Math.Max(1, (int)SpeedControlSlider.Value);
            _play_timer.Interval = TimeSpan.FromMilliseconds(1000 / speed);
            SpeedDisplayLabel.Content = "Speed: x" + speed.ToString();
        }

        private bool _Step(DivisHighLevelAPI.SearchDirection direction)
        {
            DivisHighLevelAPI.DivisImageData data;
            // The search starts from _current_time in the given direction. A false result leaves
            // the frame and time unchanged.
            if (_connected && _camera > -1 && _divis.GetRecordedImage(_site, _camera, _current_time, direction, out data))
            {
                _ShowImage(data);
                return true;
            }
            return false;
        }

        private bool _IsRecorded(DateTime t)
        {
            // The date is checked first, so a time on another day never indexes this day's flags.
            // For 13:05:40, TotalMinutes is 785.67, so the index is 785.
            return t.Date == _day && _minutes != null && _minutes[(int)t.TimeOfDay.TotalMinutes];
        }
        #endregion

        #region Camera, Day and Month
        private void _camera_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem item = _camera_list.SelectedItem as ListBoxItem;
            // Selections made while the list is being filled are ignored; ConnectSearch and
            // GotoDateWithProgressDialog handle those.
            if (!_filling_camera_list && item != null)
            {
                _SelectCamera((int)item.Tag);
            }
        }

        /// <summary>
        /// Switches camera: reloads the recorded days and minutes and shows the image at the
        /// current time, or the camera's newest image (always the newest right after connecting).
        /// </summary>
        private void _SelectCamera(int camera)
        {
            StopButtonClicked();
            _camera = camera;
            // Both resets make the next _ShowImage reload the month and day for the new camera's
            // recordings.
            _month = DateTime.MinValue;
            _day = DateTime.MinValue;
            DivisHighLevelAPI.DivisImageData data;
            // It first tries the same moment on the new camera. If nothing is recorded there or
            // later, it searches back from ten years ahead, which yields the camera's newest
            // image.
            if ((_current_time != DateTime.MinValue && _divis.GetRecordedImage(_site, _camera, _current_time, DivisHighLevelAPI.SearchDirection.AtOrAfter, out data))
                || _divis.GetRecordedImage(_site, _camera, DateTime.Now.AddYears(10), DivisHighLevelAPI.SearchDirection.Previous, out data))
            {
                _ShowImage(data);
            }
            else
            {
                // With no frame, today's day and month are still loaded, so the calendar and chart
                // show this camera's empty state.
                _LoadDay(DateTime.Today);
                ImageDisplayControl.Source = null;
                ImageDisplayControl.Tag = null;
                CameraNameDisplayLabel.Content = _GetCameraName(_camera) + " (no recordings)";
            }
        }

        private void _calendar_ext_DateSelected(object sender, CalendarExtender.DateSelectionChangedEventArgs e)
        {
            StopButtonClicked();
            // Going to midnight with AtOrAfter shows that day's first frame. If the camera has
            // none that day or later, nothing changes.
            _GotoTime(e.Date.Date);
        }

        private void _calendar_ext_MonthChanged(object sender, CalendarExtender.DateSelectionChangedEventArgs e)
        {
            if (_connected && _camera > -1)
            {
                // Only the calendar's recorded days are refreshed; the shown frame and day stay as
                // they are.
                _LoadMonth(e.Date);
            }
        }

        private void _calendar_ext_DateWithNoDataSelected(object sender, CalendarExtender.DateSelectionChangedEventArgs e)
        {
            if (_connected)
            {
                MessageBoxSafeguard.Show(MainWindow, "There are no recordings for " + _GetCameraName(_camera) + " on " + e.Date.ToLongDateString() + ".");
            }
        }

        /// <summary>
        /// A click on the hour chart goes to the first image at or after that minute.
        /// </summary>
        private void _chart_image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_connected && _camera > -1 && _day != DateTime.MinValue && _chart_image.ActualWidth > 0)
            {
                StopButtonClicked();
                // The click position is scaled from display pixels to minutes: X = 300 on a chart
                // 600 wide gives 300 / 600 × 1440 = 720, which is 12:00 of _day. The clamp keeps
                // edge clicks within 0 to 1439.
                int minute = (int)(e.GetPosition(_chart_image).X / _chart_image.ActualWidth * MINUTES_PER_DAY);
                _GotoTime(_day.AddMinutes(Math.Max(0, Math.Min(MINUTES_PER_DAY - 1, minute))));
            }
        }

        private void _GotoTime(DateTime t)
        {
            DivisHighLevelAPI.DivisImageData data;
            if (_connected && _camera > -1 && _divis.GetRecordedImage(_site, _camera, t, DivisHighLevelAPI.SearchDirection.AtOrAfter, out data))
            {
                _ShowImage(data);
            }
        }

        /// <summary>
        /// Loads the minute flags of a day for the chart, and the month's days when the month
        /// changes.
        /// </summary>
        private void _LoadDay(DateTime day)
        {
            // Crossing into another month moves the calendar to it and reloads its recorded days
            // before the day's minutes are read.
            if (day.Year != _month.Year || day.Month != _month.Month)
            {
                _calendar_ext.SetDisplayedDate(day);
                _LoadMonth(day);
            }
            _day = day.Date;
            // A failed read sets _minutes to null, so the chart stays grey and playback always
            // waits a tick before each seek.
            if (!_divis.GetRecordedMinutes(_site, _camera, _day, out _minutes))
            {
                _minutes = null;
            }
        }

        private void _LoadMonth(DateTime month)
        {
            // The month is normalised to its first day so the year and month comparisons in
            // _LoadDay hold.
            _month = new DateTime(month.Year, month.Month, 1);
            bool[] days;
            if (!_divis.GetRecordedDays(_site, _camera, month.Year, month.Month, out days))
            {
                // A failed read still refreshes the calendar, passing an empty day array.
                days = new bool[0];
            }
            _calendar_ext.UpdateDates(_month, days, false);
        }

        private string _GetCameraName(int camera)
        {
            string name = (camera > -1 && camera < _camera_names.Length) ? _camera_names[camera] : null;
            // Names that are null, empty or out of range fall back to a one-based label, e.g.
            // camera 3 with no name becomes "Camera 4".
            return string.IsNullOrEmpty(name) ? "Camera " + (camera + 1).ToString() : name;
        }
        #endregion

        #region Display
        /// <summary>
        /// Shows a recorded frame: image, labels and chart marker, and puts a new BookmarkDetails
        /// for it on ImageDisplayControl.Tag.
        /// </summary>
        private void _ShowImage(DivisHighLevelAPI.DivisImageData data)
        {
            _current_time = data.Timestamp;
            // The day, and with it the month if needed, is reloaded only when the frame falls on a
            // different date, so stepping within a day does not re-read the minute flags.
            if (_current_time.Date != _day)
            {
                _LoadDay(_current_time);
            }
            BitmapSource frame = _CreateBitmapSource(data);
            ImageDisplayControl.Source = frame;
            // The bookmark is built after _current_time is set, so it carries this frame's time.
            ImageDisplayControl.Tag = _CreateBookmark(frame);
            CameraNameDisplayLabel.Content = _GetCameraName(_camera);
            DateDisplayLabel.Content = _current_time.ToLongDateString();
            TimeDisplayLabel.Content = _current_time.ToLongTimeString();
            _DrawChart();
        }

        private BookmarkDetails _CreateBookmark(ImageSource snapshot)
        {
            BookmarkDetails details = new BookmarkDetails();
            details.CameraNumber = _camera;
            details.CameraName = _GetCameraName(_camera);
            details.StartDate = _current_time;
            details.EndDate = _current_time;
            details.ConnectionInformation = _login_param.ConnectionInfo;
            details.Snapshot = snapshot;
            return details;
        }

        /// <summary>
        /// Decodes a frame the way LiveViewUI.CreateBitmapSourceFromBitmap does: BGR24 rows padded
        /// to 4 bytes, flipped when Height is positive (bottom-up).
        /// </summary>
        private BitmapSource _CreateBitmapSource(DivisHighLevelAPI.DivisImageData data)
        {
            int height = Math.Abs(data.Height);
            // Each row of Width × 3 bytes is rounded up to a multiple of 4: width 641 gives 1923
            // bytes, so (1923 + 3) / 4 × 4 = 1924.
            int stride = (data.Width * 3 + 3) / 4 * 4;
            BitmapSource source = BitmapSource.Create(data.Width, height, 96, 96, PixelFormats.Bgr24, null, data.BitmapData, stride);
            if (data.Height > 0)
            {
                // A vertical flip turns bottom-up rows right side up; a negative Height means the
                // rows are already top-down.
                source = new TransformedBitmap(source, new ScaleTransform(1, -1));
            }
            // A frozen bitmap is immutable and can be shared by the display, the bookmark and the
            // still-image window.
            source.Freeze();
            return source;
        }

        /// <summary>
        /// Recorded minutes green, the rest grey, the current time red.
        /// </summary>
        private void _DrawChart()
        {
            byte[] pixels = new byte[MINUTES_PER_DAY * 4];
            // The marker is set only when the current frame is on the loaded day. Otherwise it is
            // -10, which keeps every minute from 0 upward more than 2 away, so no red is drawn.
            int marker = (_connected && _current_time.Date == _day) ? (int)_current_time.TimeOfDay.TotalMinutes : -10;
            for (int m = 0; m < MINUTES_PER_DAY; m++)
            {
                // The red marker covers five minutes, from the marker minus 2 to the marker plus
                // 2, so it stays visible when the chart is stretched. It is drawn over the green
                // or grey.
                Color c = Math.Abs(m - marker) <= 2 ? Colors.Red : ((_minutes != null && _minutes[m]) ? Colors.Green : Colors.LightGray);
                pixels[m * 4] = c.B;
                pixels[m * 4 + 1] = c.G;
                // Bgr32 uses only the first three bytes of each pixel, so the fourth is left at
                // zero.
                pixels[m * 4 + 2] = c.R;
            }
            _chart_image.Source = BitmapSource.Create(MINUTES_PER_DAY, 1, 96, 96, PixelFormats.Bgr32, null, pixels, MINUTES_PER_DAY * 4);
        }

        /// <summary>
        /// Opens WindowStillImage on the frame shown, or on the zoomed view when ZoomUIElement is
        /// set (rendered at the frame's size, as WindowLiveZoom does).
        /// </summary>
        public void SaveStillImage()
        {
            BitmapSource frame = ImageDisplayControl.Source as BitmapSource;
            // A null Tag means no frame has been shown through _ShowImage, so there is nothing to
            // save.
            if (frame == null || ImageDisplayControl.Tag == null)
            {
                return;
            }
            ImageSource snapshot = frame;
            if (ZoomUIElement != null)
            {
                double w = frame.Width;
                double h = frame.Height;
                // The render target uses the frame's pixel size, so a zoomed capture comes out
                // with the same dimensions as an unzoomed one.
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
                VisualBrush vb = new VisualBrush(ZoomUIElement);
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    // 20 extra pixels push the scroll bars out of the picture.
                    drawingContext.DrawRectangle(vb, null, new Rect(new Point(0.0, 0.0), new Point(w + 20, h + 20)));
                }
                rtb.Render(drawingVisual);
                snapshot = rtb;
            }
            WindowStillImage still = new WindowStillImage();
            still.Owner = MainWindow;
            still.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The still window gets a new bookmark with the captured image as its snapshot; the
            // bookmark on ImageDisplayControl.Tag is left unchanged.
            still.Bookmark = _CreateBookmark(snapshot);
            still.ShowSpecialTab = false;
            still.ShowCopyToClipboard = true;
            still.ShowDialog();
        }
        #endregion
    }
}

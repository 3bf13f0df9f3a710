using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using SafeGuard.Server.Divis;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// A bookmark: a camera, a time range, a thumbnail and how the clip is to be built. It is
    /// saved and sent with BinaryFormatter and WCF, so it holds no field of a WPF type: the
    /// snapshot is kept as PNG bytes and decoded only by the Snapshot getter.
    /// </summary>
    [Serializable]
    public class BookmarkDetails : INotifyPropertyChanged
    {
        #region Private Fields

        private string _id;
        private string _camera_name = string.Empty;
        private int _camera_number;
        private DateTime _start_date;
        private DateTime _end_date;
        private string _notes = string.Empty;
        private string _request_mode = string.Empty;
        private int _progress_percent;
        private DivisHighLevelAPI.ConnectionParameters _connection_information;
        private VideoBuildParameters _build_parameters = new VideoBuildParameters();
        private Hashtable _other_data = new Hashtable();
        private ImageLayoutParameters _layout = new ImageLayoutParameters();
        private bool _custom_layout;
        private int _skip_frames;
        private bool _download_concurrent;

        /// <summary>The snapshot as PNG bytes, or null.</summary>
        private byte[] _snapshot_png;

        /// <summary>The frozen ImageSource decoded from _snapshot_png (typed object on purpose).</summary>
        [NonSerialized]
        private object _snapshot_cache;

        #endregion

        #region Events

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Properties

        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The thumbnail, a BitmapSource. Setting it stores a PNG copy; reading it returns a
        /// frozen decode of that copy. Declared dynamic so that no member signature names a
        /// WPF type: Mono's BinaryFormatter resolves every instance method signature of a
        /// serialized type and fails on PresentationCore. Callers that read it need a
        /// reference to Microsoft.CSharp.
        /// </summary>
        public dynamic Snapshot
        {
            get
            {
                if (_snapshot_cache == null && _snapshot_png != null)
                {
                    BitmapImage image = new BitmapImage();
                    using (MemoryStream ms = new MemoryStream(_snapshot_png))
                    {
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = ms;
                        image.EndInit();
                    }
                    image.Freeze();
                    _snapshot_cache = image;
                }
                return _snapshot_cache;
            }
            set
            {
                byte[] png = null;
                BitmapSource source = (BitmapSource)(object)value;
                if (source != null)
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        png = ms.ToArray();
                    }
                }
                _snapshot_png = png;
                _snapshot_cache = null;
                _OnPropertyChanged("Snapshot");
            }
        }

        public string CameraName
        {
            get { return _camera_name; }
            set
            {
                _camera_name = value;
                _OnPropertyChanged("CameraName");
            }
        }

        public int CameraNumber
        {
            get { return _camera_number; }
            set { _camera_number = value; }
        }

        public DateTime StartDate
        {
            get { return _start_date; }
            set
            {
                _start_date = value;
                _OnPropertyChanged("StartDate");
            }
        }

        public DateTime EndDate
        {
            get { return _end_date; }
            set
            {
                _end_date = value;
                _OnPropertyChanged("EndDate");
            }
        }

        public string Notes
        {
            get { return _notes; }
            set
            {
                _notes = value;
                _OnPropertyChanged("Notes");
            }
        }

        /// <summary>The last progress text; never null.</summary>
        public string RequestMode
        {
            get { return _request_mode; }
            set
            {
                _request_mode = (value == null) ? string.Empty : value;
                _OnPropertyChanged("RequestMode");
            }
        }

        /// <summary>The last progress percentage.</summary>
        public int ProgressPercent
        {
            get { return _progress_percent; }
            set
            {
                _progress_percent = value;
                _OnPropertyChanged("ProgressPercent");
            }
        }

        public DivisHighLevelAPI.ConnectionParameters ConnectionInformation
        {
            get { return _connection_information; }
            set { _connection_information = value; }
        }

        public VideoBuildParameters BuildParameters
        {
            get { return _build_parameters; }
        }

        /// <summary>Extra values by key ("processclipdelay", "overridemaxrange"); absent keys read null.</summary>
        public Hashtable OtherData
        {
            get { return _other_data; }
        }

        #endregion

        #region Public Methods

        public BookmarkDetails()
        {
            CreateNewID();
            _start_date = new DateTime(1900, 1, 1);
            _end_date = new DateTime(1900, 1, 1);
        }

        /// <summary>Gives the bookmark a new GUID, as a copy needs.</summary>
        public void CreateNewID()
        {
            _id = Guid.NewGuid().ToString();
        }

        public ImageLayoutParameters GetImageLayoutParameters()
        {
            return _layout;
        }

        public void SetImageLayoutParameters(ImageLayoutParameters layout)
        {
            _layout = layout;
        }

        public bool HasCustomLayout()
        {
            return _custom_layout;
        }

        public void SetUseCustomLayout(bool use)
        {
            _custom_layout = use;
        }

        public int GetSkipFrames()
        {
            return _skip_frames;
        }

        public void SetSkipFrames(int skip)
        {
            _skip_frames = skip;
        }

        public bool GetDownloadConcurrent()
        {
            return _download_concurrent;
        }

        public void SetDownloadConcurrent(bool concurrent)
        {
            _download_concurrent = concurrent;
        }

        /// <summary>
        /// The caption lines the layout asks for: the camera name, the date and time of
        /// StartDate, and the site name. No lines when the overlay is off.
        /// </summary>
        public string[] GetCaptionText()
        {
            ImageLayoutParameters layout = (_layout == null) ? new ImageLayoutParameters() : _layout;
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            if (layout.Overlay)
            {
                if (layout.ShowCameraName && !string.IsNullOrEmpty(_camera_name))
                {
                    lines.Add(_camera_name);
                }
                string when = string.Empty;
                if (layout.ShowDate)
                {
                    when = _start_date.ToShortDateString();
                }
                if (layout.ShowTime)
                {
                    when = (when.Length > 0) ? when + " " + _start_date.ToLongTimeString() : _start_date.ToLongTimeString();
                }
                if (when.Length > 0)
                {
                    lines.Add(when);
                }
                if (layout.ShowSiteName && _connection_information != null && !string.IsNullOrEmpty(_connection_information.SiteName))
                {
                    lines.Add(_connection_information.SiteName);
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// The default clip file: &lt;My Videos&gt;\&lt;CameraName&gt; &lt;StartDate&gt;.mp4.
        /// </summary>
        public string GetDefaulVideoFileName()
        {
            string name = (_camera_name + " " + _start_date.ToString("yyyy-MM-dd HH-mm-ss")).Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                name = name.Replace(invalid[i], '_');
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), name + ".mp4");
        }

        #endregion

        #region Private Methods

        private void _OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}

// Stand-in for the DVR and its client library: the shared, simulated DVR state (DVRs, cameras, users,
// clock, file areas, recordings) and the deterministic frame renderer. Used in-process by the client's
// DivisHighLevelAPI stand-in and by the clip-server stand-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;

namespace SafeGuard.Server.Divis.ClientUtilities
{
    /// <summary>
    /// The simulated DVR state, kept as DataContract XML in the file named by %SAFEGUARD_STANDIN_STATE%, or
    /// CommonApplicationData\SafeGuardStandIn\dvr-state.xml. The file is created with defaults when missing and
    /// re-read when its last-write time changes. All members are thread-safe. When editing the file by hand, keep each
    /// element's children in alphabetical order (a DataContract rule); left-out members take their defaults.
    /// </summary>
    public static class SimulatedDvrStore
    {
        #region State types

        /// <summary>The whole state file.</summary>
        [DataContract(Name = "DvrState", Namespace = "")]
        public class State
        {
            /// <summary>The simulated DVRs.</summary>
            [DataMember] public List<Dvr> Dvrs = new List<Dvr>();
        }

        /// <summary>One simulated DVR.</summary>
        [DataContract(Name = "Dvr", Namespace = "")]
        public class Dvr
        {
            /// <summary>Serial number, e.g. "SG0001".</summary>
            [DataMember] public string Serial;
            /// <summary>Site name.</summary>
            [DataMember] public string SiteName;
            /// <summary>Address the DVR answers on (must resolve to this machine).</summary>
            [DataMember] public string Address;
            /// <summary>Port of the clip server beside this DVR.</summary>
            [DataMember] public int ClipPort;
            /// <summary>DVR clock offset: DVR time = DateTime.Now + ClockOffset.</summary>
            [DataMember] public TimeSpan ClockOffset;
            /// <summary>UTC time until which a restart shows video loss.</summary>
            [DataMember] public DateTime RestartUntilUtc;
            /// <summary>The cameras; the count is the camera count.</summary>
            [DataMember] public List<Camera> Cameras = new List<Camera>();
            /// <summary>The DVR's users.</summary>
            [DataMember] public List<User> Users = new List<User>();

            [OnDeserialized]
            private void _Defaults(StreamingContext context)
            {
                Cameras = Cameras ?? new List<Camera>();
                Users = Users ?? new List<User>();
            }
        }

        /// <summary>One camera of a DVR.</summary>
        [DataContract(Name = "Camera", Namespace = "")]
        public class Camera
        {
            [DataMember] public string Name;
            [DataMember] public bool Enabled = true;
            /// <summary>0 low (352x240), 1 high (704x480).</summary>
            [DataMember] public int Resolution;
            /// <summary>0 auto, 1-98 frames per second, 99 maximum.</summary>
            [DataMember] public int FrameRate;
            [DataMember] public bool OutputAnalog = true;
            [DataMember] public bool OutputMain = true;
            [DataMember] public bool OutputNetwork = true;
            [DataMember] public bool VideoLossAlert;
            /// <summary>PTZ type name; null or empty when the camera has no PTZ.</summary>
            [DataMember] public string PtzType;
            [DataMember] public int PtzId;
            /// <summary>Image properties, 0-255, 127 neutral.</summary>
            [DataMember] public int Brightness = 127;
            [DataMember] public int Contrast = 127;
            [DataMember] public int Hue = 127;
            [DataMember] public int Saturation = 127;

            /// <summary>Defaults for members a hand-edited file leaves out.</summary>
            [OnDeserializing]
            private void _Defaults(StreamingContext context)
            {
                Enabled = OutputAnalog = OutputMain = OutputNetwork = true;
                Brightness = Contrast = Hue = Saturation = 127;
            }
        }

        /// <summary>One DVR user.</summary>
        [DataContract(Name = "User", Namespace = "")]
        public class User
        {
            [DataMember] public string Name;
            [DataMember] public string Password;
            [DataMember] public bool PTZControl;
            [DataMember] public bool Search;
            [DataMember] public bool Settings;
            [DataMember] public bool Backup;
            /// <summary>Per-camera view right, one flag per camera.</summary>
            [DataMember] public bool[] Cameras;
        }

        /// <summary>A rendered frame: BGR24, rows padded to 4 bytes, bottom-up (Height &gt; 0).</summary>
        public class Frame
        {
            public byte[] Data;
            public int Width;
            public int Height;
            public int Stride;
        }

        #endregion

        #region Fields

        /// <summary>PTZ camera types the simulated DVR knows.</summary>
        public static readonly string[] PTZTypeNames = { "Pelco-D", "Pelco-P", "Generic" };

        /// <summary>Spacing of recorded frames.</summary>
        public static readonly TimeSpan RecordedInterval = TimeSpan.FromSeconds(1);

        /// <summary>Days of recordings kept, counted back from the DVR's time.</summary>
        public const int RecordedDays = 7;

        /// <summary>Daily gap without recordings: from GapStartHour:00 for one hour.</summary>
        public const int GapStartHour = 2;

        private static readonly object _lock = new object();
        private static State _state;
        private static DateTime _last_write = DateTime.MinValue;
        private static DateTime _last_check = DateTime.MinValue;

        #endregion

        #region Load and save

        /// <summary>Full path of the state file.</summary>
        public static string StatePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SAFEGUARD_STANDIN_STATE");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SafeGuardStandIn", "dvr-state.xml");
                }
                return path;
            }
        }

        /// <summary>Returns the current state, re-reading the file when it changed (checked at most twice a second)
        /// and creating it with defaults when missing. Treat the result as read-only; change it through Update.</summary>
        public static State Load()
        {
            lock (_lock)
            {
                if (_state == null || (DateTime.UtcNow - _last_check).TotalMilliseconds > 500)
                {
                    _last_check = DateTime.UtcNow;
                    _ReadIfChanged(false);
                }
                return _state;
            }
        }

        /// <summary>Forces a re-read of the state file.</summary>
        public static State Reload()
        {
            lock (_lock)
            {
                _ReadIfChanged(true);
                return _state;
            }
        }

        /// <summary>Re-reads the file, applies <paramref name="change"/> and saves, all under the named mutex so
        /// processes do not lose each other's changes.</summary>
        public static void Update(Action<State> change)
        {
            lock (_lock)
            {
                _WithMutex(delegate
                {
                    _ReadIfChanged(true);
                    change(_state);
                    _Write(_state);
                });
            }
        }

        /// <summary>The default state: DVR "SG0001" at 127.0.0.1, clip port 3010, 16 cameras, admin/admin.</summary>
        public static State CreateDefault()
        {
            State state = new State();
            Dvr dvr = new Dvr { Serial = "SG0001", SiteName = "SafeGuard Test Site", Address = "127.0.0.1", ClipPort = 3010 };
            for (int i = 0; i < 16; i++)
            {
                dvr.Cameras.Add(new Camera { Name = "Camera " + (i + 1) });
            }
            dvr.Cameras[0].PtzType = PTZTypeNames[0];
            dvr.Cameras[0].PtzId = 1;
            User admin = new User { Name = "admin", Password = "admin", PTZControl = true, Search = true, Settings = true, Backup = true, Cameras = new bool[16] };
            for (int i = 0; i < 16; i++)
            {
                admin.Cameras[i] = true;
            }
            dvr.Users.Add(admin);
            state.Dvrs.Add(dvr);
            return state;
        }

        private static void _ReadIfChanged(bool force)
        {
            string path = StatePath;
            if (!File.Exists(path))
            {
                _WithMutex(delegate
                {
                    if (!File.Exists(path))
                    {
                        _Write(CreateDefault());
                    }
                });
            }
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            if (!force && _state != null && stamp == _last_write)
            {
                return;
            }
            // Read under the mutex too: on Windows, _Write's delete and move fail while another process has the file open.
            _WithMutex(delegate
            {
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        stamp = File.GetLastWriteTimeUtc(path);
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            _state = (State)new DataContractSerializer(typeof(State)).ReadObject(fs);
                        }
                        _last_write = stamp;
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                    }
                    catch (SerializationException)
                    {
                        Thread.Sleep(50);
                    }
                    catch (XmlException)
                    {
                        Thread.Sleep(50);
                    }
                }
            });
            if (_state == null)
            {
                _state = CreateDefault();
            }
        }

        private static void _Write(State state)
        {
            string path = StatePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            using (XmlWriter writer = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(State)).WriteObject(writer, state);
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
            _last_write = File.GetLastWriteTimeUtc(path);
        }

        private static void _WithMutex(Action action)
        {
            using (Mutex mutex = new Mutex(false, "SafeGuardStandInDvrState"))
            {
                bool owned = false;
                try
                {
                    try
                    {
                        owned = mutex.WaitOne(10000);
                    }
                    catch (AbandonedMutexException)
                    {
                        owned = true;
                    }
                    action();
                }
                finally
                {
                    if (owned)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        #endregion

        #region Queries

        /// <summary>Finds a DVR by serial number (case-insensitive) or by address; null if none.</summary>
        public static Dvr FindDvr(string serialOrAddress)
        {
            return FindDvr(Load(), serialOrAddress);
        }

        /// <summary>Finds a DVR in a given state (e.g. the one passed to an Update delegate); null if none.</summary>
        public static Dvr FindDvr(State state, string serialOrAddress)
        {
            if (string.IsNullOrEmpty(serialOrAddress))
            {
                return null;
            }
            string key = serialOrAddress.Trim();
            foreach (Dvr dvr in state.Dvrs)
            {
                if (string.Equals(dvr.Serial, key, StringComparison.OrdinalIgnoreCase) || string.Equals(dvr.Address, key, StringComparison.OrdinalIgnoreCase))
                {
                    return dvr;
                }
            }
            return null;
        }

        /// <summary>The camera entry, or null when out of range.</summary>
        public static Camera GetCamera(Dvr dvr, int camera)
        {
            if (dvr == null || camera < 0 || camera >= dvr.Cameras.Count)
            {
                return null;
            }
            return dvr.Cameras[camera];
        }

        /// <summary>The user with this name and password, or null.</summary>
        public static User CheckLogin(Dvr dvr, string name, string password)
        {
            if (dvr == null)
            {
                return null;
            }
            foreach (User user in dvr.Users)
            {
                if (string.Equals(user.Name, name, StringComparison.Ordinal) && user.Password == (password ?? ""))
                {
                    return user;
                }
            }
            return null;
        }

        /// <summary>The DVR's current time: DateTime.Now + ClockOffset.</summary>
        public static DateTime GetDvrTime(Dvr dvr)
        {
            return DateTime.Now + (dvr == null ? TimeSpan.Zero : dvr.ClockOffset);
        }

        /// <summary>True while a restart is in progress (video loss).</summary>
        public static bool IsRestarting(Dvr dvr)
        {
            return dvr != null && DateTime.UtcNow < dvr.RestartUntilUtc;
        }

        /// <summary>The folder of a file area ("files" or "logs") of a DVR, beside the state file; created if missing.</summary>
        public static string GetAreaFolder(Dvr dvr, string area)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(StatePath)), dvr.Serial, area);
            Directory.CreateDirectory(folder);
            return folder;
        }

        #endregion

        #region Recordings

        /// <summary>True when camera <paramref name="camera"/> has a recorded frame at DVR time <paramref name="dvrTime"/>:
        /// within the last RecordedDays days of DVR time, outside the daily gap hour.</summary>
        public static bool IsRecorded(Dvr dvr, int camera, DateTime dvrTime)
        {
            if (GetCamera(dvr, camera) == null)
            {
                return false;
            }
            DateTime now = GetDvrTime(dvr);
            return dvrTime <= now && dvrTime >= now.AddDays(-RecordedDays) && dvrTime.Hour != GapStartHour;
        }

        /// <summary>Finds a recorded frame time (whole seconds). direction 0: at or after <paramref name="t"/>;
        /// 1: the next frame after t; -1: the previous frame before t. False if none.</summary>
        public static bool FindRecordedTime(Dvr dvr, int camera, DateTime t, int direction, out DateTime found)
        {
            found = DateTime.MinValue;
            if (GetCamera(dvr, camera) == null)
            {
                return false;
            }
            DateTime now = _Floor(GetDvrTime(dvr));
            DateTime start = _Floor(now.AddDays(-RecordedDays)) + RecordedInterval;
            DateTime c;
            if (direction >= 0)
            {
                c = _Floor(t);
                if (direction > 0 || c < t)
                {
                    c += RecordedInterval;
                }
                if (c < start)
                {
                    c = start;
                }
                if (c.Hour == GapStartHour)
                {
                    c = c.Date.AddHours(GapStartHour + 1);
                }
            }
            else
            {
                c = _Floor(t);
                if (c == t)
                {
                    c -= RecordedInterval;
                }
                if (c > now)
                {
                    c = now;
                }
                if (c.Hour == GapStartHour)
                {
                    c = c.Date.AddHours(GapStartHour).AddSeconds(-1);
                }
            }
            if (c < start || c > now || !IsRecorded(dvr, camera, c))
            {
                return false;
            }
            found = c;
            return true;
        }

        private static DateTime _Floor(DateTime t)
        {
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, t.Kind);
        }

        #endregion

        #region Rendering

        /// <summary>Renders the picture of a camera at a DVR time. The same (camera, time, settings) always gives the
        /// same picture. Image properties are 0-255 (127 neutral); pan/tilt move the view, zoom (0 = none) enlarges it.</summary>
        public static Frame RenderFrame(Dvr dvr, int camera, DateTime dvrTime, int brightness = 127, int contrast = 127, int hue = 127, int saturation = 127, int pan = 0, int tilt = 0, int zoom = 0)
        {
            Camera cam = GetCamera(dvr, camera);
            bool high = cam != null && cam.Resolution == 1;
            int width = high ? 704 : 352;
            int height = high ? 480 : 240;
            float scale = width / 352f;
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.None;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    Color back = Color.FromArgb(40 + (camera * 53) % 120, 60 + (camera * 97) % 120, 80 + (camera * 29) % 120);
                    g.Clear(back);

                    // The scene: a checkered floor that pan/tilt/zoom move.
                    float zoomFactor = 1f + Math.Max(0, zoom) / 10f;
                    float cell = 32 * scale * zoomFactor;
                    float offX = -(pan * 4 * scale) % cell;
                    float offY = -(tilt * 4 * scale) % cell;
                    int firstX = (int)Math.Floor(-pan * 4 * scale / cell);
                    int firstY = (int)Math.Floor(-tilt * 4 * scale / cell);
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(back.R / 2, back.G / 2, back.B / 2)))
                    {
                        for (int yi = -1; yi * cell < height + cell; yi++)
                        {
                            for (int xi = -1; xi * cell < width + cell; xi++)
                            {
                                if (((xi + firstX + yi + firstY) & 1) == 0)
                                {
                                    g.FillRectangle(dark, offX + xi * cell, height / 2 + offY + yi * cell, cell, cell);
                                }
                            }
                        }
                    }

                    // A bar that moves with the time of day.
                    int barX = (int)((long)(dvrTime.TimeOfDay.TotalMilliseconds / 20) % (width + 40)) - 20;
                    g.FillRectangle(Brushes.Yellow, barX, height / 4, 20 * scale, height / 4);

                    using (Font font = new Font(FontFamily.GenericSansSerif, 14 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        string name = cam != null ? cam.Name : "Camera " + (camera + 1);
                        g.FillRectangle(Brushes.Black, 0, 0, width, 20 * scale);
                        g.DrawString(name, font, Brushes.White, 4 * scale, 2 * scale);
                        g.FillRectangle(Brushes.Black, 0, height - 20 * scale, width, 20 * scale);
                        g.DrawString(dvrTime.ToString("yyyy-MM-dd HH:mm:ss"), font, Brushes.White, 4 * scale, height - 18 * scale);
                    }
                }
                Frame frame = new Frame { Width = width, Height = height, Stride = (width * 3 + 3) & ~3 };
                frame.Data = new byte[frame.Stride * height];
                BitmapData bd = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Bottom-up: row 0 of the data is the last row of the picture.
                        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + bd.Stride * (height - 1 - y), frame.Data, frame.Stride * y, width * 3);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bd);
                }
                _ApplyImageProperties(frame, brightness, contrast, hue, saturation);
                return frame;
            }
        }

        /// <summary>Turns a rendered frame back into a (top-down) bitmap; the caller disposes it.</summary>
        public static Bitmap ToBitmap(Frame frame)
        {
            Bitmap bitmap = new Bitmap(frame.Width, frame.Height, PixelFormat.Format24bppRgb);
            BitmapData bd = bitmap.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < frame.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(frame.Data, frame.Stride * (frame.Height - 1 - y), bd.Scan0 + bd.Stride * y, frame.Width * 3);
                }
            }
            finally
            {
                bitmap.UnlockBits(bd);
            }
            return bitmap;
        }

        /// <summary>Encodes an image as JPEG bytes at a quality of 1-100.</summary>
        public static byte[] EncodeJpeg(Image image, int quality = 90)
        {
            ImageCodecInfo codec = null;
            foreach (ImageCodecInfo info in ImageCodecInfo.GetImageEncoders())
            {
                if (info.FormatID == ImageFormat.Jpeg.Guid)
                {
                    codec = info;
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                EncoderParameters parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality)));
                image.Save(ms, codec, parameters);
                return ms.ToArray();
            }
        }

        /// <summary>Encodes a rendered frame as JPEG bytes at a quality of 1-100.</summary>
        public static byte[] EncodeJpeg(Frame frame, int quality = 90)
        {
            using (Bitmap bitmap = ToBitmap(frame))
            {
                return EncodeJpeg(bitmap, quality);
            }
        }

        private static void _ApplyImageProperties(Frame frame, int brightness, int contrast, int hue, int saturation)
        {
            if (brightness == 127 && contrast == 127 && hue == 127 && saturation == 127)
            {
                return;
            }
            // One colour matrix: saturation and hue rotation about the grey axis, then contrast, then brightness.
            float s = saturation / 127f;
            double angle = (hue - 127) / 128.0 * Math.PI;
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            float k = contrast / 127f;
            float offset = (brightness - 127) + 128 * (1 - k);
            float[,] m = new float[3, 3];
            float third = 1f / 3f, root = (float)Math.Sqrt(third);
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Rotation about (1,1,1): cos*I + (1-cos)*J/3 + sin*[axis]x, scaled by saturation around grey.
                    float rot = (r == c ? cos : 0) + (1 - cos) * third;
                    int d = (c - r + 3) % 3;
                    rot += d == 1 ? -sin * root : (d == 2 ? sin * root : 0);
                    float grey = third;
                    m[r, c] = k * (grey + s * (rot - grey));
                }
            }
            byte[] data = frame.Data;
            for (int y = 0; y < frame.Height; y++)
            {
                int p = y * frame.Stride;
                for (int x = 0; x < frame.Width; x++, p += 3)
                {
                    float b = data[p], g = data[p + 1], r = data[p + 2];
                    float nr = m[0, 0] * r + m[0, 1] * g + m[0, 2] * b + offset;
                    float ng = m[1, 0] * r + m[1, 1] * g + m[1, 2] * b + offset;
                    float nb = m[2, 0] * r + m[2, 1] * g + m[2, 2] * b + offset;
                    data[p] = (byte)Math.Max(0, Math.Min(255, nb));
                    data[p + 1] = (byte)Math.Max(0, Math.Min(255, ng));
                    data[p + 2] = (byte)Math.Max(0, Math.Min(255, nr));
                }
            }
        }

        #endregion
    }
}

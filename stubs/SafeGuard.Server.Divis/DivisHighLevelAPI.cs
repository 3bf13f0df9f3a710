// Stand-in for the DVR and its client library: simulates the DVRs named in the shared state file
// (SimulatedDvrStore) in-process: login, live and recorded frames, names, image properties, PTZ, restart.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using SafeGuard.Server.Divis.ClientUtilities;

namespace SafeGuard.Server.Divis
{
    /// <summary>
    /// The DVR client API. Sites are DVRs added by serial number or address; channels (0-31) map to a site's camera.
    /// An address is accepted only if a DVR entry names it and it resolves to this machine; otherwise the connect
    /// calls return the raw value 999 ("no DVR listening"). No public static members: callers import it with using static.
    /// </summary>
    public class DivisHighLevelAPI
    {
        #region Nested types

        /// <summary>Where and how to connect to a DVR.</summary>
        [Serializable]
        public class ConnectionParameters
        {
            /// <summary>The clip server that runs beside the DVR.</summary>
            [Serializable]
            public class VideoClipServerInfo
            {
                public string IPAddress { get; set; }
                public int Port { get; set; }
                public string ServiceName { get; set; }

                public VideoClipServerInfo()
                {
                    IPAddress = string.Empty;
                    Port = 3010;
                    ServiceName = "VideoClipServer";
                }
            }

            public string IPAddress { get; set; }
            public string SerialNumber { get; set; }
            public string SiteName { get; set; }
            public string SiteKey { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public int GeneralPort { get; set; }
            public int ToolsPort { get; set; }
            public int SetupPort { get; set; }
            /// <summary>Null until the login or tools window sets it.</summary>
            public VideoClipServerInfo VideoClipServer { get; set; }

            public ConnectionParameters()
            {
                IPAddress = string.Empty;
                SerialNumber = string.Empty;
                SiteName = string.Empty;
                SiteKey = string.Empty;
                Username = string.Empty;
                Password = string.Empty;
                SetupPort = 3002;
                ResetPorts();
            }

            /// <summary>Restores the default ports (3000, 3001, and 3010 on VideoClipServer if set).</summary>
            public void ResetPorts()
            {
                GeneralPort = 3000;
                ToolsPort = 3001;
                if (VideoClipServer != null)
                {
                    VideoClipServer.Port = 3010;
                }
            }
        }

        /// <summary>Per-camera image adjustments, 0-255 with 127 neutral.</summary>
        [Serializable]
        public class ImageProperties
        {
            public int Brightness { get; set; }
            public int Contrast { get; set; }
            public int Hue { get; set; }
            public int Saturation { get; set; }
            public int Camera { get; set; }
            public int Channel { get; set; }
            public int Siteindex { get; set; }

            public ImageProperties()
            {
                Brightness = 127;
                Contrast = 127;
                Hue = 127;
                Saturation = 127;
            }
        }

        /// <summary>One frame: BGR24, rows padded to 4 bytes; Height &gt; 0 means bottom-up.</summary>
        public class DivisImageData
        {
            public ConnectionStateInfo ConnectionState;
            public int Channel;
            public byte[] BitmapData;
            public int Width;
            public int Height;
            public DateTime Timestamp;
        }

        /// <summary>Connection and frame states, under the spellings the callers use.
        /// Raw 999 (no DVR listening) and 1000 (unset) are not members.</summary>
        public enum ConnectionStateInfo : int
        {
            CONNECTION_LIVE = 0,
            CONNECTED = 1,
            CONNECTION_SETUP = 1,
            UNAVAILABLE_OFFLINE = 2,
            CONNECTION_VIDEO_LOSS = 2,
            PRIVILEGE_ERROR_INVALID_USERNAME = 3,
            CONNECTION_LOGIN_INVALID = 3
        }

        public enum AuthorizationRequest
        {
            Setup = 0,
            SETUP = Setup
        }

        public enum PTZCommand
        {
            None, ZoomOut, FocusNear, FocusFar, Right, Left, Stop, IrisClose, Down, Up, ZoomIn, IrisOpen, PGMOne, PGMTwo
        }

        public enum ShutdownCommands
        {
            Restart
        }

        public enum SearchDirection
        {
            AtOrAfter, Next, Previous
        }

        private class Site
        {
            public string Key;
            public string Address;
            public string Serial;
            public string User;
            public bool SearchConnected;
        }

        private class Channel
        {
            public int Site = -1;
            public int Camera;
            public bool Connected;
            public DateTime LastFrame;
            public double Pan, Tilt, Zoom;
            public PTZCommand Moving;
            public DateTime MoveStart;
        }

        #endregion

        #region Fields

        private const int _MaxChannels = 32;
        private const int _NoDvr = 999;
        private readonly object _lock = new object();
        private readonly List<Site> _sites = new List<Site>();
        private readonly Channel[] _channels = new Channel[_MaxChannels];

        #endregion

        public DivisHighLevelAPI()
        {
            for (int i = 0; i < _MaxChannels; i++)
            {
                _channels[i] = new Channel();
            }
        }

        /// <summary>Writes a trace of the calls to the console.</summary>
        public bool DebugConsole { get; set; }

        #region Start and stop

        public bool Initialize()
        {
            _Trace("Initialize, state " + SimulatedDvrStore.StatePath);
            SimulatedDvrStore.Load();
            return true;
        }

        public void UnInitialize()
        {
            _Trace("UnInitialize");
            lock (_lock)
            {
                foreach (Channel c in _channels)
                {
                    c.Connected = false;
                }
                foreach (Site s in _sites)
                {
                    s.SearchConnected = false;
                }
            }
        }

        #endregion

        #region Sites and connections

        /// <summary>Returns the site index for the serial number or IP; sets cp.SiteKey to the serial.</summary>
        public int AddSite(ConnectionParameters cp)
        {
            // The serial comes first: several simulated DVRs may share one loopback address.
            SimulatedDvrStore.Dvr dvr = SimulatedDvrStore.FindDvr(cp.SerialNumber) ?? SimulatedDvrStore.FindDvr(cp.IPAddress);
            string key = dvr != null ? dvr.Serial : (string.IsNullOrEmpty(cp.SerialNumber) ? cp.IPAddress : cp.SerialNumber);
            cp.SiteKey = key;
            lock (_lock)
            {
                for (int i = 0; i < _sites.Count; i++)
                {
                    if (string.Equals(_sites[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        _sites[i].Address = cp.IPAddress;
                        _Trace("AddSite " + key + " -> " + i);
                        return i;
                    }
                }
                _sites.Add(new Site { Key = key, Address = cp.IPAddress });
                _Trace("AddSite " + key + " -> " + (_sites.Count - 1));
                return _sites.Count - 1;
            }
        }

        /// <summary>Maps local channel ch (0-31) to a site and a 0-based DVR camera.</summary>
        public void SetChannelInformation(int ch, int site, int dvrCamera)
        {
            if (ch < 0 || ch >= _MaxChannels)
            {
                return;
            }
            lock (_lock)
            {
                _channels[ch].Site = site;
                _channels[ch].Camera = dvrCamera;
            }
        }

        /// <summary>Logs in and opens a live channel: LIVE, LOGIN_INVALID, or raw 999.</summary>
        public ConnectionStateInfo ConnectChannel(int site, int ch, string user, string pw)
        {
            ConnectionStateInfo result = _Login(site, user, pw, false);
            if (result == ConnectionStateInfo.CONNECTION_LIVE && ch >= 0 && ch < _MaxChannels)
            {
                lock (_lock)
                {
                    if (_channels[ch].Site != site)
                    {
                        _channels[ch].Site = site;
                        _channels[ch].Camera = ch;
                    }
                    _channels[ch].Connected = true;
                    _channels[ch].LastFrame = DateTime.MinValue;
                }
            }
            _Trace("ConnectChannel site " + site + " ch " + ch + " -> " + (int)result);
            return result;
        }

        public bool DisconnectChannel(int ch)
        {
            _Trace("DisconnectChannel " + ch);
            if (ch < 0 || ch >= _MaxChannels)
            {
                return false;
            }
            lock (_lock)
            {
                _channels[ch].Connected = false;
            }
            return true;
        }

        /// <summary>True while any live channel or search connection is open; lists the connected channels.</summary>
        public bool ChannelsStillConnected(out List<int> channels)
        {
            channels = new List<int>();
            bool search = false;
            lock (_lock)
            {
                for (int i = 0; i < _MaxChannels; i++)
                {
                    if (_channels[i].Connected)
                    {
                        channels.Add(i);
                    }
                }
                foreach (Site s in _sites)
                {
                    search |= s.SearchConnected;
                }
            }
            return channels.Count > 0 || search;
        }

        /// <summary>Opens a playback connection; the result codes are ConnectChannel's.</summary>
        public ConnectionStateInfo ConnectSearch(int site, string user, string pw)
        {
            ConnectionStateInfo result = _Login(site, user, pw, true);
            if (result == ConnectionStateInfo.CONNECTION_LIVE)
            {
                lock (_lock)
                {
                    _sites[site].SearchConnected = true;
                }
            }
            _Trace("ConnectSearch site " + site + " -> " + (int)result);
            return result;
        }

        /// <summary>Closes the playback connection.</summary>
        public bool DisconnectSearch(int site)
        {
            _Trace("DisconnectSearch " + site);
            lock (_lock)
            {
                if (site < 0 || site >= _sites.Count)
                {
                    return false;
                }
                _sites[site].SearchConnected = false;
                return true;
            }
        }

        private ConnectionStateInfo _Login(int site, string user, string pw, bool search)
        {
            string address, key;
            lock (_lock)
            {
                if (site < 0 || site >= _sites.Count)
                {
                    return (ConnectionStateInfo)_NoDvr;
                }
                address = _sites[site].Address;
                key = _sites[site].Key;
            }
            SimulatedDvrStore.Dvr dvr = _FindLocalDvr(address, key);
            if (dvr == null)
            {
                return (ConnectionStateInfo)_NoDvr;
            }
            SimulatedDvrStore.User u = SimulatedDvrStore.CheckLogin(dvr, user, pw);
            if (u == null || (search && !u.Search))
            {
                return ConnectionStateInfo.CONNECTION_LOGIN_INVALID;
            }
            lock (_lock)
            {
                _sites[site].Serial = dvr.Serial;
                _sites[site].User = u.Name;
            }
            return ConnectionStateInfo.CONNECTION_LIVE;
        }

        /// <summary>The DVR entry that names this address (the site key's entry first), if the address resolves to this machine.</summary>
        private static SimulatedDvrStore.Dvr _FindLocalDvr(string address, string key)
        {
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            try
            {
                IPAddress[] resolved = Dns.GetHostAddresses(address.Trim());
                SimulatedDvrStore.Dvr dvr = SimulatedDvrStore.FindDvr(key);
                if (dvr == null || !string.Equals(dvr.Address, address.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    dvr = SimulatedDvrStore.FindDvr(address);
                }
                if (dvr == null)
                {
                    // A host name may name the entry's address.
                    foreach (SimulatedDvrStore.Dvr d in SimulatedDvrStore.Load().Dvrs)
                    {
                        IPAddress entry;
                        if (IPAddress.TryParse(d.Address, out entry) && Array.IndexOf(resolved, entry) >= 0)
                        {
                            dvr = d;
                        }
                    }
                }
                if (dvr == null)
                {
                    return null;
                }
                List<IPAddress> local = new List<IPAddress>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        local.Add(ua.Address);
                    }
                }
                foreach (IPAddress ip in resolved)
                {
                    if (IPAddress.IsLoopback(ip) || local.Contains(ip))
                    {
                        return dvr;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Divis stand-in: cannot resolve " + address + ": " + ex.Message);
            }
            return null;
        }

        #endregion

        #region Cameras

        /// <summary>A new list each call: disabled cameras, cameras the user may not view, and cameras at or above the camera count (up to 31).</summary>
        public List<int> GetInactiveCameras(int site)
        {
            List<int> result = new List<int>();
            string serial, user;
            if (!_GetSite(site, out serial, out user))
            {
                return result;
            }
            SimulatedDvrStore.Dvr dvr = SimulatedDvrStore.FindDvr(serial);
            if (dvr == null)
            {
                return result;
            }
            SimulatedDvrStore.User u = _FindUser(dvr, user);
            for (int i = 0; i < _MaxChannels; i++)
            {
                SimulatedDvrStore.Camera cam = SimulatedDvrStore.GetCamera(dvr, i);
                if (cam == null || !cam.Enabled || (u != null && u.Cameras != null && i < u.Cameras.Length && !u.Cameras[i]))
                {
                    result.Add(i);
                }
            }
            return result;
        }

        /// <summary>The newest frame of a connected channel, always in a new object; false when no new frame is due.</summary>
        public bool GetLiveImageFromStack(int ch, ref DivisImageData data)
        {
            if (ch < 0 || ch >= _MaxChannels)
            {
                return false;
            }
            SimulatedDvrStore.Dvr dvr;
            SimulatedDvrStore.Camera cam;
            Channel c = _channels[ch];
            if (!_GetChannel(ch, out dvr, out cam) || !c.Connected)
            {
                return false;
            }
            bool loss = !cam.Enabled || SimulatedDvrStore.IsRestarting(dvr);
            int fps = loss ? 1 : (cam.FrameRate <= 0 ? 10 : Math.Min(30, cam.FrameRate));
            DateTime now = DateTime.UtcNow;
            int pan, tilt, zoom;
            lock (_lock)
            {
                if ((now - c.LastFrame).TotalMilliseconds < 1000.0 / fps)
                {
                    return false;
                }
                c.LastFrame = now;
                _GetView(c, out pan, out tilt, out zoom);
            }
            DivisImageData result = new DivisImageData { Channel = ch, Timestamp = SimulatedDvrStore.GetDvrTime(dvr) };
            if (loss)
            {
                result.ConnectionState = ConnectionStateInfo.UNAVAILABLE_OFFLINE;
            }
            else
            {
                SimulatedDvrStore.Frame f = SimulatedDvrStore.RenderFrame(dvr, c.Camera, result.Timestamp, cam.Brightness, cam.Contrast, cam.Hue, cam.Saturation, pan, tilt, zoom);
                result.ConnectionState = ConnectionStateInfo.CONNECTED;
                result.BitmapData = f.Data;
                result.Width = f.Width;
                result.Height = f.Height;
            }
            data = result;
            return true;
        }

        public bool GetCameraName(int ch, out string name)
        {
            SimulatedDvrStore.Dvr dvr;
            SimulatedDvrStore.Camera cam;
            name = string.Empty;
            if (!_GetChannel(ch, out dvr, out cam))
            {
                return false;
            }
            name = cam.Name ?? string.Empty;
            return true;
        }

        public bool GetImageProperties(int ch, out ImageProperties properties)
        {
            SimulatedDvrStore.Dvr dvr;
            SimulatedDvrStore.Camera cam;
            properties = null;
            if (!_GetChannel(ch, out dvr, out cam))
            {
                return false;
            }
            properties = new ImageProperties
            {
                Brightness = cam.Brightness,
                Contrast = cam.Contrast,
                Hue = cam.Hue,
                Saturation = cam.Saturation,
                Channel = ch,
                Camera = _channels[ch].Camera,
                Siteindex = _channels[ch].Site
            };
            return true;
        }

        /// <summary>Keeps the properties on the camera (in the state) and applies them to its frames.</summary>
        public bool SetImageProperties(int ch, ImageProperties properties)
        {
            SimulatedDvrStore.Dvr dvr;
            SimulatedDvrStore.Camera cam;
            if (properties == null || !_GetChannel(ch, out dvr, out cam))
            {
                return false;
            }
            string serial = dvr.Serial;
            int camera = _channels[ch].Camera;
            SimulatedDvrStore.Update(delegate (SimulatedDvrStore.State state)
            {
                SimulatedDvrStore.Camera target = SimulatedDvrStore.GetCamera(SimulatedDvrStore.FindDvr(state, serial), camera);
                if (target != null)
                {
                    target.Brightness = _Clamp(properties.Brightness);
                    target.Contrast = _Clamp(properties.Contrast);
                    target.Hue = _Clamp(properties.Hue);
                    target.Saturation = _Clamp(properties.Saturation);
                }
            });
            return true;
        }

        /// <summary>The logged-in user's Settings right.</summary>
        public bool IsUserAuthorized(int site, AuthorizationRequest request)
        {
            string serial, user;
            if (!_GetSite(site, out serial, out user))
            {
                return false;
            }
            SimulatedDvrStore.User u = _FindUser(SimulatedDvrStore.FindDvr(serial), user);
            return u != null && u.Settings;
        }

        /// <summary>Moves a PTZ camera's view while enable is true; PGMOne/PGMTwo jump to the presets.</summary>
        public bool SendPTZCommand(int ch, PTZCommand command, bool enable, int preset)
        {
            _Trace("SendPTZCommand ch " + ch + " " + command + " " + enable + " " + preset);
            SimulatedDvrStore.Dvr dvr;
            SimulatedDvrStore.Camera cam;
            if (!_GetChannel(ch, out dvr, out cam) || string.IsNullOrEmpty(cam.PtzType))
            {
                return false;
            }
            lock (_lock)
            {
                Channel c = _channels[ch];
                int pan, tilt, zoom;
                _GetView(c, out pan, out tilt, out zoom);
                c.Pan = pan;
                c.Tilt = tilt;
                c.Zoom = zoom;
                c.Moving = PTZCommand.None;
                if (command == PTZCommand.PGMOne)
                {
                    c.Pan = c.Tilt = c.Zoom = 0;
                }
                else if (command == PTZCommand.PGMTwo)
                {
                    c.Pan = 20;
                    c.Tilt = 5;
                    c.Zoom = 5;
                }
                else if (enable && command != PTZCommand.Stop)
                {
                    c.Moving = command;
                    c.MoveStart = DateTime.UtcNow;
                }
            }
            return true;
        }

        /// <summary>Restart: the DVR shows video loss for about 10 s, then frames resume.</summary>
        public bool ShutdownCommand(int site, ShutdownCommands command)
        {
            _Trace("ShutdownCommand " + site + " " + command);
            string serial, user;
            if (!_GetSite(site, out serial, out user))
            {
                return false;
            }
            SimulatedDvrStore.Update(delegate (SimulatedDvrStore.State state)
            {
                SimulatedDvrStore.Dvr dvr = SimulatedDvrStore.FindDvr(state, serial);
                if (dvr != null)
                {
                    dvr.RestartUntilUtc = DateTime.UtcNow.AddSeconds(10);
                }
            });
            return true;
        }

        #endregion

        #region Recordings

        /// <summary>days[i] tells whether day i+1 of the month has recordings.</summary>
        public bool GetRecordedDays(int site, int cam, int year, int month, out bool[] days)
        {
            days = null;
            SimulatedDvrStore.Dvr dvr = _GetSiteDvr(site);
            if (SimulatedDvrStore.GetCamera(dvr, cam) == null)
            {
                return false;
            }
            days = new bool[DateTime.DaysInMonth(year, month)];
            for (int d = 0; d < days.Length; d++)
            {
                DateTime day = new DateTime(year, month, d + 1);
                for (int h = 0; h < 24 && !days[d]; h++)
                {
                    days[d] = _HasRecording(dvr, day.AddHours(h), TimeSpan.FromHours(1));
                }
            }
            return true;
        }

        /// <summary>1440 flags, one per minute of the day.</summary>
        public bool GetRecordedMinutes(int site, int cam, DateTime day, out bool[] minutes)
        {
            minutes = null;
            SimulatedDvrStore.Dvr dvr = _GetSiteDvr(site);
            if (SimulatedDvrStore.GetCamera(dvr, cam) == null)
            {
                return false;
            }
            minutes = new bool[1440];
            for (int m = 0; m < 1440; m++)
            {
                minutes[m] = _HasRecording(dvr, day.Date.AddMinutes(m), TimeSpan.FromMinutes(1));
            }
            return true;
        }

        /// <summary>The recorded frame at or after t, or the next or previous one; false if none.</summary>
        public bool GetRecordedImage(int site, int cam, DateTime t, SearchDirection direction, out DivisImageData data)
        {
            data = null;
            SimulatedDvrStore.Dvr dvr = _GetSiteDvr(site);
            SimulatedDvrStore.Camera camera = SimulatedDvrStore.GetCamera(dvr, cam);
            DateTime found;
            int dir = direction == SearchDirection.Next ? 1 : (direction == SearchDirection.Previous ? -1 : 0);
            if (camera == null || !SimulatedDvrStore.FindRecordedTime(dvr, cam, t, dir, out found))
            {
                return false;
            }
            SimulatedDvrStore.Frame f = SimulatedDvrStore.RenderFrame(dvr, cam, found, camera.Brightness, camera.Contrast, camera.Hue, camera.Saturation);
            data = new DivisImageData { ConnectionState = ConnectionStateInfo.CONNECTED, Channel = cam, BitmapData = f.Data, Width = f.Width, Height = f.Height, Timestamp = found };
            return true;
        }

        /// <summary>True if [start, start + length) overlaps the recorded window outside the daily gap.</summary>
        private static bool _HasRecording(SimulatedDvrStore.Dvr dvr, DateTime start, TimeSpan length)
        {
            if (start.Hour == SimulatedDvrStore.GapStartHour && start + length <= start.Date.AddHours(SimulatedDvrStore.GapStartHour + 1))
            {
                return false;
            }
            DateTime now = SimulatedDvrStore.GetDvrTime(dvr);
            return start <= now && start + length > now.AddDays(-SimulatedDvrStore.RecordedDays);
        }

        #endregion

        #region Helpers

        private bool _GetSite(int site, out string serial, out string user)
        {
            lock (_lock)
            {
                serial = user = null;
                if (site < 0 || site >= _sites.Count || _sites[site].Serial == null)
                {
                    return false;
                }
                serial = _sites[site].Serial;
                user = _sites[site].User;
                return true;
            }
        }

        /// <summary>The DVR of a site: the logged-in one, or the local DVR its address names.</summary>
        private SimulatedDvrStore.Dvr _GetSiteDvr(int site)
        {
            string serial, user;
            if (_GetSite(site, out serial, out user))
            {
                return SimulatedDvrStore.FindDvr(serial);
            }
            string address, key;
            lock (_lock)
            {
                if (site < 0 || site >= _sites.Count)
                {
                    return null;
                }
                address = _sites[site].Address;
                key = _sites[site].Key;
            }
            return _FindLocalDvr(address, key);
        }

        private bool _GetChannel(int ch, out SimulatedDvrStore.Dvr dvr, out SimulatedDvrStore.Camera cam)
        {
            dvr = null;
            cam = null;
            string serial, user;
            if (ch < 0 || ch >= _MaxChannels || !_GetSite(_channels[ch].Site, out serial, out user))
            {
                return false;
            }
            dvr = SimulatedDvrStore.FindDvr(serial);
            cam = SimulatedDvrStore.GetCamera(dvr, _channels[ch].Camera);
            return cam != null;
        }

        private static SimulatedDvrStore.User _FindUser(SimulatedDvrStore.Dvr dvr, string name)
        {
            if (dvr != null)
            {
                foreach (SimulatedDvrStore.User u in dvr.Users)
                {
                    if (string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return u;
                    }
                }
            }
            return null;
        }

        /// <summary>The channel's current PTZ view, including a move in progress (call under _lock).</summary>
        private static void _GetView(Channel c, out int pan, out int tilt, out int zoom)
        {
            double p = c.Pan, t = c.Tilt, z = c.Zoom;
            double moved = c.Moving == PTZCommand.None ? 0 : (DateTime.UtcNow - c.MoveStart).TotalSeconds * 10;
            switch (c.Moving)
            {
                case PTZCommand.Right: p += moved; break;
                case PTZCommand.Left: p -= moved; break;
                case PTZCommand.Up: t -= moved; break;
                case PTZCommand.Down: t += moved; break;
                case PTZCommand.ZoomIn: z += moved / 2; break;
                case PTZCommand.ZoomOut: z -= moved / 2; break;
            }
            pan = (int)p;
            tilt = (int)t;
            zoom = (int)Math.Max(0, Math.Min(40, z));
        }

        private static int _Clamp(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        private void _Trace(string text)
        {
            if (DebugConsole)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " Divis stand-in: " + text);
            }
        }

        #endregion
    }
}

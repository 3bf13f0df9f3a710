// Stand-in for the clip server's IClipStatus service: every operation works on one DVR of the shared
// stand-in state (SimulatedDvrStore), its "files" and "logs" areas, and the bookmarks submitted to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using SafeGuard.Server.Divis.ClientUtilities;
using SafeGuard.Utilities.XML.Binary;
using VideoClipBuilder.Common;
using VideoClipBuilder.Common.UserInformation;

namespace SafeGuard.ClipServer
{
    /// <summary>
    /// The single service instance. Settings are read from and written to the shared state file; builds
    /// run on worker threads (see ClipBuilder) and report through ProgressDetails kept by bookmark ID.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class ClipStatusService : IClipStatus
    {
        #region Constants

        private const int SERVER_VERSION = 2;
        private const int SERVER_VERSION_MINOR = 7;
        private static readonly string[] AREAS = { "files", "logs" };

        #endregion

        #region Private Fields

        private readonly string _serial;
        private readonly object _sync = new object();
        private readonly List<BookmarkDetails> _bookmarks = new List<BookmarkDetails>();
        private readonly Dictionary<string, ProgressDetails> _progress = new Dictionary<string, ProgressDetails>();
        private readonly Serialize _serializer = new Serialize();

        #endregion

        #region Constructor

        /// <summary>Serves the DVR with this serial number.</summary>
        public ClipStatusService(string serial)
        {
            _serial = serial;
        }

        #endregion

        #region Version and users

        public void Ping()
        {
        }

        public int GetServerVersion()
        {
            return SERVER_VERSION;
        }

        public int GetServerVersionMinor()
        {
            return SERVER_VERSION_MINOR;
        }

        public List<UserInfo> UserManagementGetUsers()
        {
            List<UserInfo> users = new List<UserInfo>();
            SimulatedDvrStore.Dvr dvr = _Dvr();
            foreach (SimulatedDvrStore.User u in dvr.Users)
            {
                UserInfo info = new UserInfo();
                info.Name = u.Name;
                info.Password = u.Password;
                info.Authority.PTZControl = u.PTZControl;
                info.Authority.Search = u.Search;
                info.Authority.Settings = u.Settings;
                info.Authority.Backup = u.Backup;
                info.Authority.Cameras = _Resize(u.Cameras, dvr.Cameras.Count);
                users.Add(info);
            }
            return users;
        }

        public bool UserManagementSetUsers(List<UserInfo> users)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                dvr.Users.Clear();
                foreach (UserInfo info in users)
                {
                    UserAuthority a = info.Authority;
                    SimulatedDvrStore.User u = new SimulatedDvrStore.User();
                    u.Name = info.Name;
                    u.Password = info.Password;
                    u.PTZControl = a.PTZControl;
                    u.Search = a.Search;
                    u.Settings = a.Settings;
                    u.Backup = a.Backup;
                    u.Cameras = _Resize(a.Cameras, dvr.Cameras.Count);
                    dvr.Users.Add(u);
                }
            });
        }

        #endregion

        #region Clip builds and server bookmarks

        public ProgressDetails GetStatus(string id)
        {
            lock (_sync)
            {
                ProgressDetails p;
                if (!_progress.TryGetValue(id, out p))
                {
                    return null;
                }
                // A copy: a worker may change the stored one while WCF serializes the answer.
                ProgressDetails copy = new ProgressDetails();
                copy.ID = p.ID;
                copy.Completed = p.Completed;
                copy.Success = p.Success;
                copy.StatusMessage = p.StatusMessage;
                copy.OverallPercentageDone = p.OverallPercentageDone;
                copy.PercentageDone = p.PercentageDone;
                copy.Mode = p.Mode;
                copy.VideoFilename = p.VideoFilename;
                return copy;
            }
        }

        /// <summary>
        /// Stores the bookmark. An empty OutputPath queues a clip build; a set OutputPath names a file of the
        /// "files" area, which completes at once (Mode 1). A bookmark still being built is not started again.
        /// </summary>
        public bool SubmitBuild(byte[] bookmark)
        {
            BookmarkDetails b = (BookmarkDetails)_serializer.FromArray(bookmark);

            ProgressDetails p = new ProgressDetails();
            p.ID = b.ID;
            p.Success = true;
            bool build = string.IsNullOrEmpty(b.BuildParameters.OutputPath);
            lock (_sync)
            {
                ProgressDetails old;
                if (_progress.TryGetValue(b.ID, out old) && !old.Completed)
                {
                    return true;
                }
                for (int i = _bookmarks.Count - 1; i >= 0; i--)
                {
                    if (_bookmarks[i].ID == b.ID)
                    {
                        _bookmarks.RemoveAt(i);
                    }
                }
                _bookmarks.Add(b);

                if (build)
                {
                    p.Mode = 0;
                    p.StatusMessage = "Queued For Processing";
                }
                else
                {
                    p.Mode = 1;
                    string file = _ResolvePath(b.BuildParameters.OutputPath);
                    if (File.Exists(file))
                    {
                        p.Completed = true;
                        p.OverallPercentageDone = 100;
                        p.PercentageDone = 100;
                        p.VideoFilename = file;
                        p.StatusMessage = "File Ready";
                    }
                    else
                    {
                        p.Completed = true;
                        p.Success = false;
                        p.StatusMessage = "File Not Found";
                    }
                }
                _progress[b.ID] = p;
            }

            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + (build ? "build" : "file") + " request " + b.ID + ": " + p.StatusMessage);
            if (build)
            {
                ClipBuilder builder = new ClipBuilder(_serial, b, p, _sync);
                Thread worker = new Thread(builder.Run);
                worker.IsBackground = true;
                worker.Start();
            }
            return true;
        }

        /// <summary>
        /// The server's own bookmarks are the DVR file requests (a set OutputPath): the client keeps its clip
        /// bookmarks locally and deletes on the server only these.
        /// </summary>
        public byte[] GetServerBookmarks()
        {
            lock (_sync)
            {
                List<BookmarkDetails> list = new List<BookmarkDetails>();
                foreach (BookmarkDetails b in _bookmarks)
                {
                    if (!string.IsNullOrEmpty(b.BuildParameters.OutputPath))
                    {
                        list.Add(b);
                    }
                }
                return _serializer.ToArray(list);
            }
        }

        public bool DeleteServerBookmark(string id)
        {
            bool found = false;
            lock (_sync)
            {
                for (int i = _bookmarks.Count - 1; i >= 0; i--)
                {
                    if (_bookmarks[i].ID == id)
                    {
                        _bookmarks.RemoveAt(i);
                        found = true;
                    }
                }
            }
            return found;
        }

        #endregion

        #region Camera setup

        public int GetMaximumSupportedCameras()
        {
            return _Dvr().Cameras.Count;
        }

        public bool[] GetCameraOutputStatus(string output)
        {
            List<SimulatedDvrStore.Camera> cameras = _Dvr().Cameras;
            bool[] status = new bool[cameras.Count];
            for (int i = 0; i < status.Length; i++)
            {
                switch (_OutputKind(output))
                {
                    case 0:
                        status[i] = cameras[i].OutputAnalog;
                        break;
                    case 1:
                        status[i] = cameras[i].OutputMain;
                        break;
                    case 2:
                        status[i] = cameras[i].OutputNetwork;
                        break;
                }
            }
            return status;
        }

        public bool SetCameraOutputStatus(bool[] status, string output)
        {
            int kind = _OutputKind(output);
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                List<int> targets = _Targets(dvr, status.Length);
                for (int i = 0; i < targets.Count; i++)
                {
                    SimulatedDvrStore.Camera cam = dvr.Cameras[targets[i]];
                    if (kind == 0)
                    {
                        cam.OutputAnalog = status[i];
                    }
                    else if (kind == 1)
                    {
                        cam.OutputMain = status[i];
                    }
                    else
                    {
                        cam.OutputNetwork = status[i];
                    }
                }
            });
        }

        public bool[] GetVideoLossAlertStatus()
        {
            List<SimulatedDvrStore.Camera> cameras = _Dvr().Cameras;
            bool[] status = new bool[cameras.Count];
            for (int i = 0; i < status.Length; i++)
            {
                status[i] = cameras[i].VideoLossAlert;
            }
            return status;
        }

        public bool SetVideoLossAlertStatus(bool[] status)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                List<int> targets = _Targets(dvr, status.Length);
                for (int i = 0; i < targets.Count; i++)
                {
                    dvr.Cameras[targets[i]].VideoLossAlert = status[i];
                }
            });
        }

        public int[] GetCameraFrameRate()
        {
            List<SimulatedDvrStore.Camera> cameras = _Dvr().Cameras;
            int[] rates = new int[cameras.Count];
            for (int i = 0; i < rates.Length; i++)
            {
                rates[i] = cameras[i].FrameRate;
            }
            return rates;
        }

        public bool SetCameraFrameRate(int[] rates)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                List<int> targets = _Targets(dvr, rates.Length);
                for (int i = 0; i < targets.Count; i++)
                {
                    dvr.Cameras[targets[i]].FrameRate = Math.Max(0, Math.Min(99, rates[i]));
                }
            });
        }

        public int[] GetCameraResolution()
        {
            List<SimulatedDvrStore.Camera> cameras = _Dvr().Cameras;
            int[] resolutions = new int[cameras.Count];
            for (int i = 0; i < resolutions.Length; i++)
            {
                resolutions[i] = cameras[i].Resolution;
            }
            return resolutions;
        }

        public bool SetCameraResolution(int[] resolutions)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                List<int> targets = _Targets(dvr, resolutions.Length);
                for (int i = 0; i < targets.Count; i++)
                {
                    dvr.Cameras[targets[i]].Resolution = (resolutions[i] == 1) ? 1 : 0;
                }
            });
        }

        public bool[] GetCameraEnabledStatus()
        {
            List<SimulatedDvrStore.Camera> cameras = _Dvr().Cameras;
            bool[] status = new bool[cameras.Count];
            for (int i = 0; i < status.Length; i++)
            {
                status[i] = cameras[i].Enabled;
            }
            return status;
        }

        public bool SetCameraEnabledStatus(bool[] status)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                for (int i = 0; i < status.Length && i < dvr.Cameras.Count; i++)
                {
                    dvr.Cameras[i].Enabled = status[i];
                }
            });
        }

        public bool SetCameraName(int camera, string name)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                dvr.Cameras[camera].Name = name;
            });
        }

        #endregion

        #region PTZ and DVR

        public string[] GetSupportedPTZCameraTypes()
        {
            return (string[])SimulatedDvrStore.PTZTypeNames.Clone();
        }

        public bool GetPTZTypeInformation(int type, out PTZCameraTypeParameters parameters)
        {
            parameters = null;
            if (type < 0 || type >= SimulatedDvrStore.PTZTypeNames.Length)
            {
                return false;
            }
            parameters = new PTZCameraTypeParameters();
            parameters.Name = SimulatedDvrStore.PTZTypeNames[type];
            parameters.PTZid = 1;
            return true;
        }

        /// <summary>False (and null) when the camera has no PTZ setup.</summary>
        public bool GetCameraPTZInformation(int camera, out PTZCameraTypeParameters parameters)
        {
            parameters = null;
            SimulatedDvrStore.Camera cam = SimulatedDvrStore.GetCamera(_Dvr(), camera);
            if (cam == null || string.IsNullOrEmpty(cam.PtzType))
            {
                return false;
            }
            parameters = new PTZCameraTypeParameters();
            parameters.Name = cam.PtzType;
            parameters.PTZid = cam.PtzId;
            return true;
        }

        public bool SetCameraPTZInformation(int camera, PTZCameraTypeParameters parameters)
        {
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                SimulatedDvrStore.Camera cam = dvr.Cameras[camera];
                cam.PtzType = (parameters == null) ? null : parameters.Name;
                cam.PtzId = (parameters == null) ? 0 : parameters.PTZid;
            });
        }

        /// <summary>Re-reads the state file, as the DVR program reads its settings when it starts.</summary>
        public bool RestartDVRMain()
        {
            SimulatedDvrStore.Reload();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " DVR main restarted (state re-read)");
            return true;
        }

        public int[] GetDVRTimeEx()
        {
            DateTime t = SimulatedDvrStore.GetDvrTime(_Dvr());
            return new int[] { t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second };
        }

        public bool SetDVRTimeEx(int year, int month, int day, int hour, int minute, int second)
        {
            DateTime t = new DateTime(year, month, day, hour, minute, second);
            return _Update(delegate(SimulatedDvrStore.Dvr dvr)
            {
                dvr.ClockOffset = t - DateTime.Now;
            });
        }

        public Dictionary<string, string> GetSystemInformation()
        {
            SimulatedDvrStore.Dvr dvr = _Dvr();
            Dictionary<string, string> info = new Dictionary<string, string>();
            info["Serial Number"] = dvr.Serial;
            info["Site Name"] = dvr.SiteName;
            info["Cameras"] = dvr.Cameras.Count.ToString();
            info["DVR Time"] = SimulatedDvrStore.GetDvrTime(dvr).ToString("yyyy-MM-dd HH:mm:ss");
            info["Server Version"] = SERVER_VERSION + "." + SERVER_VERSION_MINOR;
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(SimulatedDvrStore.GetAreaFolder(dvr, AREAS[0])));
            info["Free Disk Space"] = SafeGuard.Utilities.StringManipulation.SizeMeasurementToStringConversions.FileSizeToString(drive.AvailableFreeSpace);
            return info;
        }

        #endregion

        #region Files

        public List<ServerFileInfo> GetFileList(string area)
        {
            List<ServerFileInfo> files = new List<ServerFileInfo>();
            FileInfo[] infos = new DirectoryInfo(_AreaFolder(area)).GetFiles();
            Array.Sort(infos, delegate(FileInfo a, FileInfo b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            foreach (FileInfo fi in infos)
            {
                ServerFileInfo sfi = new ServerFileInfo();
                sfi.Name = fi.Name;
                sfi.Size = fi.Length;
                sfi.Modified = fi.LastWriteTime;
                files.Add(sfi);
            }
            return files;
        }

        public bool DeleteFile(string area, string name)
        {
            string file = _AreaFile(area, name);
            if (!File.Exists(file))
            {
                return false;
            }
            File.Delete(file);
            return true;
        }

        /// <summary>The size of a file of an area, or -1. The path is a VideoFilename, "area/name" or a "files" name.</summary>
        public long GetFileSize(string path)
        {
            string file = _ResolvePath(path);
            if (!File.Exists(file))
            {
                return -1;
            }
            return new FileInfo(file).Length;
        }

        /// <summary>Up to count bytes from offset (count 0 or less: the rest of the file); null if the file is unknown.</summary>
        public byte[] GetFileChunk(string path, long offset, int count)
        {
            string file = _ResolvePath(path);
            if (!File.Exists(file))
            {
                return null;
            }
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long left = Math.Max(0, fs.Length - offset);
                int size = (int)((count <= 0) ? Math.Min(left, int.MaxValue) : Math.Min(left, count));
                byte[] data = new byte[size];
                fs.Seek(offset, SeekOrigin.Begin);
                int read = 0;
                while (read < size)
                {
                    int n = fs.Read(data, read, size - read);
                    if (n <= 0)
                    {
                        break;
                    }
                    read += n;
                }
                if (read < size)
                {
                    Array.Resize(ref data, read);
                }
                return data;
            }
        }

        /// <summary>Writes data at offset (offset 0 starts the file afresh).</summary>
        public bool PutFileChunk(string area, string name, long offset, byte[] data)
        {
            using (FileStream fs = new FileStream(_AreaFile(area, name), (offset == 0) ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Write(data, 0, data.Length);
            }
            return true;
        }

        #endregion

        #region Private Methods

        /// <summary>The served DVR in the current state (re-read when the file changed).</summary>
        private SimulatedDvrStore.Dvr _Dvr()
        {
            SimulatedDvrStore.Dvr dvr = SimulatedDvrStore.FindDvr(_serial);
            if (dvr == null)
            {
                throw new FaultException("DVR " + _serial + " is no longer in the state file");
            }
            return dvr;
        }

        /// <summary>Applies a change to the served DVR and saves the state; false if the DVR is gone.</summary>
        private bool _Update(Action<SimulatedDvrStore.Dvr> change)
        {
            bool found = false;
            SimulatedDvrStore.Update(delegate(SimulatedDvrStore.State state)
            {
                foreach (SimulatedDvrStore.Dvr dvr in state.Dvrs)
                {
                    if (string.Equals(dvr.Serial, _serial, StringComparison.OrdinalIgnoreCase))
                    {
                        change(dvr);
                        found = true;
                        break;
                    }
                }
            });
            return found;
        }

        private static bool[] _Resize(bool[] flags, int count)
        {
            bool[] result = new bool[count];
            for (int i = 0; flags != null && i < flags.Length && i < count; i++)
            {
                result[i] = flags[i];
            }
            return result;
        }

        /// <summary>
        /// The camera each element of a camera-setup array applies to: element n is camera n, except that
        /// an array as long as the count of enabled cameras (and shorter than the camera count) lists the
        /// enabled cameras in order, as the client's Change Camera Settings sends only the cameras it shows.
        /// </summary>
        private static List<int> _Targets(SimulatedDvrStore.Dvr dvr, int length)
        {
            List<int> enabled = new List<int>();
            List<int> targets = new List<int>();
            for (int i = 0; i < dvr.Cameras.Count; i++)
            {
                if (dvr.Cameras[i].Enabled)
                {
                    enabled.Add(i);
                }
                if (i < length)
                {
                    targets.Add(i);
                }
            }
            return (length < dvr.Cameras.Count && length == enabled.Count) ? enabled : targets;
        }

        /// <summary>0 "analog", 1 "main", 2 "network", -1 anything else.</summary>
        private static int _OutputKind(string output)
        {
            switch ((output ?? string.Empty).ToLowerInvariant())
            {
                case "analog":
                    return 0;
                case "main":
                    return 1;
                case "network":
                    return 2;
                default:
                    return -1;
            }
        }

        /// <summary>The full path of an area folder ("files" or "logs").</summary>
        private string _AreaFolder(string area)
        {
            return Path.GetFullPath(SimulatedDvrStore.GetAreaFolder(_Dvr(), area));
        }

        /// <summary>A file directly inside an area.</summary>
        private string _AreaFile(string area, string name)
        {
            return Path.Combine(_AreaFolder(area), name);
        }

        /// <summary>
        /// Turns a server path into a file: a full path (as in VideoFilename) as it is, "area/name", or a
        /// bare name of "files".
        /// </summary>
        private string _ResolvePath(string path)
        {
            if (Path.IsPathRooted(path))
            {
                return path;
            }
            string[] parts = path.Split('/');
            return (parts.Length == 2) ? _AreaFile(parts[0], parts[1]) : _AreaFile(AREAS[0], path);
        }

        #endregion
    }
}

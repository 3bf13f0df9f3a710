/*
 * Works on the files of one area of a site's video clip server. Each call packs its arguments into
 * a new state object and passes it to RunWithSplash, which runs a worker method through a
 * ProgressSplash. The worker connects with ConnectClipServer, makes one or more IClipStatus calls,
 * and closes the connection. It reports any error as text through async_cb and returns whether it
 * succeeded. The caller gets that result from the dialog and reads any output from the state
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using SafeGuard.Server.Divis;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Lists, deletes and fetches the files of a clip server area ("files" for File Download, "logs"
    /// for the debug logs) under a ProgressSplash. The WCF work runs on the splash's worker thread
    /// and touches no WPF object; results are read back on the UI thread after the splash closes.
    /// </summary>
    public class AsynchronousFileManagement
    {
        /// <summary>
        /// Area names sent to the server. ServerPath joins them with file names for size and chunk
        /// requests.
        /// </summary>
        internal const string AREA_FILES = "files";
        internal const string AREA_LOGS = "logs";
        /// <summary>
        /// Largest number of bytes asked for in one GetFileChunk call. A 300000-byte file takes
        /// requests of 128000, 128000 and 44000 bytes.
        /// </summary>
        private const int CHUNK_SIZE = 128000;

        public class FileDateItem
        {
            public string FileName { get; set; }
            public DateTime FileDate { get; set; }
            public long FileSize { get; set; }
        }

        /// <summary>
        /// A new one is made for each call. The UI thread fills in the inputs, the worker writes
        /// Files, and the UI thread reads Files only after the splash has returned.
        /// </summary>
        private class FileManagementStateInfo
        {
            public DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
            public string Area { get; set; }
            public string FileName { get; set; }
            public string LocalFile { get; set; }
            public List<FileDateItem> Files { get; set; }
        }

        #region Public Members
        public bool GetFileListing(Window owner, DivisHighLevelAPI.ConnectionParameters cp, out List<FileDateItem> files)
        {
            return GetFileListing(owner, cp, AREA_FILES, out files);
        }

        public bool DeleteFile(Window owner, DivisHighLevelAPI.ConnectionParameters cp, string filename)
        {
            return DeleteFile(owner, cp, AREA_FILES, filename);
        }
        #endregion

        #region Internal Members
        internal bool GetFileListing(Window owner, DivisHighLevelAPI.ConnectionParameters cp, string area, out List<FileDateItem> files)
        {
            FileManagementStateInfo s = new FileManagementStateInfo { ServerConnectionInfo = cp, Area = area };
            bool rv = RunWithSplash(owner, "[Files] Please Wait...", "Reading the file list...", _DoGetFileListing, s);
            // files is never null: a failed call, or a worker that left Files unset, gives an
            // empty list.
            files = (rv && s.Files != null) ? s.Files : new List<FileDateItem>();
            return rv;
        }

        internal bool DeleteFile(Window owner, DivisHighLevelAPI.ConnectionParameters cp, string area, string filename)
        {
            FileManagementStateInfo s = new FileManagementStateInfo { ServerConnectionInfo = cp, Area = area, FileName = filename };
            return RunWithSplash(owner, "[Files] Please Wait...", "Deleting " + filename + "...", _DoDeleteFile, s);
        }

        /// <summary>
        /// Copies a server file to local_file with GetFileSize and GetFileChunk.
        /// </summary>
        internal bool DownloadFile(Window owner, DivisHighLevelAPI.ConnectionParameters cp, string area, string filename, string local_file)
        {
            FileManagementStateInfo s = new FileManagementStateInfo { ServerConnectionInfo = cp, Area = area, FileName = filename, LocalFile = local_file };
            return RunWithSplash(owner, "[Files] Please Wait...", "Saving " + filename + "...", _DoDownloadFile, s);
        }

        /// <summary>
        /// The path GetFileSize and GetFileChunk take for a file of an area.
        /// </summary>
        internal static string ServerPath(string area, string filename)
        {
            // For example, "logs" and "a.txt" give "logs/a.txt". Listing and deletion instead pass
            // the area and the name separately.
            return area + "/" + filename;
        }

        /// <summary>
        /// Shows a ProgressSplash that runs work; true when work returned true.
        /// </summary>
        internal static bool RunWithSplash(Window owner, string title, string message, ProgressSplash.ProgressCallbackDelegate work, object state)
        {
            // With no owner the splash is centered on the screen.
            WindowStartupLocation location = (owner != null) ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(owner, location, title, message);
            ProgressSplash ps = new ProgressSplash();
            ps.Callback = new ProgressSplash.ProgressSplashCallback(work, state, psia);
            // Any result from ShowDialog other than true counts as failure.
            return ps.ShowDialog() == true;
        }

        /// <summary>
        /// Worker thread: a connected client for the site's clip server, or null after reporting the
        /// error through async_cb.
        /// </summary>
        internal static WCFClientHelper<IClipStatus> ConnectClipServer(DivisHighLevelAPI.ConnectionParameters cp, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            if ((cp == null) || (cp.VideoClipServer == null))
            {
                // BeginInvoke posts the message without waiting for it, so the worker goes
                // straight on to return null.
                async_cb.BeginInvoke("Error, no video clip server is known for this site.", null, null);
                return null;
            }

            WCFClientHelper<IClipStatus> helper = new WCFClientHelper<IClipStatus>();
            helper.IPAddress = cp.VideoClipServer.IPAddress;
            helper.Port = cp.VideoClipServer.Port;
            helper.ServiceName = cp.VideoClipServer.ServiceName;
            // With the helper's default of one retry, this makes up to two attempts, 500 ms apart.
            if (helper.IsConnected())
            {
                return helper;
            }

            async_cb.BeginInvoke("Error, could not connect to the video clip server at " + cp.VideoClipServer.IPAddress + ":" + cp.VideoClipServer.Port + ". " + helper.ErrorMessage, null, null);
            // Close releases the channel factory left over from the failed attempts.
            helper.Close();
            return null;
        }
        #endregion

        #region Worker Thread Members
        private bool _DoGetFileListing(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            FileManagementStateInfo s = (FileManagementStateInfo)state;
            WCFClientHelper<IClipStatus> helper = ConnectClipServer(s.ServerConnectionInfo, async_cb);
            if (helper == null)
            {
                return false;
            }

            bool rv = false;
            string msg = "Error, the file list could not be read.";
            try
            {
                List<ServerFileInfo> list = helper.TheService.GetFileList(s.Area);
                s.Files = new List<FileDateItem>();
                // A null list from the server still counts as success, with no files.
                if (list != null)
                {
                    foreach (ServerFileInfo f in list)
                    {
                        s.Files.Add(new FileDateItem { FileName = f.Name, FileDate = f.Modified, FileSize = f.Size });
                    }
                }
                rv = true;
            }
            catch (Exception ex)
            {
                msg += " " + ex.Message;
            }
            // Closed on both outcomes, before any error is reported, so no channel stays open
            // after the worker returns.
            helper.Close();

            if (!rv)
            {
                async_cb.BeginInvoke(msg, null, null);
            }
            return rv;
        }

        private bool _DoDeleteFile(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            FileManagementStateInfo s = (FileManagementStateInfo)state;
            WCFClientHelper<IClipStatus> helper = ConnectClipServer(s.ServerConnectionInfo, async_cb);
            if (helper == null)
            {
                return false;
            }

            bool rv = false;
            string msg = "Error, " + s.FileName + " could not be deleted.";
            try
            {
                // If the server returns false without an exception, the base message is reported
                // with no detail.
                rv = helper.TheService.DeleteFile(s.Area, s.FileName);
            }
            catch (Exception ex)
            {
                msg += " " + ex.Message;
            }
            helper.Close();

            if (!rv)
            {
                async_cb.BeginInvoke(msg, null, null);
            }
            return rv;
        }

        private bool _DoDownloadFile(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            FileManagementStateInfo s = (FileManagementStateInfo)state;
            WCFClientHelper<IClipStatus> helper = ConnectClipServer(s.ServerConnectionInfo, async_cb);
            if (helper == null)
            {
                return false;
            }

            bool rv = false;
            string msg = "Error, " + s.FileName + " could not be saved.";
            string path = ServerPath(s.Area, s.FileName);
            try
            {
                long size = helper.TheService.GetFileSize(path);
                // A negative size leaves rv false, so no local file is created and the error is
                // reported. A size of zero creates an empty local file and succeeds.
                if (size >= 0)
                {
                    // FileMode.Create truncates an existing local file. A failure part way through
                    // leaves the bytes written so far in it.
                    using (FileStream fs = new FileStream(s.LocalFile, FileMode.Create, FileAccess.Write))
                    {
                        long offset = 0;
                        while (offset < size)
                        {
                            // The cast stays in range because the minimum never exceeds
                            // CHUNK_SIZE. Offset advances by the bytes actually received, so a
                            // short chunk is followed by a request for the rest.
                            byte[] data = helper.TheService.GetFileChunk(path, offset, (int)Math.Min(CHUNK_SIZE, size - offset));
                            if ((data == null) || (data.Length == 0))
                            {
                                // An empty reply would otherwise leave offset unchanged and loop
                                // forever.
                                throw new IOException("The server sent no data at offset " + offset + ".");
                            }
                            fs.Write(data, 0, data.Length);
                            offset += data.Length;
                        }
                    }
                    rv = true;
                }
            }
            catch (Exception ex)
            {
                msg += " " + ex.Message;
            }
            helper.Close();

            if (!rv)
            {
                async_cb.BeginInvoke(msg, null, null);
            }
            return rv;
        }
        #endregion
    }
}

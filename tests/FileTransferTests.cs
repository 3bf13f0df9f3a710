/*
 * Tests a full clip download. A random file is written into the "files" area of DVR SG0001,
 * ClipStatusService is hosted on a free loopback port, and a started FileDownload is queued in
 * FileDownloadManager. The test waits for TransferComplete, then checks the result, the reference
 * ID, a byte-for-byte copy and that the manager no longer lists the download.
 */
using System;
using System.IO;
using System.Threading;
using SafeGuard.ClipServer;
using SafeGuard.Server.Divis.ClientUtilities;
using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.UI.FileTransfer;
using VideoClipBuilder.Common;
using Xunit;
using DH = SafeGuard.Server.Divis.DivisHighLevelAPI;

namespace SafeGuard.Tests
{
    /// <summary>
    /// The Download Manager's download of a finished clip (FileDownload queued in FileDownloadManager), from a
    /// clip server on this machine.
    /// </summary>
    public class FileTransferTests
    {
        [Fact]
        public void QueuedDownload_FetchesServerFile_AndReportsSuccess()
        {
            // Each run gets its own state file under a new temp folder, so the DVR store starts
            // empty.
            Environment.SetEnvironmentVariable("SAFEGUARD_STANDIN_STATE", Path.Combine(Path.GetTempPath(), "sgstate_" + Guid.NewGuid().ToString("N"), "dvr-state.xml"));
            byte[] clip = new byte[300000];
            // The fixed seed 7 gives the same 300000 bytes on every run.
            new Random(7).NextBytes(clip);
            // FindDvr looks up "SG0001", the same serial the hosted service is built with, so the
            // server can reach the file.
            string remote = Path.Combine(SimulatedDvrStore.GetAreaFolder(SimulatedDvrStore.FindDvr("SG0001"), "files"), "clip.mp4");
            File.WriteAllBytes(remote, clip);
            DH.ConnectionParameters.VideoClipServerInfo server = new DH.ConnectionParameters.VideoClipServerInfo();
            server.IPAddress = "127.0.0.1";
            server.Port = DownloadManagerTests.FreePort();
            server.ServiceName = new VideoBuildParameters().BuildServerServiceName;
            WCFServerHelper<IClipStatus> host = new WCFServerHelper<IClipStatus>();
            host.ServiceName = server.ServiceName;
            host.Port = server.Port;
            // The host listens on the port and service name that the download's server info names.
            Assert.True(host.Start(new ClipStatusService("SG0001"), typeof(IClipStatus)), host.ErrorMessage);
            try
            {
                ProgressDetails progress = new ProgressDetails();
                progress.ID = Guid.NewGuid().ToString();
                progress.VideoFilename = remote;
                string local = Path.Combine(Path.GetTempPath(), progress.ID + ".mp4");
                FileDownloadManager manager = new FileDownloadManager();
                FileDownload download = new FileDownload();
                download.TrackChunks = true;
                TransferCompleteEventArgs result = null;
                ManualResetEvent done = new ManualResetEvent(false);
                download.TransferComplete += (s, e) => { result = e; done.Set(); };

                download.Start(server, progress, local, 128000, false);
                manager.Add(download);

                Assert.True(done.WaitOne(30000));
                Assert.True(result.Success, result.ErrorMessage);
                // The success text is carried in the ErrorMessage field as well.
                Assert.Contains("Download Success", result.ErrorMessage);
                // RefernceID returns the progress ID, which lets a caller match a completion to
                // its row.
                Assert.Equal(progress.ID, result.RefernceID);
                Assert.Equal(clip, File.ReadAllBytes(local));
                // A finished download is no longer listed as downloading.
                Assert.False(manager.IsDownloading(progress.ID));
            }
            finally
            {
                host.Stop();
            }
        }
    }
}

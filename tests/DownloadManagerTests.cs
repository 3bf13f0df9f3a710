/*
 * Tests the Download Manager's bookmark queue and its WCF receiver. Most bookmarks name a loopback
 * port where nothing listens, so sending fails and the retry, delay and status paths run without a
 * server. The queue tests cover how a delay is stored, how repeated IDs and entries that were
 * already submitted are handled, how a failed connect is retried, and how status polling behaves
 * when an entry is removed mid-tick. One test hosts ClipStatusService in the test process so a
 * bookmark is built right through to completion.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SafeGuard.ClipServer;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;
using wpfClientDownloader;
using Xunit;
using DH = SafeGuard.Server.Divis.DivisHighLevelAPI;

namespace SafeGuard.Tests
{
    /// <summary>
    /// The Download Manager's queue rules (DownloadClientBookmarkManager) and its WCF receiver
    /// (BookmarkTransfer).
    /// </summary>
    public class DownloadManagerTests
    {
        #region Helpers

        /// <summary>
        /// Binding port 0 makes the OS choose a free loopback port. The port is read back and the
        /// listener stopped, so the port is free to hand to a clip server setting.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A bookmark whose clip server is a loopback port where nothing listens.
        /// </summary>
        private static BookmarkDetails _Bookmark()
        {
            BookmarkDetails b = new BookmarkDetails();
            b.ConnectionInformation = new DH.ConnectionParameters();
            b.ConnectionInformation.VideoClipServer = new DH.ConnectionParameters.VideoClipServerInfo();
            b.ConnectionInformation.VideoClipServer.IPAddress = "127.0.0.1";
            b.ConnectionInformation.VideoClipServer.Port = FreePort();
            // The service name comes from a default VideoBuildParameters, the same source the
            // hosting tests use for their server.
            b.ConnectionInformation.VideoClipServer.ServiceName = new VideoBuildParameters().BuildServerServiceName;
            return b;
        }

        #endregion

        [Fact]
        public void Add_IntDelay_BecomesAbsoluteTimeShownInStatus()
        {
            DownloadClientBookmarkManager m = new DownloadClientBookmarkManager();
            BookmarkDetails b = _Bookmark();
            // An int delay is given here. After Add, the same key is expected to hold a DateTime
            // two hours ahead.
            b.OtherData["processclipdelay"] = 2;
            DateTime before = DateTime.Now;

            Assert.True(m.Add(b));

            DateTime when = (DateTime)b.OtherData["processclipdelay"];
            // The range runs from the time before Add plus 2 h to the time after Add plus 2 h,
            // which brackets the moment Add converted it.
            Assert.InRange(when, before.AddHours(2), DateTime.Now.AddHours(2));
            // Both sides format the DateTime with ToString, so the check does not depend on the
            // culture's date format.
            Assert.Equal("Will Send At : " + when.ToString(), m.GetProgressFromLocalList(b.ID).StatusMessage);
            Assert.True(m.IsPending());
        }

        [Fact]
        public void Add_RepeatedId_IsIgnored()
        {
            DownloadClientBookmarkManager m = new DownloadClientBookmarkManager();
            BookmarkDetails b = _Bookmark();
            // A one-hour delay keeps the bookmark queued, so nothing is sent during the test.
            b.OtherData["processclipdelay"] = 1;
            Assert.True(m.Add(b));
            m.SetProgressMessage(b.ID, "kept");

            // A second Add with the same ID returns false and leaves the "kept" status as it was.
            Assert.False(m.Add(b));
            Assert.Equal("kept", m.GetProgressFromLocalList(b.ID).StatusMessage);
        }

        [Fact]
        public void AddToAlreadySubmitted_KeepsExistingStatus()
        {
            DownloadClientBookmarkManager m = new DownloadClientBookmarkManager();
            m.RaiseStatusEvent = false;
            BookmarkDetails submitted = _Bookmark();
            m.AddToAlreadySubmitted(submitted);
            // An entry that was already submitted starts with the status "Waiting For Status.".
            Assert.Equal("Waiting For Status.", m.GetProgressFromLocalList(submitted.ID).StatusMessage);
            m.SetProgressMessage(submitted.ID, "Building 50%");

            // Adding it again must not reset the progress it has already made.
            m.AddToAlreadySubmitted(submitted);

            Assert.Equal("Building 50%", m.GetProgressFromLocalList(submitted.ID).StatusMessage);
        }

        [Fact]
        public void Send_ToSilentClipServer_ReportsRetryThroughProgressStatus()
        {
            DownloadClientBookmarkManager m = new DownloadClientBookmarkManager();
            BookmarkDetails b = _Bookmark();
            string seen = null;
            ManualResetEvent retry = new ManualResetEvent(false);
            m.ProgressStatus += (s, e) =>
            {
                if (e.Progress.ID == b.ID && e.Progress.StatusMessage.StartsWith("Connect Failed, Will Retry At : "))
                {
                    seen = e.Progress.StatusMessage;
                    retry.Set();
                }
            };

            // No delay is set, so Add tries to send at once, to a port where nothing listens.
            m.Add(b);

            Assert.True(retry.WaitOne(30000));
            // After the failed connect, processclipdelay holds the retry time as a DateTime. That
            // is the same value the status message shows.
            Assert.Equal("Connect Failed, Will Retry At : " + ((DateTime)b.OtherData["processclipdelay"]).ToString(), seen);
            Assert.True(m.IsPending());
        }

        [Fact]
        public void StatusTick_EntryDeletedDuringTick_IsReportedAndPollingGoesOn()
        {
            DownloadClientBookmarkManager m = new DownloadClientBookmarkManager();
            BookmarkDetails first = _Bookmark();
            BookmarkDetails second = _Bookmark();
            // Both entries count as already submitted, so each status tick polls them both.
            m.AddToAlreadySubmitted(first);
            m.AddToAlreadySubmitted(second);
            string deleted = null;
            string kept = null;
            string deletedStatus = null;
            ManualResetEvent deletedReported = new ManualResetEvent(false);
            ManualResetEvent keptReportedAgain = new ManualResetEvent(false);
            m.ProgressStatus += (s, e) =>
            {
                // Only the first report reaches this branch. It removes the other entry while the
                // tick is still going through its list.
                if (deleted == null)
                {
                    // The UI deletes the other row while the tick is still reporting.
                    kept = e.Progress.ID;
                    deleted = kept == first.ID ? second.ID : first.ID;
                    m.RemoveProgressFromLocalList(deleted);
                }
                else if (e.Progress.ID == deleted)
                {
                    deletedStatus = e.Progress.StatusMessage;
                    deletedReported.Set();
                }
                else if (deletedReported.WaitOne(0) && e.Progress.ID == kept)
                {
                    keptReportedAgain.Set();
                }
            };

            Assert.True(deletedReported.WaitOne(30000));
            // The entry removed during the tick is still reported once, with "Connection Lost.".
            Assert.Equal("Connection Lost.", deletedStatus);
            Assert.True(keptReportedAgain.WaitOne(30000));
        }

        [Fact]
        public void Submit_ToClipServer_IsBuiltAndReportedComplete()
        {
            // SAFEGUARD_STANDIN_STATE is pointed at a file in a new temp folder, so each run keeps
            // its own state file.
            Environment.SetEnvironmentVariable("SAFEGUARD_STANDIN_STATE", Path.Combine(Path.GetTempPath(), "sgstate_" + Guid.NewGuid().ToString("N"), "dvr-state.xml"));
            BookmarkDetails b = _Bookmark();
            b.CameraNumber = 0;
            // The clip covers a 5 s span that ended 15 s ago, so the whole span lies in the past.
            b.StartDate = DateTime.Now.AddSeconds(-20);
            b.EndDate = DateTime.Now.AddSeconds(-15);
            WCFServerHelper<IClipStatus> server = new WCFServerHelper<IClipStatus>();
            server.ServiceName = b.ConnectionInformation.VideoClipServer.ServiceName;
            server.Port = b.ConnectionInformation.VideoClipServer.Port;
            // The service is hosted on the bookmark's own port and service name, so the manager's
            // connect reaches it. ErrorMessage explains a failed start.
            Assert.True(server.Start(new ClipStatusService("SG0001"), typeof(IClipStatus)), server.ErrorMessage);
            try
            {
                DownloadClientBookmarkManager m = new DownloadClientBookmarkManager();
                ProgressDetails done = null;
                ManualResetEvent completed = new ManualResetEvent(false);
                m.ProgressStatus += (s, e) =>
                {
                    if (e.Progress.ID == b.ID && e.Progress.Completed)
                    {
                        done = e.Progress;
                        completed.Set();
                    }
                };

                m.Add(b);

                // A completed report is expected to carry success, 100 percent and a path to a
                // file that exists. After it, nothing is left pending.
                Assert.True(completed.WaitOne(60000));
                Assert.True(done.Success, done.StatusMessage);
                Assert.Equal(100, done.OverallPercentageDone);
                Assert.True(File.Exists(done.VideoFilename));
                Assert.False(m.IsPending());
            }
            finally
            {
                // Stopping in finally frees the port even when an assert fails.
                server.Stop();
            }
        }

        [Fact]
        public void BookmarkTransfer_StartProcessing_HandsBookmarkToSubscriber()
        {
            BookmarkTransfer t = new BookmarkTransfer();
            BookmarkDetails b = _Bookmark();
            BookmarkDetails received = null;
            t.BookmarkReceived += (s, e) => received = e.Bookmark;

            // No wait follows this call, so BookmarkReceived must be raised before StartProcessing
            // returns.
            Assert.True(t.StartProcessing(b));

            // Assert.Same requires the very instance that was passed in.
            Assert.Same(b, received);
        }
    }
}

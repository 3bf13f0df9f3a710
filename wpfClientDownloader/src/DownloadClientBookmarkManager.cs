/*
 * Queues bookmarks for sending to a video clip server over WCF and tracks each one's progress by
 * ID. A one-second timer drives the work. On each tick it takes at most one due bookmark from the
 * pending list and submits it. A sent bookmark moves to the submitted list; a failed one is
 * requeued 30 seconds later. The tick then polls the server for every tracked ID and raises
 * ProgressStatus. Pending, submitted and progress state each have their own lock, and the shown
 * code never holds two at once, so the UI can add, query and remove entries while the timer runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VideoClipBuilder.Common;
using SafeGuard.WCF.Utilities;

namespace wpfClientDownloader
{
    public class DownloadClientBookmarkManager
    {
        #region Public PRoperties

        #region Event Handler

        /// <summary>
        /// Bookmark is set only when the server answered and the ID is still in the pending or
        /// submitted list; for unanswered IDs only Progress is filled.
        /// </summary>
        public class ProgressStatusEventArgs : EventArgs
        {
            public ProgressDetails Progress { get; set; }
            public BookmarkDetails Bookmark { get; set; }
        }
        public delegate void ProgressStatusDelegate(object sender, ProgressStatusEventArgs e);
        public event ProgressStatusDelegate ProgressStatus;

        #endregion

        /// <summary>
        /// This is to enable/disable the raising of events. This is primarily used by the
        /// user interface to signal the that it no longer requires status updates (to speed
        /// regular maintenance checks)
        /// </summary>
        public bool RaiseStatusEvent { get; set; }

        #endregion

        #region Public Methods

        public DownloadClientBookmarkManager()
        {
            _t = new Timer(new TimerCallback(_t_cb));
            // The first tick comes one second after construction; each tick suspends the timer and
            // re-arms it when done, so ticks never overlap.
            _t.Change(TIMER_INTERVAL, TIMER_INTERVAL);
            RaiseStatusEvent = true;
        }

        /// <summary>
        /// This method adds a 'Bookmark' to a list to be process every TICK
        /// automatically
        /// </summary>
        /// <param name="bookmark"></param>
        public bool Add(BookmarkDetails bookmark)
        {
            bool bRetVal = false;
            // A bookmark whose ID is already pending or submitted is ignored and Add returns
            // false, leaving its progress entry untouched.
            if (!_Exists(bookmark.ID))
            {
                lock (_sync_bookmarks_pending)
                {
                    this._bookmark_pending.Add(bookmark);
                    bRetVal = true;
                }

                // Registering progress at once lets the status loop report the bookmark before it
                // is sent; this replaces any earlier entry for the ID.
                ProgressDetails p = new ProgressDetails();
                p.Completed = false;
                p.ID = bookmark.ID;
                p.Mode = 0;
                p.Success = true;
                p.StatusMessage = "Waiting To Send.";

                // An int under this key is a delay in hours, turned into the absolute send time
                // the timer compares against: 2 added at 10:00 becomes 12:00, shown as 'Will Send
                // At : ' plus that time. A DateTime already stored, as on a retry, is kept
                // unchanged.
                if (bookmark.OtherData.ContainsKey(KEY_PROCESSDELAY))
                {
                    if (bookmark.OtherData[KEY_PROCESSDELAY] is int)
                    {
                        bookmark.OtherData[KEY_PROCESSDELAY] = DateTime.Now.AddHours((int)bookmark.OtherData[KEY_PROCESSDELAY]);
                        p.StatusMessage = TEXT_WAITINGTOSEND + ((DateTime)bookmark.OtherData[KEY_PROCESSDELAY]).ToString();
                    }
                }

                this._SetProgress(p);
            }
            return bRetVal;
        }

        /// <summary>
        /// When the ID has an entry, progress receives the stored object itself, so changing it
        /// changes the tracked entry; otherwise progress keeps whatever the caller passed in.
        /// </summary>
        public bool GetProgressFromLocalList(string id, ref ProgressDetails progress)
        {
            bool bRetVal = false;
            if (!string.IsNullOrEmpty(id))
            {
                lock (this._sync_progress)
                {
                    bRetVal = this._progress.ContainsKey(id);
                    if (bRetVal)
                    {
                        progress = this._progress[id];
                    }
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Removing the entry stops the timer polling and reporting this ID, because the status
        /// loop walks only the progress dictionary.
        /// </summary>
        public void RemoveProgressFromLocalList(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                lock (this._sync_progress)
                {
                    if (this._progress.ContainsKey(id))
                    {
                        this._progress.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null, empty or unknown ID.
        /// </summary>
        public ProgressDetails GetProgressFromLocalList(string id)
        {
            ProgressDetails retVal = null;
            GetProgressFromLocalList(id, ref retVal);
            return retVal;
        }

        /// <summary>
        /// Null progress or progress without an ID is ignored.
        /// </summary>
        private void _SetProgress(ProgressDetails progress)
        {
            lock (this._sync_progress)
            {
                if (
                    (progress != null) &&
                    (!string.IsNullOrEmpty(progress.ID)))
                {
                    this._progress[progress.ID] = progress;
                }
            }
        }

        /// <summary>
        /// Only changes an existing entry; an unknown ID does not create one.
        /// </summary>
        public void SetProgressMessage(string id, string message)
        {
            lock (this._sync_progress)
            {
                if (
                    (!string.IsNullOrEmpty(id)) &&
                    this._progress.ContainsKey(id))
                {
                    this._progress[id].StatusMessage = message;
                }
            }
        }
        /// <summary>
        /// Adds a bookmark to the submitted list and does not send it to the server.
        /// This is used when we already know that the bookmark has been sent but the
        /// tracking was lost (application restart, etc.)
        /// </summary>
        /// <param name="bookmark"></param>
        private void _AddToSubmittedList(BookmarkDetails bookmark)
        {
            lock (_sync_bookmarks_submitted)
            {
                this._bookmark_submitted.Add(bookmark);
            }
        }

        public void AddToAlreadySubmitted(BookmarkDetails bookmark)
        {
            // An ID already in either list is not added twice, but the progress step below still
            // runs.
            if (!this._Exists(bookmark.ID))
            {
                this._AddToSubmittedList(bookmark);
            }

            ProgressDetails p = new ProgressDetails();
            p.Completed = false;
            p.ID = bookmark.ID;
            p.Mode = 0;
            p.Success = true;
            p.StatusMessage = "Waiting For Status.";
            // An existing progress entry wins, so a status already known for this ID is not reset
            // to 'Waiting For Status.'.
            bool bHasStatus = false;
            lock (_sync_progress)
            {
                if (!string.IsNullOrEmpty(p.ID))
                {
                    bHasStatus = this._progress.ContainsKey(p.ID);
                }
            }
            if (!bHasStatus)
            {
                this._SetProgress(p);
            }
        }
        /// <summary>
        /// Returns the value indicates whether we have anything that has not 
        /// been processed
        /// </summary>
        /// <returns></returns>
        public bool IsPending()
        {
            bool bRetVal = false;
            lock (_sync_bookmarks_pending)
            {
                // Delayed bookmarks count too, so this stays true while a bookmark waits for its
                // send time or a retry.
                bRetVal = this._bookmark_pending.Count > 0;
            }

            return bRetVal;
        }

        /// <summary>
        /// Pending is checked before submitted, taking each lock in turn rather than both together.
        /// </summary>
        private bool _Exists(string bookmark_id)
        {
            bool bRetVal = false;
            lock (_sync_bookmarks_pending)
            {
                for (int i = 0; i < this._bookmark_pending.Count; i++)
                {
                    if (this._bookmark_pending[i].ID == bookmark_id)
                    {
                        bRetVal = true;
                        break;
                    }
                }
            }

            if (!bRetVal)
            {
                lock (this._sync_bookmarks_submitted)
                {
                    for (int i = 0; i < this._bookmark_submitted.Count; i++)
                    {
                        if (this._bookmark_submitted[i].ID == bookmark_id)
                        {
                            bRetVal = true;
                            break;
                        }
                    }
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// When an ID is in both lists the pending entry is returned; bookmark is null when neither
        /// list holds it.
        /// </summary>
        public bool GetBookmark(string build_id, out BookmarkDetails bookmark)
        {
            bool bRetVal = false;
            bookmark = null;

            lock (this._sync_bookmarks_pending)
            {
                for (int i = 0; i < this._bookmark_pending.Count; i++)
                {
                    if (this._bookmark_pending[i].ID == build_id)
                    {
                        bRetVal = true;
                        bookmark = this._bookmark_pending[i];
                        break;
                    }
                }
            }

            // did not find it in the pending queue so check
            // the submitted queue
            if (!bRetVal)
            {
                lock (this._sync_bookmarks_submitted)
                {
                    for (int i = 0; i < this._bookmark_submitted.Count; i++)
                    {
                        if (this._bookmark_submitted[i].ID == build_id)
                        {
                            bRetVal = true;
                            bookmark = this._bookmark_submitted[i];
                            break;
                        }
                    }
                }
            }

            return bRetVal;
        }

        private bool _IsBuildRequest(BookmarkDetails b)
        {
            // An empty output path marks a request for the server to build the clip, and a set
            // path marks one to download; in the shown code this only picks the status text after
            // a successful send.
            return string.IsNullOrEmpty(b.BuildParameters.OutputPath);
        }

        #endregion

        #region CONSTANTS

        private const int TIMER_INTERVAL = 1000; // one second
        /// <summary>
        /// Holds an int hour delay when a bookmark is added and a DateTime send time after that; a
        /// bookmark without it is due at once.
        /// </summary>
        private const string KEY_PROCESSDELAY = "processclipdelay";
        private const string TEXT_WAITINGTOSEND = "Will Send At : ";
        private const string TEXT_WILLRETRYSEND = "Connect Failed, Will Retry At : ";
        /// <summary>
        /// Once a local status contains this text, server replies no longer overwrite it; a
        /// bookmark whose RequestMode contains it shows as 100% done when the server cannot be
        /// reached.
        /// </summary>
        private const string TEXT_DOWNLOADCOMPLETE = "Download Success";

        #endregion
        #region Private Memebers

        Timer _t;

        List<BookmarkDetails> _bookmark_pending = new List<BookmarkDetails>();
        List<BookmarkDetails> _bookmark_submitted = new List<BookmarkDetails>();
        /// <summary>
        /// Keyed by bookmark ID; this dictionary, not the bookmark lists, decides which IDs the
        /// timer polls and reports.
        /// </summary>
        Dictionary<string, ProgressDetails> _progress = new Dictionary<string, ProgressDetails>();

        object _sync_bookmarks_pending = new object();
        object _sync_bookmarks_submitted = new object();
        object _sync_progress = new object();

        #endregion

        #region _t_cb

        void _t_cb(object state)
        {
            // Stopping the timer first keeps a slow tick, with its network calls, from overlapping
            // the next one.
            _t.Change(Timeout.Infinite, Timeout.Infinite);

            #region Send Bookmarks

            // get a job that has not been processed
            BookmarkDetails build = null;
            lock (this._sync_bookmarks_pending)
            {
                int pending = -1;
                // Takes the first bookmark in list order that has no delay or whose send time has
                // passed, so at most one is sent per tick and delayed entries ahead of it do not
                // block it.
                for (int i = 0; i < this._bookmark_pending.Count; i++)
                {
                    if (!this._bookmark_pending[i].OtherData.ContainsKey(KEY_PROCESSDELAY))
                    {
                        pending = i;
                        break;
                    }
                    else
                    {
                        if (DateTime.Now >= (DateTime)this._bookmark_pending[i].OtherData[KEY_PROCESSDELAY])
                        {
                            pending = i;
                            break;
                        }
                    }

                }

                if (pending > -1)
                {
                    build = this._bookmark_pending[pending];
                    // Removing the bookmark before sending lets the network call run without
                    // holding the pending lock.
                    this._bookmark_pending.RemoveAt(pending);
                }
            }

            // process the bookmark
            string message = string.Empty;
            
            // Remembers the ID sent on this tick so the status loop can show it as sent even
            // though the server has no status for it yet.
            string submitted_bookmark_id = string.Empty;

            if (build != null)
            {
                if (this._SubmitBuild(build, out message))
                {
                    // adds the build into the submitted list 
                    this._AddToSubmittedList(build);
                    
                    if (this._IsBuildRequest(build))
                    {
                        message = "Sent, Waiting To Create";
                    }
                    else
                    {
                        message = "Waiting To Download";
                    }
                    
                    submitted_bookmark_id = build.ID;
                }
                else
                {
                    // A failed send gets a retry time 30 seconds out; since the key now holds a
                    // DateTime, Add keeps it and appends the bookmark to the end of the pending
                    // list.
                    build.OtherData[KEY_PROCESSDELAY] = DateTime.Now.AddSeconds(30);
                    this.Add(build);
                    message = TEXT_WILLRETRYSEND + ((DateTime)build.OtherData[KEY_PROCESSDELAY]).ToString();
                }

                // After Add has replaced the entry, p becomes the stored object and takes the
                // outcome text, e.g. 'Connect Failed, Will Retry At : ' plus the retry time.
                ProgressDetails p = new ProgressDetails();
                this.GetProgressFromLocalList(build.ID, ref p);
                if (!string.IsNullOrEmpty(message))
                {
                    p.StatusMessage = message;
                }

                this._SetProgress(p);
            }
            #endregion

            #region Get Status From Server
            // Polling runs only while a handler is attached and the UI has not turned updates off;
            // otherwise entries stay as they are.
            if (this.ProgressStatus != null && this.RaiseStatusEvent)
            {
                ProgressDetails[] tmp_progress = new ProgressDetails[0];
                lock (this._sync_progress)
                {
                    // Copying under the lock lets the remote calls below run without it; the array
                    // holds the same objects as the dictionary.
                    tmp_progress = new ProgressDetails[this._progress.Count];
                    this._progress.Values.CopyTo(tmp_progress, 0);
                }

                for (int i = 0; i < tmp_progress.Length; i++)
                {
                    string this_id = tmp_progress[i].ID;
                    // Null comes back for IDs not in the submitted list, for an unreachable server
                    // and for a failed call, and all of these take the else branch.
                    ProgressDetails result = this.GetRemoteProgress(tmp_progress[i].ID);
                    if (result != null)
                    {
                        // The entry is read again because the UI may have removed it during the
                        // remote call; a removed ID is then skipped.
                        ProgressDetails local_prog = this.GetProgressFromLocalList(result.ID);
                        if (local_prog != null)
                        {
                            // Null becomes empty so a reply with no message compares equal to a
                            // stored empty message.
                            if (string.IsNullOrEmpty(result.StatusMessage))
                            {
                                result.StatusMessage = string.Empty;
                            }

                            // A reply is stored and raised only when some field differs, so
                            // unchanged replies raise nothing, and never once the local message
                            // contains 'Download Success', which freezes that entry.
                            if (
                                (
                                (local_prog.OverallPercentageDone != result.OverallPercentageDone) ||
                                (local_prog.PercentageDone != result.PercentageDone) ||
                                (local_prog.StatusMessage != result.StatusMessage) ||
                                (local_prog.Success != result.Success) ||
                                (local_prog.VideoFilename != result.VideoFilename) ||
                                (local_prog.Mode != result.Mode) ||
                                (local_prog.Completed != result.Completed)
                                )
                                &&
                                (!local_prog.StatusMessage.Contains(TEXT_DOWNLOADCOMPLETE))
                                )
                            {
                                // The server's object becomes the local entry, so later ticks
                                // compare against the last reply.
                                this._SetProgress(result);

                                ProgressStatusEventArgs args = new ProgressStatusEventArgs();
                                BookmarkDetails b;
                                if (this.GetBookmark(result.ID, out b))
                                {
                                    args.Bookmark = b;
                                }
                                args.Progress = result;

                                this.ProgressStatus(this, args);
                            }
                        }
                    }
                    else
                    {
                        // Unanswered IDs are reported on every tick, with Bookmark left null.
                        ProgressStatusEventArgs args = new ProgressStatusEventArgs();
                        ProgressDetails p = new ProgressDetails();
                        p.Completed = false;
                        p.ID = this_id;
                        p.OverallPercentageDone = 0;
                        p.PercentageDone = 0;
                        // The text is chosen in order: sent on this tick, still waiting for a
                        // delayed send time, and otherwise the connection-lost handling below.
                        if (p.ID == submitted_bookmark_id)
                        {
                            p.StatusMessage = "Sent, Waiting...";
                        }
                        else if (!string.IsNullOrEmpty(tmp_progress[i].StatusMessage) && tmp_progress[i].StatusMessage.Contains(TEXT_WAITINGTOSEND))
                            {
                            p.StatusMessage = tmp_progress[i].StatusMessage;
                        }
                            else
                        {
                            p.StatusMessage = "Connection Lost.";

                            // An entry the UI removed after the copy above is taken from the copy.
                            ProgressDetails saved = this.GetProgressFromLocalList(p.ID) ?? tmp_progress[i];
                            // Since saved is normally the stored entry, changing its message here
                            // changes what later ticks see.
                            if (string.IsNullOrEmpty(saved.StatusMessage))
                            {
                                saved.StatusMessage = p.StatusMessage;
                            }
                            BookmarkDetails b;
                            bool bIsComplete = this.GetBookmark(p.ID, out b);
                            // A bookmark counts as complete when its RequestMode contains
                            // 'Download Success'; that text is then shown with 100% in place of
                            // 'Connection Lost.'.
                            bIsComplete = (bIsComplete) ? (b.RequestMode.Contains(TEXT_DOWNLOADCOMPLETE)) : (false);

                            if (bIsComplete)
                            {
                                saved.StatusMessage = b.RequestMode;
                            }

                            // A stored retry message or a completed bookmark keeps its text; any
                            // other entry is overwritten, so 'Waiting For Status.' becomes
                            // 'Connection Lost.' on the first unanswered tick.
                            if (!saved.StatusMessage.Contains(TEXT_WILLRETRYSEND) && !bIsComplete)
                            {
                                saved.StatusMessage = p.StatusMessage;
                            }
                            else
                            {
                                p.StatusMessage = saved.StatusMessage;
                                if (bIsComplete)
                                {
                                    p.OverallPercentageDone = 100;
                                    p.PercentageDone = 100;
                                }
                            }
                        }

                        args.Progress = p;
                        this.ProgressStatus(this, args);
                    }
                }
            }
            #endregion

            // Re-arming after the whole tick makes the gap between ticks one second plus the
            // tick's own running time.
            this._t.Change(TIMER_INTERVAL, TIMER_INTERVAL);
        }
        #endregion

        /// <summary>
        /// Only submitted bookmarks are queried, using the server details stored on that bookmark;
        /// a pending or unknown ID returns null without a network call, and a failed call also
        /// gives null.
        /// </summary>
        private ProgressDetails GetRemoteProgress(string id)
        {
            // first get the original bookmark
            ProgressDetails retVal = null;
            BookmarkDetails transmit_bookmark = null;
            lock (this._sync_bookmarks_submitted)
            {
                for (int i = 0; i < this._bookmark_submitted.Count; i++)
                {
                    if (this._bookmark_submitted[i].ID == id)
                    {
                        transmit_bookmark = this._bookmark_submitted[i];
                        break;
                    }
                }
            }

            if (transmit_bookmark != null)
            {
                WCFClientHelper<IClipStatus> wcf = new WCFClientHelper<IClipStatus>();
                wcf.IPAddress = transmit_bookmark.ConnectionInformation.VideoClipServer.IPAddress;
                wcf.Port = transmit_bookmark.ConnectionInformation.VideoClipServer.Port;
                wcf.ServiceName = transmit_bookmark.ConnectionInformation.VideoClipServer.ServiceName;

                if (wcf.IsConnected())
                {
                    try
                    {
                        retVal = wcf.TheService.GetStatus(id);
                    }
                    catch (Exception)
                    {
                        // turn off errors
                    }
                    wcf.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Unlike GetRemoteProgress, this queries any bookmark passed in, tracked or not, with
        /// ConnectionRetries set to 1, and returns null when the server is unreachable or the call
        /// throws.
        /// </summary>
        public ProgressDetails GetProgress(BookmarkDetails bookmark)
        {
            ProgressDetails retVal = null;
            WCFClientHelper<IClipStatus> wcf = new WCFClientHelper<IClipStatus>();
            wcf.IPAddress = bookmark.ConnectionInformation.VideoClipServer.IPAddress;
            wcf.Port = bookmark.ConnectionInformation.VideoClipServer.Port;
            wcf.ServiceName = bookmark.ConnectionInformation.VideoClipServer.ServiceName;
            wcf.ConnectionRetries = 1;

            if (wcf.IsConnected())
            {
                try
                {
                    retVal = wcf.TheService.GetStatus(bookmark.ID);
                }
                catch (Exception)
                {
                    retVal = null;
                }
                wcf.Close();
            }
            else
            {
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// This method is regularily called to see if there is anything left in the client queue
        /// to send to the server and send it if it exists
        /// </summary>
        private bool _SubmitBuild(BookmarkDetails build, out string message)
        {
            bool bRetVal = false;
            message = string.Empty;
            WCFClientHelper<IClipStatus> wcf = new WCFClientHelper<IClipStatus>();
            wcf.IPAddress = build.ConnectionInformation.VideoClipServer.IPAddress;
            wcf.Port = build.ConnectionInformation.VideoClipServer.Port;
            wcf.ServiceName = build.ConnectionInformation.VideoClipServer.ServiceName;
            // Only a connected helper attempts the send; otherwise the result stays false.
            bRetVal = wcf.IsConnected();

            // Both output fields are saved here and restored at the end, so the caller's bookmark
            // is unchanged after the send whatever the outcome.
            string temp_path = build.BuildParameters.OutputPath;
            string temp_filename = build.BuildParameters.OutputFilename;

            // REASON FOR OUTPUT FILENAME
            // nothing on the server side should check the output path 
            // but rather create one in the temp or configured directory
            build.BuildParameters.OutputFilename = string.Empty;

            if (bRetVal)
            {
                // From here the result tracks the send rather than the connection, so an exception
                // leaves it false with the exception text as the message.
                bRetVal = false;
                try
                {
                    SafeGuard.Utilities.XML.Binary.Serialize binxml = new SafeGuard.Utilities.XML.Binary.Serialize();
                    // The whole bookmark goes as a binary serialized byte array, and the server's
                    // boolean reply becomes the result.
                    byte[] b = binxml.ToArray(build);
                    bRetVal = wcf.TheService.SubmitBuild(b);
                }
                catch (Exception k)
                {
                    message = k.Message;
                }
                wcf.Close();
            }
            else
            {
                message = "Connection Failure : " + wcf.ErrorMessage;
            }

            build.BuildParameters.OutputFilename = temp_filename;
            build.BuildParameters.OutputPath = temp_path;
            return bRetVal;
        }
    }
}

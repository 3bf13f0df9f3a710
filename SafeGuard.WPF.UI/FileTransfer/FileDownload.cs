/*
 * Downloads one remote file to a local path on a background thread and reports progress and the
 * outcome through events. Start stores the server, file names and chunk size, and calls Begin at
 * once only when concurrent is set. The _started flag, held under _sync, lets Begin create the
 * worker thread at most once and lets a Cancel that comes first end the download without a thread.
 * The worker asks for the file size, creates the local file, pulls chunks until done, and deletes
 * a partial file on failure. _finished lets TransferComplete be raised once, by whichever of
 * Cancel or the worker gets there first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SafeGuard.Server.Divis;
using SafeGuard.Utilities.StringManipulation;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI.FileTransfer
{
    /// <summary>
    /// Copies one file from a clip server to a local file on a worker thread, with GetFileSize
    /// and GetFileChunk. Progress and the end are reported through events raised on that thread
    /// (the sender is this FileDownload). A download begins when Start is called with concurrent
    /// set, otherwise when the FileDownloadManager it is added to lets it.
    /// </summary>
    public class FileDownload
    {
        public const string TEXT_DOWNLOADCOMPLETE = "Download Success";
        private const string TEXT_RATEUNKNOWN = "Download...";

        public event TransferProgressDelegate TransferProgress;
        public event TransferCompletedDelegate TransferComplete;

        /// <summary>
        /// Guards _started and _finished together, so Begin, Cancel and _Finish agree on them
        /// across the caller and worker threads.
        /// </summary>
        private readonly object _sync = new object();
        private DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo _server;
        private string _remote_file;
        private string _local_file;
        private int _chunk_size;
        /// <summary>
        /// Set on the caller's thread and read by the worker's loop without a lock, so it is
        /// volatile.
        /// </summary>
        private volatile bool _cancel = false;
        /// <summary>
        /// Read and written only under _sync. Once it is true, Begin does nothing and Cancel no
        /// longer ends the download itself.
        /// </summary>
        private bool _started = false;
        private volatile bool _finished = false;

        public FileDownload()
        {
        }

        #region Properties

        /// <summary>
        /// The server reads at offsets (version 2.7 or later); without it the file comes in one call.
        /// </summary>
        public bool TrackChunks { get; set; }

        /// <summary>
        /// The progress ID (the bookmark's ID) given to Start.
        /// </summary>
        public string ID { get; private set; }

        /// <summary>
        /// Started with concurrent set: runs beside other downloads.
        /// </summary>
        internal bool Concurrent { get; private set; }

        internal bool IsFinished
        {
            // Read without the lock; _finished is volatile, so the latest value is seen.
            get { return _finished; }
        }

        internal bool IsRunning
        {
            get
            {
                lock (_sync)
                {
                    // A download cancelled before it began has both flags set, so it never reads
                    // as running.
                    return _started && !_finished;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets up the download of progress.VideoFilename into local_file in chunk_size pieces
        /// (0: one call). With concurrent it begins at once; otherwise it waits for the manager.
        /// Returns false when a required value is missing (the download then fails when begun).
        /// </summary>
        public bool Start(DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo server, ProgressDetails progress, string local_file, int chunk_size, bool concurrent)
        {
            _server = server;
            // A null progress leaves the remote file and ID null; a worker started later then
            // takes the missing-value path and reports the default not-found failure.
            _remote_file = (progress != null) ? progress.VideoFilename : null;
            _local_file = local_file;
            _chunk_size = chunk_size;
            ID = (progress != null) ? progress.ID : null;
            Concurrent = concurrent;

            if (concurrent)
            {
                Begin();
            }
            return server != null && !string.IsNullOrEmpty(_remote_file) && !string.IsNullOrEmpty(local_file);
        }

        /// <summary>
        /// Stops the download; one that has not begun ends at once as cancelled.
        /// </summary>
        public void Cancel()
        {
            // Set before the lock so that a worker already running stops at its next loop check,
            // even when the branch below is not taken.
            _cancel = true;
            bool end_now = false;
            lock (_sync)
            {
                // Claiming _started here keeps a later Begin from starting a thread, so the cancel
                // reaches listeners once, through _Finish.
                if (!_started)
                {
                    _started = true;
                    end_now = true;
                }
            }
            if (end_now)
            {
                // Size is 0 because nothing was fetched. The event is raised on the thread that
                // called Cancel, not on a worker.
                _Finish(false, "Download Cancelled", 0, TEXT_RATEUNKNOWN);
            }
        }

        /// <summary>
        /// Starts the worker thread once.
        /// </summary>
        internal void Begin()
        {
            lock (_sync)
            {
                if (_started)
                {
                    return;
                }
                _started = true;
            }
            Thread worker = new Thread(new ThreadStart(_Run));
            // A background thread does not keep the process alive on exit.
            worker.IsBackground = true;
            worker.Name = "FileDownload";
            worker.Start();
        }

        #endregion

        #region Worker

        private void _Run()
        {
            bool success = false;
            // The default covers missing values as well as a negative size from the server.
            string message = "Download Failed, File Not Found";
            string rate = TEXT_RATEUNKNOWN;
            long size = 0;
            bool file_created = false;
            FileStream stream = null;
            WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();

            try
            {
                if (_server != null && !string.IsNullOrEmpty(_remote_file) && !string.IsNullOrEmpty(_local_file))
                {
                    client.IPAddress = _server.IPAddress;
                    client.Port = _server.Port;
                    client.ServiceName = _server.ServiceName;

                    if (!client.IsConnected())
                    {
                        message = "Download Failed, Unable To Connect To Server";
                    }
                    else
                    {
                        size = client.TheService.GetFileSize(_remote_file);
                        // With a negative size no local file is made and the default message
                        // stands. With size 0 an empty file is made, the loop never runs, and the
                        // result is success.
                        if (size >= 0)
                        {
                            // FileMode.Create truncates any existing file at that path.
                            stream = new FileStream(_local_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                            file_created = true;
                            _RaiseProgress(0, size, rate, " unknown time");

                            // With TrackChunks set, chunk_size 65536 and size 200000, the reads
                            // are 65536, 65536, 65536 and 3392. Otherwise the whole file is asked
                            // for in one read, capped at int.MaxValue. Math.Max keeps the chunk at
                            // least 1 when the size is 0.
                            int chunk = (TrackChunks && _chunk_size > 0) ? _chunk_size : (int)Math.Min(Math.Max(size, 1), int.MaxValue);
                            long offset = 0;
                            Stopwatch watch = Stopwatch.StartNew();
                            while (offset < size && !_cancel)
                            {
                                int count = (int)Math.Min(chunk, size - offset);
                                byte[] data = client.TheService.GetFileChunk(_remote_file, offset, count);
                                // An empty or null reply ends the loop early; offset is then below
                                // size, which gives the Read Error result.
                                if (data == null || data.Length == 0)
                                {
                                    break;
                                }
                                stream.Write(data, 0, data.Length);
                                // Advances by the bytes actually returned, so a short reply is
                                // followed by a request from the new offset.
                                offset += data.Length;

                                double seconds = watch.Elapsed.TotalSeconds;
                                string remaining = " unknown time";
                                if (seconds > 0)
                                {
                                    // This is the average since the start. For example, 5,000,000
                                    // bytes in 2 s gives 2,500,000 B/s; with 10,000,000 bytes
                                    // left, the remaining time is 4 s, shown as 00:00:04.
                                    double bytes_per_second = offset / seconds;
                                    rate = SizeMeasurementToStringConversions.FileSizeToString((long)bytes_per_second);
                                    if (bytes_per_second > 0)
                                    {
                                        remaining = TimeSpan.FromSeconds(Math.Round((size - offset) / bytes_per_second)).ToString();
                                    }
                                }
                                // The product is taken in long before the cast, and size is above
                                // 0 here because the loop ran. For example, 65536 of 200000 bytes
                                // gives 32.
                                _RaiseProgress((int)(offset * 100 / size), size, rate, remaining);
                            }

                            // Cancel is checked first, so a cancel that lands after the last chunk
                            // still reports Download Cancelled.
                            if (_cancel)
                            {
                                message = "Download Cancelled";
                            }
                            else if (offset < size)
                            {
                                message = "Download Failed, Read Error";
                            }
                            else
                            {
                                success = true;
                                message = TEXT_DOWNLOADCOMPLETE;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                // Any exception from the connection, the service calls or the file ends as a
                // failure carrying its message.
                message = "Download Failed, " + ex.Message;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                // Runs on every path, so the service connection is closed even after an exception.
                client.Close();
            }

            // Only a file this run created is deleted; that includes cancelled and read-error
            // downloads.
            if (!success && file_created)
            {
                try
                {
                    File.Delete(_local_file);
                }
                catch (Exception)
                {
                    // a partial file that cannot be removed is left behind
                }
            }

            // Raised after the stream is closed and any partial file is removed, so listeners see
            // the final state on disk.
            _Finish(success, message, size, rate);
        }

        private void _RaiseProgress(int percent, long size, string rate, string remaining)
        {
            TransferProgressDelegate handler = TransferProgress;
            // Once cancel is set, listeners get no further progress, only the completion.
            if (handler != null && !_cancel)
            {
                TransferProgressEventArgs args = new TransferProgressEventArgs();
                args.RefernceID = ID;
                args.PercentageDone = percent;
                args.FileSize = size;
                args.TransferRate = rate;
                args.TimeRemaining = remaining;
                handler(this, args);
            }
        }

        /// <summary>
        /// Marks the download finished, then raises TransferComplete once.
        /// </summary>
        private void _Finish(bool success, string message, long size, string rate)
        {
            lock (_sync)
            {
                // The second of Cancel and the worker to arrive returns here without raising the
                // event.
                if (_finished)
                {
                    return;
                }
                _finished = true;
            }

            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // it null.
            TransferCompletedDelegate handler = TransferComplete;
            if (handler != null)
            {
                TransferCompleteEventArgs args = new TransferCompleteEventArgs();
                args.Success = success;
                args.FileSize = size;
                args.TransferRate = rate;
                args.RefernceID = ID;
                args.ErrorMessage = message;
                handler(this, args);
            }
        }

        #endregion
    }
}

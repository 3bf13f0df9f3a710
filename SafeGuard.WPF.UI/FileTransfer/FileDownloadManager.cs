using System.Collections.Generic;

namespace SafeGuard.WPF.UI.FileTransfer
{
    /// <summary>
    /// Holds the active downloads (queued or running). One download runs at a time, in the order
    /// added; downloads started as concurrent run at once beside it. A download leaves the list
    /// when it completes or is cancelled.
    /// </summary>
    public class FileDownloadManager
    {
        private readonly object _sync = new object();
        private List<FileDownload> _downloads = new List<FileDownload>();

        public FileDownloadManager()
        {
        }

        /// <summary>
        /// Adds a download on which Start was called, and begins it when its turn comes.
        /// </summary>
        public void Add(FileDownload download)
        {
            lock (_sync)
            {
                download.TransferComplete += new TransferCompletedDelegate(_DownloadComplete);
                // A concurrent download may already be over; the handler then waits for the lock
                // or has run already, so the list stays correct either way.
                if (download.IsFinished)
                {
                    download.TransferComplete -= new TransferCompletedDelegate(_DownloadComplete);
                    return;
                }
                _downloads.Add(download);
            }
            _StartNext();
        }

        public bool Contains(string id)
        {
            return _Find(id) != null;
        }

        /// <summary>
        /// True while any download is queued or running.
        /// </summary>
        public bool IsDownloading()
        {
            lock (_sync)
            {
                return _downloads.Count > 0;
            }
        }

        public bool IsDownloading(string id)
        {
            return Contains(id);
        }

        public void CancelDownload(string id)
        {
            FileDownload download;
            lock (_sync)
            {
                download = _Find(id);
                if (download != null)
                {
                    _downloads.Remove(download);
                }
            }
            if (download != null)
            {
                download.Cancel();
                _StartNext();
            }
        }

        public void CancelAllDownloads()
        {
            List<FileDownload> all;
            lock (_sync)
            {
                all = new List<FileDownload>(_downloads);
                _downloads.Clear();
            }
            for (int i = 0; i < all.Count; i++)
            {
                all[i].Cancel();
            }
        }

        private FileDownload _Find(string id)
        {
            lock (_sync)
            {
                for (int i = 0; i < _downloads.Count; i++)
                {
                    if (_downloads[i].ID == id)
                    {
                        return _downloads[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Raised on the download's thread (or the cancelling one).
        /// </summary>
        private void _DownloadComplete(object sender, TransferCompleteEventArgs e)
        {
            FileDownload download = (FileDownload)sender;
            download.TransferComplete -= new TransferCompletedDelegate(_DownloadComplete);
            lock (_sync)
            {
                _downloads.Remove(download);
            }
            _StartNext();
        }

        /// <summary>
        /// Begins the first waiting download when no queued (non-concurrent) one is running.
        /// </summary>
        private void _StartNext()
        {
            FileDownload next = null;
            lock (_sync)
            {
                for (int i = 0; i < _downloads.Count; i++)
                {
                    FileDownload d = _downloads[i];
                    if (d.Concurrent)
                    {
                        continue;
                    }
                    if (d.IsRunning)
                    {
                        return;
                    }
                    if (next == null)
                    {
                        next = d;
                    }
                }
            }
            if (next != null)
            {
                next.Begin();
            }
        }
    }
}

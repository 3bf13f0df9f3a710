using System;

namespace SafeGuard.WPF.UI.FileTransfer
{
    public delegate void TransferProgressDelegate(object sender, TransferProgressEventArgs e);

    public delegate void TransferCompletedDelegate(object sender, TransferCompleteEventArgs e);

    /// <summary>
    /// A download's progress. TransferRate reads "Download..." until a rate is known.
    /// </summary>
    public class TransferProgressEventArgs : EventArgs
    {
        public string RefernceID { get; set; }
        public int PercentageDone { get; set; }
        public long FileSize { get; set; }
        public string TransferRate { get; set; }
        public string TimeRemaining { get; set; }
    }

    /// <summary>
    /// A download's end. On success ErrorMessage contains "Download Success", which the Download
    /// Manager looks for.
    /// </summary>
    public class TransferCompleteEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public long FileSize { get; set; }
        public string TransferRate { get; set; }
        public string RefernceID { get; set; }
        public string ErrorMessage { get; set; }
    }
}

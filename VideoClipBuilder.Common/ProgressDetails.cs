using System;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// The clip server's progress for one bookmark (build or file), keyed by the bookmark ID.
    /// </summary>
    [Serializable]
    public class ProgressDetails
    {
        #region Public Properties

        public string ID { get; set; }

        public bool Completed { get; set; }

        public bool Success { get; set; }

        public string StatusMessage { get; set; }

        public int OverallPercentageDone { get; set; }

        public int PercentageDone { get; set; }

        /// <summary>0 a clip build, 1 a file download.</summary>
        public int Mode { get; set; }

        /// <summary>The finished file's path on the server.</summary>
        public string VideoFilename { get; set; }

        #endregion

        #region Public Methods

        public ProgressDetails()
        {
            ID = string.Empty;
            StatusMessage = string.Empty;
            VideoFilename = string.Empty;
        }

        #endregion
    }
}

using System;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// What the clip server is asked to produce. An empty OutputPath asks for a clip build;
    /// a set OutputPath names a file on the DVR to fetch as it is.
    /// </summary>
    [Serializable]
    public class VideoBuildParameters
    {
        #region Constants

        private const string BUILD_SERVER_SERVICE_NAME = "VideoClipServer";

        #endregion

        #region Public Properties

        /// <summary>The local file the clip is saved to.</summary>
        public string OutputFilename { get; set; }

        /// <summary>Empty for a build, otherwise the DVR file to download.</summary>
        public string OutputPath { get; set; }

        public bool EnableLogging { get; set; }

        public bool ShowInterface { get; set; }

        /// <summary>The WCF service name the clip server listens on.</summary>
        public string BuildServerServiceName
        {
            get { return BUILD_SERVER_SERVICE_NAME; }
        }

        #endregion

        #region Public Methods

        public VideoBuildParameters()
        {
            OutputFilename = string.Empty;
            OutputPath = string.Empty;
        }

        #endregion
    }
}

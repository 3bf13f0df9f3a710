using System;
using SafeGuard.Server.Divis;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// One site's login: the connection details plus what the server reported about the user's
    /// rights. Stored as the "LastLogin" and "autostart" settings.
    /// </summary>
    [Serializable]
    public class UILoginParameters
    {
        /// <summary>
        /// The lowest clip server major version the client works with.
        /// </summary>
        public const int MINIMUM_SERVER_VERSION_REQUIREMENT = 2;

        private DivisHighLevelAPI.ConnectionParameters _connection_info = new DivisHighLevelAPI.ConnectionParameters();

        public UILoginParameters()
        {
            SiteIndex = -1;
            EnhancedServerVersion = -1;
            AutoDetectPorts = true;
        }

        #region Properties

        public DivisHighLevelAPI.ConnectionParameters ConnectionInfo
        {
            get { return _connection_info; }
            set { _connection_info = value; }
        }

        /// <summary>
        /// The DVR library's site index; -1 until AddSite runs.
        /// </summary>
        public int SiteIndex { get; set; }

        /// <summary>
        /// The clip server's major version: -1 unknown, 0 no server.
        /// </summary>
        public int EnhancedServerVersion { get; set; }

        public bool AllowPTZ { get; set; }
        public bool AllowSearch { get; set; }
        public bool AllowSettings { get; set; }
        public bool AllowBackup { get; set; }
        public bool AutoDetectPorts { get; set; }
        public bool Remember { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// True when a clip server of at least the minimum version answered.
        /// </summary>
        public bool ServerPresent()
        {
            return EnhancedServerVersion >= MINIMUM_SERVER_VERSION_REQUIREMENT;
        }

        /// <summary>
        /// Clears every right; they are read again on connect.
        /// </summary>
        public void ResetAuthority()
        {
            AllowPTZ = false;
            AllowSearch = false;
            AllowSettings = false;
            AllowBackup = false;
        }

        public bool IsAuthorizedToChangeSettings()
        {
            return ServerPresent() && AllowSettings;
        }

        /// <summary>
        /// True when an address or serial number and a user name are set.
        /// </summary>
        public bool IsValid()
        {
            bool has_site = !string.IsNullOrEmpty(ConnectionInfo.IPAddress) || !string.IsNullOrEmpty(ConnectionInfo.SerialNumber);
            return has_site && !string.IsNullOrEmpty(ConnectionInfo.Username);
        }

        #endregion
    }
}

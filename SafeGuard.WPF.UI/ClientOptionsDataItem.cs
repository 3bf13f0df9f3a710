using System;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// The client's options, stored as the ClientOptions setting and bound two-way by the
    /// options window. Callers test for this exact type, so it is not subclassed.
    /// </summary>
    [Serializable]
    public class ClientOptionsDataItem
    {
        public bool ShowFPS { get; set; }
        public bool ShowSerialNumber { get; set; }
        public bool DelayedDownloads { get; set; }
        public bool ConcurrentDownloads { get; set; }
        public bool OverrideClipTimeRestriction { get; set; }
        public bool ShowAdvancedSettings { get; set; }
    }
}

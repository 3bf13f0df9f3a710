using System;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// One file in a clip server area ("files" or "logs").
    /// </summary>
    [Serializable]
    public class ServerFileInfo
    {
        public string Name { get; set; }

        public long Size { get; set; }

        public DateTime Modified { get; set; }

        public ServerFileInfo()
        {
            Name = string.Empty;
        }
    }
}

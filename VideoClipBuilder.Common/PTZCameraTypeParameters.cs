using System;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// A PTZ camera type, or the PTZ setup of one camera: the type name, the PTZ id, the
    /// address and the protocol.
    /// </summary>
    [Serializable]
    public class PTZCameraTypeParameters
    {
        public string Name { get; set; }

        public int PTZid { get; set; }

        public string Address { get; set; }

        public string Protocol { get; set; }

        public PTZCameraTypeParameters()
        {
            Name = string.Empty;
            Address = string.Empty;
            Protocol = string.Empty;
        }
    }
}

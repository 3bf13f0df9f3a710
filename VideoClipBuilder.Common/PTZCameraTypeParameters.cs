using System;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// A PTZ camera type, or the PTZ setup of one camera: the type name and the PTZ id.
    /// </summary>
    [Serializable]
    public class PTZCameraTypeParameters
    {
        public string Name { get; set; }

        public int PTZid { get; set; }

        public PTZCameraTypeParameters()
        {
            Name = string.Empty;
        }
    }
}

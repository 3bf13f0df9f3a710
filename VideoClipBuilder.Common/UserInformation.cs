using System;

namespace VideoClipBuilder.Common.UserInformation
{
    /// <summary>
    /// A DVR user as the clip server keeps it.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public UserAuthority Authority { get; set; }

        public UserInfo()
        {
            Name = string.Empty;
            Password = string.Empty;
            Authority = new UserAuthority();
        }
    }

    /// <summary>
    /// A user's rights; Cameras holds one view flag per camera.
    /// </summary>
    [Serializable]
    public class UserAuthority
    {
        public bool PTZControl { get; set; }

        public bool Search { get; set; }

        public bool Settings { get; set; }

        public bool Backup { get; set; }

        public bool[] Cameras { get; set; }

        public UserAuthority()
        {
            Cameras = new bool[0];
        }
    }
}

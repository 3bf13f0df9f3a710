/*
 * Holds one camera's settings for display and editing, and flags which of them changed. Name and
 * Enabled set their changed flags only on a differing assignment after the first one, because
 * sentinel values mark them as not yet set. IsPTZ and PTZDisplayName are derived from
 * PTZInformation. CameraNumber is zero-based, and DisplayCameraNumber shows and parses it
 * one-based.
 */
using System;
using System.Windows.Media.Imaging;
using VideoClipBuilder.Common;

namespace SafeGuard.WPFClient
{
    public class CameraDataItem
    {
        private const string NAME_NOT_SET = "[NAMENOTSET]";
        private const int NOT_SET = -99;

        private string _name;
        private bool _enabled;
        /// <summary>
        /// Stays NOT_SET until Enabled is first assigned, so the first assignment only records a
        /// value and never counts as a change.
        /// </summary>
        private int _enabled_set = NOT_SET;
        private bool _isptz;

        public BitmapSource Snapshot
        {
            get;
            set;
        }
        public int CameraNumber
        {
            get;
            set;
        }
        //This enabled is used to set it if its not set already
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                bool en = value;
                // Once true, EnabledChanged stays true even if the value is later set back; e.g.
                // false, then true, then false leaves the flag set.
                if (_enabled_set != NOT_SET && _enabled != en)
                {
                    EnabledChanged = true;
                }
                // Any value other than NOT_SET marks Enabled as assigned.
                _enabled_set = -98;
                _enabled = en;
            }
        }
        public bool NameChanged
        {
            get;
            set;
        }
        public bool EnabledChanged
        {
            get;
            set;
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                string n = value;
                if (!String.IsNullOrEmpty(n))
                    n = n.Trim();

                // The constructor's NAME_NOT_SET makes the first assignment not count as a change.
                // The comparison is made after trimming, so " Cam1 " after "Cam1" is no change.
                // Null and empty are stored as given.
                if (_name != NAME_NOT_SET && _name != n)
                {
                    NameChanged = true;
                }
                _name = n;
            }
        }

        public bool IsPTZ
        {
            get
            {
                // True exactly when PTZInformation is set.
                return PTZInformation != null ? true : false;
            }
            set
            {
                _isptz = value;
            }
        }

        public bool PTZSetupChanged
        {
            get;
            set;
        }

        public PTZCameraTypeParameters PTZInformation
        {
            get;
            set;
        }

        public string PTZDisplayName
        {
            get
            {
                string ptz_name = "N/A";
                if (PTZInformation != null)
                {
                    // E.g. a name "Dome" with id 4 gives "Dome, id:4".
                    ptz_name = PTZInformation.Name + ", id:" + PTZInformation.PTZid.ToString();
                }
                return ptz_name;
            }
            set
            {
            }
        }

        public CameraDataItem()
        {
            _name = NAME_NOT_SET;
            _enabled = false;
            IsPTZ = false;            
            PTZInformation = null;
        }

        public string DisplayCameraNumber
        {
            get
            {
                // E.g. CameraNumber 0 shows as "1".
                return (CameraNumber + 1).ToString();
            }
            set
            {
                int num = 0;
                // Text that does not parse leaves CameraNumber unchanged; "3" stores 2.
                if (Int32.TryParse(value,out num))
                {
                    CameraNumber = num - 1;
                }
            }
        }
    }
}

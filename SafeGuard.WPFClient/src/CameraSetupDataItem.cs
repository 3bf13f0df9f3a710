/*
 * Holds one camera's setup values in the numeric and Boolean form the service exchanges. Its
 * string properties convert those values to and from display text for binding.
 */
using System;
using System.Linq;
using System.Text;

using System.Windows.Media.Imaging;
using System.Drawing.Imaging;

namespace SafeGuard.WPFClient
{
    public class CameraSetupDataItem
    {
        public BitmapSource Snapshot { get; set; }
        public int CameraNumber { get; set; }
        public string CameraName { get; set; }
        public bool VideoLossAlert { get; set; }
        public int Resolution { get; set; }    // 0 = low 1= high
        public int FrameRate { get; set; }    // 0 = automatic 99 = maximum
        public bool OutputToAnalogOut { get; set; }
        public bool OutputToNetwork { get; set; }
        public bool OutputToConsole { get; set; }

        /// <summary>
        /// Shows CameraNumber plus one, so 0 displays as "1", and setting "3" stores 2.
        /// Convert.ToInt32 throws FormatException on non-numeric text.
        /// </summary>
        public string DisplayCameraNumber
        {
            get
            {
                return (this.CameraNumber + 1).ToString();
            }
            set
            {
                CameraNumber = (Convert.ToInt32(value) - 1);
            }
        }

        /// <summary>
        /// Concatenates six values with no separator, using their ToString output. VideoLossAlert
        /// true, Resolution 1, FrameRate 15 and the outputs false, true, false give
        /// "True115FalseTrueFalse".
        /// </summary>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(VideoLossAlert);            
            sb.Append(Resolution);
            sb.Append(FrameRate);
            sb.Append(OutputToAnalogOut);
            sb.Append(OutputToNetwork);
            sb.Append(OutputToConsole);

            return sb.ToString();
        }

        private const string FR_MAX = "Maximum";
        private const string FR_AUTO = "Automatic";

        /// <summary>
        /// 0 shows "Automatic", 99 shows "Maximum", and any other number shows as digits. Setting
        /// either word maps back to 0 or 99, digits parse as given, and any other text becomes 0.
        /// </summary>
        public string DisplayFrameRate
        {
            get
            {
                if ((FrameRate == 0) || (FrameRate == 99))
                {
                    return FrameRate == 99 ? FR_MAX : FR_AUTO;
                }
                else
                {
                    return FrameRate.ToString();
                }
            }
            set
            {
                int fr = 0;
                if ((value == FR_AUTO) || (value == FR_MAX))
                {
                    fr = (value == FR_MAX) ? 99 : 0;
                }
                else if (!Int32.TryParse(value, out fr))
                {
                    fr = 0;
                }
                FrameRate = fr;
            }
        }

        /// <summary>
        /// Only 1 shows "High"; every other value shows "Low". Setting stores 1 only for exactly
        /// "High", otherwise 0.
        /// </summary>
        public string DisplayResolution
        {
            get
            {
                return (Resolution == 1 ? "High" : "Low");
            }
            set
            {
                if (value == "High")
                {
                    Resolution = 1;
                }
                else
                {
                    Resolution = 0;
                }
            }
        }
    }
}

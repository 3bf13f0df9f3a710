using System;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// How a clip or still is laid out: the caption overlay, header and footer text, the
    /// output quality and the frame size. Also used for the live view captions.
    /// </summary>
    [Serializable]
    public class ImageLayoutParameters
    {
        #region Public Properties

        /// <summary>Whether the caption text is drawn on the image.</summary>
        public bool Overlay { get; set; }

        public bool ShowCameraName { get; set; }

        public bool ShowDate { get; set; }

        public bool ShowTime { get; set; }

        public bool ShowSiteName { get; set; }

        public string HeaderText { get; set; }

        public string FooterText { get; set; }

        /// <summary>Output quality, 1 to 100.</summary>
        public int Quality { get; set; }

        /// <summary>The output frame size; 0x0 keeps the source size.</summary>
        public System.Drawing.Size FrameResolution { get; set; }

        #endregion

        #region Public Methods

        public ImageLayoutParameters()
        {
            Overlay = true;
            ShowCameraName = true;
            ShowDate = true;
            ShowTime = true;
            ShowSiteName = false;
            HeaderText = string.Empty;
            FooterText = string.Empty;
            Quality = 90;
            FrameResolution = new System.Drawing.Size(0, 0);
        }

        #endregion
    }
}

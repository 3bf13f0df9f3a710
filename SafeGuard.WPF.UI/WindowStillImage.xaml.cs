/*
 * Renders a preview of the bookmark's snapshot with caption, header and footer overlays, and keeps
 * that preview in step with the layout controls. Loaded copies the bookmark's layout into the
 * controls and fills the resolution list, and only then sets _loaded, so change events raised
 * while the controls are being filled do not render early. Every preview, copy and save goes
 * through _ReadLayout and _RenderStill, which draw a fresh bitmap from the current control values.
 * The bookmark itself changes only on a successful OK.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Previews Bookmark.Snapshot with its caption layout and lets the user edit the layout (and the
    /// skip frames on the special tab). OK writes them back to Bookmark and, with ShowSaveAsDialog,
    /// first saves the still through a SaveFileDialog. Cancel leaves Bookmark as it was.
    /// Set the properties before ShowDialog; they are applied on Loaded.
    /// </summary>
    public partial class WindowStillImage : Window
    {
        #region Private Data Members
        /// <summary>
        /// Each row is a width and height in pixels. The first row, 0 x 0, stands for keeping the
        /// snapshot's own size and is listed as "Source size".
        /// </summary>
        private static readonly int[,] RESOLUTIONS = { { 0, 0 }, { 320, 240 }, { 352, 240 }, { 640, 480 }, { 704, 480 }, { 720, 576 }, { 1280, 720 }, { 1920, 1080 } };

        private BookmarkDetails _bookmark;
        private bool _show_special_tab = true;
        private bool _show_copy_to_clipboard = false;
        private bool _show_save_as_dialog = true;
        private bool _allow_header_footer = true;
        private bool _allow_quality = true;
        private bool _allow_resolution = true;
        /// <summary>
        /// Stays false until Loaded has filled the controls. The change handlers check it so they
        /// do not act on half-filled controls.
        /// </summary>
        private bool _loaded = false;
        #endregion

        #region Properties
        public BookmarkDetails Bookmark
        {
            get { return _bookmark; }
            set { _bookmark = value; }
        }
        public bool ShowSpecialTab { set { _show_special_tab = value; } }
        public bool ShowCopyToClipboard { set { _show_copy_to_clipboard = value; } }
        public bool ShowSaveAsDialog { set { _show_save_as_dialog = value; } }
        public bool AllowHeaderFooter { set { _allow_header_footer = value; } }
        public bool AllowQuality { set { _allow_quality = value; } }
        public bool AllowResolution { set { _allow_resolution = value; } }
        #endregion

        public WindowStillImage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(WindowStillImage_Loaded);
        }

        private void WindowStillImage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_bookmark == null)
            {
                // A null Bookmark is replaced with a new empty one, so the rest of the window can
                // use _bookmark without null checks.
                _bookmark = new BookmarkDetails();
            }
            ImageLayoutParameters layout = _bookmark.GetImageLayoutParameters();
            if (layout == null)
            {
                layout = new ImageLayoutParameters();
            }

            checkBoxOverlay.IsChecked = layout.Overlay;
            checkBoxCameraName.IsChecked = layout.ShowCameraName;
            checkBoxDate.IsChecked = layout.ShowDate;
            checkBoxTime.IsChecked = layout.ShowTime;
            checkBoxSiteName.IsChecked = layout.ShowSiteName;
            textBoxHeader.Text = layout.HeaderText ?? string.Empty;
            textBoxFooter.Text = layout.FooterText ?? string.Empty;
            // A quality outside 1 to 100, such as an unset 0, falls back to 90.
            sliderQuality.Value = ((layout.Quality >= 1) && (layout.Quality <= 100)) ? layout.Quality : 90;
            textBlockQuality.Text = "Quality: " + (int)sliderQuality.Value;
            _FillResolutions(layout.FrameResolution);
            textBoxSkipFrames.Text = _bookmark.GetSkipFrames().ToString();

            panelHeaderFooter.Visibility = _allow_header_footer ? Visibility.Visible : Visibility.Collapsed;
            panelQuality.Visibility = _allow_quality ? Visibility.Visible : Visibility.Collapsed;
            panelResolution.Visibility = _allow_resolution ? Visibility.Visible : Visibility.Collapsed;
            tabOutput.Visibility = (_allow_quality || _allow_resolution) ? Visibility.Visible : Visibility.Collapsed;
            tabSpecial.Visibility = _show_special_tab ? Visibility.Visible : Visibility.Collapsed;
            buttonCopy.Visibility = _show_copy_to_clipboard ? Visibility.Visible : Visibility.Collapsed;

            // Set only after every control holds the bookmark's values. The one preview is then
            // drawn by hand, because the change handlers ignored everything raised during loading.
            _loaded = true;
            _UpdatePreview();
        }

        #region Event Handlers
        private void Layout_Changed(object sender, RoutedEventArgs e)
        {
            if (_loaded)
            {
                _UpdatePreview();
            }
        }

        private void sliderQuality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loaded)
            {
                // Only the label changes here. _RenderStill does not use quality, so the preview
                // is not redrawn; quality affects only the JPEG written on save.
                textBlockQuality.Text = "Quality: " + (int)sliderQuality.Value;
            }
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the still as it is currently laid out in the controls, not the bookmark's
            // stored layout. With no snapshot, or a size below one pixel, nothing is copied.
            BitmapSource still = _RenderStill(_ReadLayout());
            if (still == null)
            {
                return;
            }
            try
            {
                // Clipboard access can fail when another process holds the clipboard, so the error
                // is shown instead of thrown.
                Clipboard.SetImage(still);
            }
            catch (Exception ex)
            {
                MessageBoxSafeguard.Show(this, "The image could not be copied." + Environment.NewLine + ex.Message);
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            int skip_frames;
            // Skip frames is checked first, so a bad entry such as "-3" or "2.5" neither opens the
            // save dialog nor changes the bookmark.
            if (!int.TryParse(textBoxSkipFrames.Text.Trim(), out skip_frames) || (skip_frames < 0))
            {
                MessageBoxSafeguard.Show(this, "Skip frames must be a whole number, 0 or more.");
                return;
            }

            ImageLayoutParameters layout = _ReadLayout();
            // If the user cancels the save dialog or the write fails, OK stops here and the
            // bookmark keeps its old layout and skip frames.
            if (_show_save_as_dialog && !_SaveStill(layout))
            {
                return;
            }

            _bookmark.SetImageLayoutParameters(layout);
            _bookmark.SetSkipFrames(skip_frames);
            DialogResult = true;
        }
        #endregion

        #region Private Members
        private void _FillResolutions(System.Drawing.Size current)
        {
            bool found = false;
            for (int i = 0; i < RESOLUTIONS.GetLength(0); i++)
            {
                System.Drawing.Size size = new System.Drawing.Size(RESOLUTIONS[i, 0], RESOLUTIONS[i, 1]);
                _AddResolution(size);
                // Size compares by width and height, so a current size of 640 x 480 matches its
                // table row and is not added twice.
                found = found || (size == current);
            }
            if (!found)
            {
                // A size not in the table, for example 800 x 600, is appended so that the stored
                // value can still be shown and selected.
                _AddResolution(current);
            }
            foreach (ComboBoxItem item in comboBoxResolution.Items)
            {
                if ((System.Drawing.Size)item.Tag == current)
                {
                    comboBoxResolution.SelectedItem = item;
                }
            }
        }

        private void _AddResolution(System.Drawing.Size size)
        {
            ComboBoxItem item = new ComboBoxItem();
            item.Tag = size;
            item.Content = ((size.Width > 0) && (size.Height > 0)) ? size.Width + " x " + size.Height : "Source size";
            comboBoxResolution.Items.Add(item);
        }

        private ImageLayoutParameters _ReadLayout()
        {
            ImageLayoutParameters layout = new ImageLayoutParameters();
            layout.Overlay = checkBoxOverlay.IsChecked == true;
            layout.ShowCameraName = checkBoxCameraName.IsChecked == true;
            layout.ShowDate = checkBoxDate.IsChecked == true;
            layout.ShowTime = checkBoxTime.IsChecked == true;
            layout.ShowSiteName = checkBoxSiteName.IsChecked == true;
            layout.HeaderText = textBoxHeader.Text;
            layout.FooterText = textBoxFooter.Text;
            layout.Quality = (int)sliderQuality.Value;
            ComboBoxItem item = comboBoxResolution.SelectedItem as ComboBoxItem;
            // With nothing selected the resolution is Size.Empty, which is 0 x 0, so the still
            // renders at the source size.
            layout.FrameResolution = (item != null) ? (System.Drawing.Size)item.Tag : System.Drawing.Size.Empty;
            return layout;
        }

        /// <summary>
        /// The bookmark's caption lines under layout; the bookmark's own layout is restored afterwards.
        /// </summary>
        private string[] _GetCaptionText(ImageLayoutParameters layout)
        {
            // GetCaptionText is called without a layout, so the preview layout is put on the
            // bookmark for the call and the saved layout is put back afterwards. This leaves the
            // bookmark as it was if the user cancels.
            ImageLayoutParameters saved = _bookmark.GetImageLayoutParameters();
            _bookmark.SetImageLayoutParameters(layout);
            string[] lines = _bookmark.GetCaptionText();
            _bookmark.SetImageLayoutParameters(saved);
            // A null result is treated as no caption lines, which joins to an empty string that
            // _MakeText turns into no caption at all.
            return (lines != null) ? lines : new string[0];
        }

        private void _UpdatePreview()
        {
            imagePreview.Source = _RenderStill(_ReadLayout());
        }

        /// <summary>
        /// The snapshot at the chosen resolution with the header (top centre), the captions (top left,
        /// under the header; none without Overlay) and the footer (bottom centre) drawn on it.
        /// </summary>
        private BitmapSource _RenderStill(ImageLayoutParameters layout)
        {
            // The cast through object compiles whatever Snapshot is declared as, and it throws at
            // run time if the value is not an ImageSource. A null snapshot gives no image.
            ImageSource snapshot = (ImageSource)(object)_bookmark.Snapshot;
            if (snapshot == null)
            {
                return null;
            }

            double width = snapshot.Width;
            double height = snapshot.Height;
            BitmapSource bitmap = snapshot as BitmapSource;
            if (bitmap != null)
            {
                // For a bitmap, the pixel size is used instead of the device-independent size, so
                // a 96 dpi render keeps one output pixel per source pixel. For example, a 640 x
                // 480 image at 72 dpi has a Width of about 853 but a PixelWidth of 640.
                width = bitmap.PixelWidth;
                height = bitmap.PixelHeight;
            }
            // A chosen resolution replaces the source size, and the snapshot is stretched to fit
            // it. A size with either side 0, such as Source size, keeps the source size.
            if ((layout.FrameResolution.Width > 0) && (layout.FrameResolution.Height > 0))
            {
                width = layout.FrameResolution.Width;
                height = layout.FrameResolution.Height;
            }
            if ((width < 1) || (height < 1))
            {
                return null;
            }

            // Font size scales with the output height and is never below 10: a height of 480 gives
            // 20, 1080 gives 45, and 120 gives 10.
            double font_size = Math.Max(10, height / 24);
            // When header and footer are not allowed, they are not drawn even if the layout holds
            // text. The captions are always drawn.
            FormattedText header = _allow_header_footer ? _MakeText(layout.HeaderText, font_size) : null;
            FormattedText footer = _allow_header_footer ? _MakeText(layout.FooterText, font_size) : null;
            FormattedText caption = _MakeText(string.Join(Environment.NewLine, _GetCaptionText(layout)), font_size);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(snapshot, new Rect(0, 0, width, height));

                // Captions start at the y below the header strip, or at 0 when there is no header.
                // The footer is placed one strip height above the bottom edge.
                double y = _DrawText(dc, header, width, 0, TextAlignment.Center);
                _DrawText(dc, caption, width, y, TextAlignment.Left);
                _DrawText(dc, footer, width, height - _TextHeight(footer), TextAlignment.Center);
            }

            // At 96 dpi one device-independent unit is one pixel, so the bitmap is width x height
            // pixels, rounded up. Freezing it makes it read-only and usable from other threads.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }

        private static FormattedText _MakeText(string text, double font_size)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), font_size, Brushes.White, 1.0);
        }

        private static double _TextHeight(FormattedText text)
        {
            // The extra 4 leaves 2 units above and 2 below the text for the dark strip. _DrawText
            // advances by the same amount, so the strips stack without gaps.
            return (text == null) ? 0 : text.Height + 4;
        }

        /// <summary>
        /// Draws text on a dark strip at y; returns the y below it.
        /// </summary>
        private static double _DrawText(DrawingContext dc, FormattedText text, double width, double y, TextAlignment align)
        {
            if (text == null)
            {
                return y;
            }
            double x = 4;
            if (align == TextAlignment.Center)
            {
                // Left-aligned text starts 4 units from the edge. Centred text starts at half the
                // spare width, so 200-wide text on a 640-wide image starts at 220.
                x = (width - text.Width) / 2;
            }
            // The strip reaches 2 units past the text on each side and is black at half opacity
            // (alpha 0x80), so the white text stays readable on light frames.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), null, new Rect(x - 2, y, text.Width + 4, text.Height + 4));
            dc.DrawText(text, new Point(x, y + 2));
            return y + _TextHeight(text);
        }

        /// <summary>
        /// Asks for a file and writes the still as JPEG at layout.Quality.
        /// False when the user cancels or the write fails.
        /// </summary>
        private bool _SaveStill(ImageLayoutParameters layout)
        {
            BitmapSource still = _RenderStill(layout);
            if (still == null)
            {
                MessageBoxSafeguard.Show(this, "There is no image to save.");
                return false;
            }

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // The default file name is the camera name plus the bookmark's start time. Characters
            // not allowed in file names become underscores, so a camera named "Door/1" gives
            // "Door_1".
            string name = (_bookmark.CameraName ?? "Camera") + " " + _bookmark.StartDate.ToString("yyyy-MM-dd HH-mm-ss") + ".jpg";
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            sfd.FileName = name;
            sfd.DefaultExt = ".jpg";
            sfd.Filter = "JPEG Image (*.jpg)|*.jpg";
            sfd.OverwritePrompt = true;
            if (sfd.ShowDialog(this) != true)
            {
                return false;
            }

            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            // Quality is clamped to 1 to 100, the range the JPEG encoder accepts.
            encoder.QualityLevel = Math.Max(1, Math.Min(100, layout.Quality));
            // JPEG has no alpha channel, so the premultiplied Pbgra32 render is converted to Bgr24
            // first.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(still, PixelFormats.Bgr24, null, 0)));

            try
            {
                // FileMode.Create replaces an existing file; the dialog has already asked the user
                // before overwriting.
                using (FileStream fs = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(fs);
                }
            }
            catch (Exception ex)
            {
                MessageBoxSafeguard.Show(this, "The image could not be saved." + Environment.NewLine + ex.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}

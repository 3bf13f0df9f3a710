using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SafeGuard.WPF.Utilities
{
    /// <summary>
    /// Draws simple images and text onto bitmaps. Every result is frozen, so it can be handed to
    /// other threads and shown by any Dispatcher.
    /// </summary>
    public class GraphicsHelper
    {
        private const double DPI = 96.0;

        public GraphicsHelper()
        {
        }

        #region Image creation

        /// <summary>
        /// A rectangle of the given size filled with fill and outlined with border (thickness 0
        /// draws no outline).
        /// </summary>
        public RenderTargetBitmap CreateImageSource(Size size, Brush fill, Brush border, double thickness)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Pen pen = (border != null && thickness > 0) ? new Pen(border, thickness) : null;
                dc.DrawRectangle(fill, pen, new Rect(0, 0, size.Width, size.Height));
            }
            return _Render(visual, size.Width, size.Height);
        }

        /// <summary>
        /// A rectangle of the given size filled with fill.
        /// </summary>
        public RenderTargetBitmap CreateImageSource(Size size, Brush fill)
        {
            return CreateImageSource(size, fill, null, 0);
        }

        #endregion

        #region Text

        /// <summary>
        /// Returns a copy of source with text drawn at location.
        /// </summary>
        public BitmapSource WriteOnBitmapSource(BitmapSource source, string text, Point location, Typeface typeface, double size, Brush foreground)
        {
            return WriteOnBitmapSource(source, location, GetTextFormat(text, typeface, size, foreground));
        }

        /// <summary>
        /// Returns a copy of source with the formatted text drawn at location.
        /// </summary>
        public BitmapSource WriteOnBitmapSource(BitmapSource source, Point location, FormattedText text)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                if (text != null)
                {
                    dc.DrawText(text, location);
                }
            }
            return _Render(visual, source.PixelWidth, source.PixelHeight);
        }

        /// <summary>
        /// Left-to-right formatted text in the given typeface, size and brush.
        /// </summary>
        public FormattedText GetTextFormat(string text, Typeface typeface, double size, Brush foreground)
        {
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, foreground);
        }

        #endregion

        #region Resize

        /// <summary>
        /// Returns source scaled to exactly the given pixel size.
        /// </summary>
        public BitmapSource ResizeBitmapSource(BitmapSource source, Size size)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(source, new Rect(0, 0, size.Width, size.Height));
            }
            return _Render(visual, size.Width, size.Height);
        }

        #endregion

        private RenderTargetBitmap _Render(Visual visual, double width, double height)
        {
            int w = width < 1 ? 1 : (int)width;
            int h = height < 1 ? 1 : (int)height;
            RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, DPI, DPI, PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }
    }
}

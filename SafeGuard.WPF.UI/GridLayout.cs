using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Fills a Grid with one image tile per position and shows the positions of the current split
    /// ("1", "4", "9", "16" or "32"). Positions map to cameras (a permutation, identity at start).
    /// Each camera owns one WriteableBitmap that every frame is copied into, so HookSource hands out
    /// an image that keeps updating. Every member must be called on the Grid's Dispatcher thread.
    /// </summary>
    public class GridLayout
    {
        #region Delegates and Event Arguments
        public delegate void SplitChangeDelegate(object sender, SplitChangeEventArgs e);
        public delegate void ImageSelectedDelegate(object sender, ImageSelectedEventArgs e);

        public class SplitChangeEventArgs : EventArgs
        {
            public bool InitiatedFromImageDblClick { get; set; }
            public string NewSplit { get; set; }
        }

        /// <summary>
        /// Handlers may set CameraName and SiteName (they become the tile's tooltip) and the
        /// ImageContainer's ContextMenu, which opens after this event.
        /// </summary>
        public class ImageSelectedEventArgs : EventArgs
        {
            public int Camera { get; set; }
            public int Position { get; set; }
            public string CameraName { get; set; }
            public string SiteName { get; set; }
            public FrameworkElement ImageContainer { get; set; }
        }
        #endregion

        public event SplitChangeDelegate AfterSplitChange;
        public event ImageSelectedDelegate ImageSelected;

        #region Private Data Members
        private const string DEFAULT_SPLIT = "4";
        private static readonly Brush SELECTED_BRUSH = Brushes.Yellow;
        private static readonly Brush UNSELECTED_BRUSH = Brushes.DimGray;

        private class Tile
        {
            public Border Container;
            public Image Picture;
            public TextBlock Caption;
        }

        private Grid _parent;
        private int _max_positions;
        private string _split = DEFAULT_SPLIT;
        private string _split_before_full_screen = DEFAULT_SPLIT;
        private int _selected_position = -1;
        private int _first_visible;
        private int[] _position_camera;
        private Tile[] _tiles;
        private WriteableBitmap[] _camera_bitmaps;
        private bool[] _camera_shown;
        private bool[] _camera_hooked;
        private string[][] _camera_captions;
        private ImageLayoutParameters _caption_layout = new ImageLayoutParameters();
        private byte[] _pixels = new byte[0];
        private int _drag_position = -1;
        private Point _drag_start;
        #endregion

        #region Constructors
        public GridLayout(Grid parent)
        {
            _parent = parent;
            MaximumImagePositions = 32;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Number of positions (and cameras). Setting it rebuilds the tiles and resets the order.
        /// </summary>
        public int MaximumImagePositions
        {
            get { return _max_positions; }
            set
            {
                if (_tiles != null)
                {
                    foreach (Tile t in _tiles)
                    {
                        _parent.Children.Remove(t.Container);
                    }
                }

                _max_positions = Math.Max(1, value);
                _position_camera = new int[_max_positions];
                _tiles = new Tile[_max_positions];
                _camera_bitmaps = new WriteableBitmap[_max_positions];
                _camera_shown = new bool[_max_positions];
                _camera_hooked = new bool[_max_positions];
                _camera_captions = new string[_max_positions][];
                _selected_position = -1;
                for (int i = 0; i < _max_positions; i++)
                {
                    _position_camera[i] = i;
                    _tiles[i] = _CreateTile(i);
                }
                _ApplyLayout();
            }
        }

        /// <summary>
        /// Where and how captions are drawn; null means the defaults. Applied by SetCaptionProperties.
        /// </summary>
        public ImageLayoutParameters CaptionLayout
        {
            set { _caption_layout = (value != null) ? value : new ImageLayoutParameters(); }
        }
        #endregion

        #region Split and Selection
        public string GetSplitPlugin()
        {
            return _split;
        }

        public void SetSplitPlugin(string split)
        {
            _SetSplit(split, false);
        }

        public int GetSelectedCameraNumber()
        {
            return (_selected_position < 0) ? -1 : _position_camera[_selected_position];
        }

        public int GetSelectedPositionNumber()
        {
            return _selected_position;
        }

        public void SetSelectedByCameraNumber(int camera)
        {
            SetSelectedByPosition(_PositionOfCamera(camera));
        }

        public void SetSelectedByPosition(int position)
        {
            if (!_IsPosition(position))
            {
                return;
            }

            int old = _selected_position;
            _selected_position = position;
            if (!_IsPositionVisible(position))
            {
                _ApplyLayout();
            }
            else
            {
                if (old >= 0)
                {
                    _RefreshTile(old);
                }
                _RefreshTile(position);
            }
        }

        public void SetCameraFullScreen(int camera)
        {
            SetPositionFullScreen(_PositionOfCamera(camera));
        }

        public void SetPositionFullScreen(int position)
        {
            if (!_IsPosition(position))
            {
                return;
            }
            if (_split != "1")
            {
                _split_before_full_screen = _split;
            }
            _selected_position = position;
            _SetSplit("1", false);
        }
        #endregion

        #region Camera Positions
        public int GetCameraNumberAtPosition(int position)
        {
            return _IsPosition(position) ? _position_camera[position] : -1;
        }

        /// <summary>
        /// Puts camera at position; the camera that was there moves to the camera's old position.
        /// </summary>
        public void SetCameraNumberAtPosition(int position, int camera)
        {
            int old_position = _PositionOfCamera(camera);
            if (!_IsPosition(position) || old_position < 0 || old_position == position)
            {
                return;
            }

            _position_camera[old_position] = _position_camera[position];
            _position_camera[position] = camera;
            _RefreshTile(old_position);
            _RefreshTile(position);
        }

        public bool IsCameraVisible(int camera)
        {
            return _IsPositionVisible(_PositionOfCamera(camera));
        }
        #endregion

        #region Images and Captions
        /// <summary>
        /// Copies source into the camera's WriteableBitmap and shows it. A bitmap handed out by
        /// HookSource keeps its size (the frame is scaled into it); otherwise a new size replaces it.
        /// </summary>
        public void SetImageByCameraNumber(int camera, BitmapSource source)
        {
            if (!_IsPosition(camera))
            {
                return;
            }
            if (source == null)
            {
                ClearImageByCameraNumber(camera);
                return;
            }

            WriteableBitmap target = _camera_bitmaps[camera];
            if ((target == null) || (!_camera_hooked[camera] && ((source.PixelWidth != target.PixelWidth) || (source.PixelHeight != target.PixelHeight))))
            {
                target = new WriteableBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Bgr32, null);
                _camera_bitmaps[camera] = target;
                _camera_shown[camera] = false;
            }

            BitmapSource converted = source;
            if ((source.PixelWidth != target.PixelWidth) || (source.PixelHeight != target.PixelHeight))
            {
                converted = new TransformedBitmap(converted, new ScaleTransform(
                    (double)target.PixelWidth / source.PixelWidth, (double)target.PixelHeight / source.PixelHeight));
            }
            if (converted.Format != PixelFormats.Bgr32)
            {
                converted = new FormatConvertedBitmap(converted, PixelFormats.Bgr32, null, 0);
            }

            int width = Math.Min(converted.PixelWidth, target.PixelWidth);
            int height = Math.Min(converted.PixelHeight, target.PixelHeight);
            int stride = width * 4;
            if (_pixels.Length < stride * height)
            {
                _pixels = new byte[stride * height];
            }
            Int32Rect rect = new Int32Rect(0, 0, width, height);
            converted.CopyPixels(rect, _pixels, stride, 0);
            target.WritePixels(rect, _pixels, stride, 0);

            if (!_camera_shown[camera])
            {
                _camera_shown[camera] = true;
                _RefreshTile(_PositionOfCamera(camera));
            }
        }

        /// <summary>
        /// The camera's live bitmap, updated in place by SetImageByCameraNumber (a black 320x240
        /// bitmap until the first frame).
        /// </summary>
        public ImageSource HookSource(int camera)
        {
            if (!_IsPosition(camera))
            {
                return null;
            }
            if (_camera_bitmaps[camera] == null)
            {
                _camera_bitmaps[camera] = new WriteableBitmap(320, 240, 96, 96, PixelFormats.Bgr32, null);
            }
            _camera_hooked[camera] = true;
            return _camera_bitmaps[camera];
        }

        /// <summary>
        /// A frozen copy of the camera's current image, or null if it never had one.
        /// </summary>
        public ImageSource GetImageByCameraNumber(int camera)
        {
            if (!_IsPosition(camera) || _camera_bitmaps[camera] == null)
            {
                return null;
            }
            WriteableBitmap copy = _camera_bitmaps[camera].Clone();
            copy.Freeze();
            return copy;
        }

        public void ClearImageByCameraNumber(int camera)
        {
            if (_IsPosition(camera) && _camera_shown[camera])
            {
                _camera_shown[camera] = false;
                _RefreshTile(_PositionOfCamera(camera));
            }
        }

        public void ClearImageByPositionNumber(int position)
        {
            if (_IsPosition(position))
            {
                ClearImageByCameraNumber(_position_camera[position]);
            }
        }

        public void CaptionImageByCameraNumber(int camera, string[] caption)
        {
            if (_IsPosition(camera))
            {
                _camera_captions[camera] = caption;
                _tiles[_PositionOfCamera(camera)].Caption.Text = _CaptionText(camera);
            }
        }

        public void ClearCaptionByPositionNumber(int position)
        {
            if (_IsPosition(position))
            {
                _camera_captions[_position_camera[position]] = null;
                _tiles[position].Caption.Text = string.Empty;
            }
        }

        /// <summary>
        /// Applies CaptionLayout to every tile: captions at the top left; none without Overlay.
        /// </summary>
        public void SetCaptionProperties()
        {
            foreach (Tile t in _tiles)
            {
                _ApplyCaptionLayout(t);
            }
        }
        #endregion

        #region Private Members
        private Tile _CreateTile(int position)
        {
            Tile t = new Tile();
            t.Picture = new Image();
            t.Picture.Stretch = Stretch.Uniform;

            t.Caption = new TextBlock();
            t.Caption.Foreground = Brushes.White;
            t.Caption.FontSize = 11;
            t.Caption.Padding = new Thickness(2, 0, 2, 0);
            t.Caption.IsHitTestVisible = false;
            t.Caption.HorizontalAlignment = HorizontalAlignment.Left;
            t.Caption.VerticalAlignment = VerticalAlignment.Top;
            t.Caption.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));

            Grid inner = new Grid();
            inner.Children.Add(t.Picture);
            inner.Children.Add(t.Caption);

            t.Container = new Border();
            t.Container.Background = Brushes.Black;
            t.Container.BorderThickness = new Thickness(2);
            t.Container.BorderBrush = UNSELECTED_BRUSH;
            t.Container.Child = inner;
            t.Container.Tag = position;
            t.Container.MouseDown += new MouseButtonEventHandler(_Tile_MouseDown);
            t.Container.MouseMove += new MouseEventHandler(_Tile_MouseMove);
            t.Container.AllowDrop = true;
            t.Container.Drop += new DragEventHandler(_Tile_Drop);

            _ApplyCaptionLayout(t);
            return t;
        }

        private void _ApplyCaptionLayout(Tile t)
        {
            t.Caption.Visibility = _caption_layout.Overlay ? Visibility.Visible : Visibility.Collapsed;
        }

        private void _Tile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Border container = (Border)sender;
            int position = (int)container.Tag;

            if ((e.ChangedButton == MouseButton.Left) && (e.ClickCount == 2))
            {
                _ToggleFullScreen(position);
                return;
            }

            SetSelectedByPosition(position);
            _drag_position = (e.ChangedButton == MouseButton.Left) ? position : -1;
            _drag_start = e.GetPosition(_parent);

            ImageSelectedEventArgs args = new ImageSelectedEventArgs();
            args.Camera = _position_camera[position];
            args.Position = position;
            args.ImageContainer = container;
            if (ImageSelected != null)
            {
                ImageSelected(this, args);
            }

            string tip = string.IsNullOrEmpty(args.CameraName) ? string.Empty : args.CameraName;
            if (!string.IsNullOrEmpty(args.SiteName))
            {
                tip = string.IsNullOrEmpty(tip) ? args.SiteName : args.SiteName + Environment.NewLine + tip;
            }
            container.ToolTip = string.IsNullOrEmpty(tip) ? null : tip;
        }

        /// <summary>
        /// Dragging a tile with the left button starts a drag of its position (the reorder).
        /// </summary>
        private void _Tile_MouseMove(object sender, MouseEventArgs e)
        {
            if ((_drag_position < 0) || (e.LeftButton != MouseButtonState.Pressed))
            {
                _drag_position = -1;
                return;
            }
            Vector moved = e.GetPosition(_parent) - _drag_start;
            if ((Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance) || (Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                int position = _drag_position;
                _drag_position = -1;
                DragDrop.DoDragDrop((DependencyObject)sender, position, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Dropping a dragged tile on another swaps their cameras; the dragged camera stays selected.
        /// </summary>
        private void _Tile_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(int)))
            {
                int from = (int)e.Data.GetData(typeof(int));
                int to = (int)((Border)sender).Tag;
                if (_IsPosition(from))
                {
                    SetCameraNumberAtPosition(to, _position_camera[from]);
                    SetSelectedByPosition(to);
                }
            }
        }

        private void _ToggleFullScreen(int position)
        {
            if (_split == "1")
            {
                _SetSplit(_split_before_full_screen, true);
            }
            else
            {
                _split_before_full_screen = _split;
                _selected_position = position;
                _SetSplit("1", true);
            }
        }

        private void _SetSplit(string split, bool from_double_click)
        {
            if ((split != "1") && (split != "4") && (split != "9") && (split != "16") && (split != "32"))
            {
                split = DEFAULT_SPLIT;
            }
            _split = split;
            _ApplyLayout();

            if (AfterSplitChange != null)
            {
                SplitChangeEventArgs args = new SplitChangeEventArgs();
                args.InitiatedFromImageDblClick = from_double_click;
                args.NewSplit = split;
                AfterSplitChange(this, args);
            }
        }

        /// <summary>
        /// Shows the page of positions that holds the selected position.
        /// </summary>
        private void _ApplyLayout()
        {
            foreach (Tile t in _tiles)
            {
                _parent.Children.Remove(t.Container);
            }
            _parent.RowDefinitions.Clear();
            _parent.ColumnDefinitions.Clear();

            int count = int.Parse(_split);
            int columns = (int)Math.Ceiling(Math.Sqrt(count));
            int rows = (count + columns - 1) / columns;
            for (int r = 0; r < rows; r++)
            {
                _parent.RowDefinitions.Add(new RowDefinition());
            }
            for (int c = 0; c < columns; c++)
            {
                _parent.ColumnDefinitions.Add(new ColumnDefinition());
            }

            _first_visible = (_selected_position < 0) ? 0 : (_selected_position / count) * count;
            for (int i = 0; i < count; i++)
            {
                int position = _first_visible + i;
                if (position >= _max_positions)
                {
                    break;
                }
                Border container = _tiles[position].Container;
                Grid.SetRow(container, i / columns);
                Grid.SetColumn(container, i % columns);
                _parent.Children.Add(container);
                _RefreshTile(position);
            }
        }

        private void _RefreshTile(int position)
        {
            if (!_IsPosition(position))
            {
                return;
            }
            Tile t = _tiles[position];
            int camera = _position_camera[position];
            t.Picture.Source = _camera_shown[camera] ? _camera_bitmaps[camera] : null;
            t.Caption.Text = _CaptionText(camera);
            t.Container.BorderBrush = (position == _selected_position) ? SELECTED_BRUSH : UNSELECTED_BRUSH;
        }

        private string _CaptionText(int camera)
        {
            string[] lines = _camera_captions[camera];
            return (lines == null) ? string.Empty : string.Join(Environment.NewLine, lines);
        }

        private bool _IsPosition(int position)
        {
            return (position >= 0) && (position < _max_positions);
        }

        private bool _IsPositionVisible(int position)
        {
            return _IsPosition(position) && (position >= _first_visible) && (position < _first_visible + int.Parse(_split));
        }

        private int _PositionOfCamera(int camera)
        {
            return Array.IndexOf(_position_camera, camera);
        }
        #endregion
    }
}

/*
 * Shows a still image in a zoomable, draggable view and can save the view as it looks on screen
 * into the bookmark's snapshot. A slider sets a ScaleTransform, each mouse wheel notch moves the
 * slider by 0.25, and dragging with the left button scrolls the ScrollViewer. When the scaled
 * content changes size, OnScrollViewerScrollChanged scrolls so that the point under the mouse
 * (after a wheel zoom) or the viewport centre (after a slider zoom) stays where it was on screen.
 * The anchor fields carry those points from the zoom handlers to the scroll handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using SafeGuard.WPF.UI;
using VideoClipBuilder.Common;

namespace SafeGuard.WPFClient
{
	public partial class WindowLiveZoom : Window
	{
		/// <summary>
		/// The viewport centre in grid3 coordinates, recorded on each slider change; it is the
		/// anchor used when the zoom did not come from the wheel.
		/// </summary>
		private Point? lastCenterPositionOnTarget;
		/// <summary>
		/// Set by the wheel handler and cleared after one use, so only the next extent change
		/// anchors on the mouse.
		/// </summary>
		private Point? lastMousePositionOnTarget;
		/// <summary>
		/// Not null only while a drag is in progress; OnMouseMove scrolls only then.
		/// </summary>
		private Point? lastDragPoint;

		#region Properties

		public ImageSource DisplaySource
		{
			set { imageDisplay.Source = value; }
		}
		public BookmarkDetails Bookmark { get; set; }
		#endregion

		public WindowLiveZoom()
		{
			InitializeComponent();

			scrollViewer.ScrollChanged += new System.Windows.Controls.ScrollChangedEventHandler( OnScrollViewerScrollChanged );
			scrollViewer.MouseLeftButtonUp += new MouseButtonEventHandler( OnMouseLeftButtonUp );
			// Both the bubbling and the preview button-up events reach the same handler; running
			// it twice only repeats the reset.
			scrollViewer.PreviewMouseLeftButtonUp += new MouseButtonEventHandler( OnMouseLeftButtonUp );
			scrollViewer.PreviewMouseWheel += new MouseWheelEventHandler( OnPreviewMouseWheel );
			scrollViewer.PreviewMouseLeftButtonDown += new MouseButtonEventHandler( OnMouseLeftButtonDown );
			scrollViewer.MouseMove += new MouseEventHandler( OnMouseMove );
			slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>( OnSliderValueChanged );
		}
		
		/// <summary>
		/// Processes CLOSE button click events.
		/// Cleans up, and saves any settings, before closing the window.
		/// </summary>
		/// <param name="sender">The object that initiated the click event</param>
		/// <param name="e">RoutedEvetnArgs used to deliver event details</param>
		private void Button_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void OnMouseMove( object sender, MouseEventArgs e )
		{
			if ( lastDragPoint.HasValue )
			{
				Point posNow = e.GetPosition( scrollViewer );

				// The offsets move opposite to the pointer so the image follows it; a 10 px move
				// to the right lowers the horizontal offset by 10.
				double dX = posNow.X - lastDragPoint.Value.X;
				double dY = posNow.Y - lastDragPoint.Value.Y;

				// Updated on every move, so each delta covers only the last movement.
				lastDragPoint = posNow;

				scrollViewer.ScrollToHorizontalOffset( scrollViewer.HorizontalOffset - dX );
				scrollViewer.ScrollToVerticalOffset( scrollViewer.VerticalOffset - dY );
			}
		}
		private void OnMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			Point mousePos = e.GetPosition( scrollViewer );
			// Presses beyond the viewport, on the scrollbars, do not start a drag.
			if ( mousePos.X <= scrollViewer.ViewportWidth && mousePos.Y < scrollViewer.ViewportHeight ) //make sure we still can use the scrollbars
			{
				scrollViewer.Cursor = Cursors.SizeAll;
				lastDragPoint = mousePos;
				// Capture keeps move and button-up events coming while the pointer is outside the
				// viewer, so a drag always ends.
				Mouse.Capture( scrollViewer );
			}
		}
		private void OnPreviewMouseWheel( object sender, MouseWheelEventArgs e )
		{
			lastMousePositionOnTarget = Mouse.GetPosition( grid3 );

			// The wheel delta's size is ignored: any positive delta zooms in 0.25, any negative
			// delta zooms out 0.25, and zero changes nothing.
			if ( e.Delta > 0 )
			{
				slider.Value += .25;
			}
			if ( e.Delta < 0 )
			{
				slider.Value -= .25;
			}

			// Marking the event handled keeps the ScrollViewer from also scrolling on the wheel.
			e.Handled = true;
		}

		private void OnMouseLeftButtonUp( object sender, MouseButtonEventArgs e )
		{
			scrollViewer.Cursor = Cursors.Arrow;
			scrollViewer.ReleaseMouseCapture();
			lastDragPoint = null;
		}

		private void OnSliderValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
		{
			scaleTransform.ScaleX = e.NewValue;
			scaleTransform.ScaleY = e.NewValue;

			var center = new Point( scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2 );
			lastCenterPositionOnTarget = scrollViewer.TranslatePoint( center, grid3 );
		}

		private void OnScrollViewerScrollChanged( object sender, ScrollChangedEventArgs e )
		{
			// Only extent changes from zooming are handled; plain scrolling and dragging leave the
			// extent unchanged.
			if ( e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0 )
			{
				Point? targetBefore = null;
				Point? targetNow = null;

				if ( !lastMousePositionOnTarget.HasValue )
				{
					if ( lastCenterPositionOnTarget.HasValue )
					{
						var center = new Point( scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2 );
						Point centerOfTargetNow = scrollViewer.TranslatePoint( center, grid3 );

						targetBefore = lastCenterPositionOnTarget;
						targetNow = centerOfTargetNow;
					}
				}
				else
				{
					targetBefore = lastMousePositionOnTarget;
					targetNow = Mouse.GetPosition( grid3 );

					lastMousePositionOnTarget = null;
				}

				if ( targetBefore.HasValue )
				{
					double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
					double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

					// Converts grid3 units into scroll extent units: with an extent of 2000 and an
					// ActualWidth of 1000 the factor is 2, so a 5-unit drift moves the offset by
					// 10.
					double multiplicatorX = e.ExtentWidth / grid3.ActualWidth;
					double multiplicatorY = e.ExtentHeight / grid3.ActualHeight;

					double newOffsetX = scrollViewer.HorizontalOffset - dXInTargetPixels * multiplicatorX;
					double newOffsetY = scrollViewer.VerticalOffset - dYInTargetPixels * multiplicatorY;

					// NaN appears, for example, when both the extent and grid3's size are zero,
					// and it is never passed on to the scroll offsets.
					if ( Double.IsNaN( newOffsetX ) || Double.IsNaN( newOffsetY ) )
					{
						return;
					}

					scrollViewer.ScrollToHorizontalOffset( newOffsetX );
					scrollViewer.ScrollToVerticalOffset( newOffsetY );
				}
			}
		}

		private void btnSave_Click( object sender, RoutedEventArgs e )
		{
			WindowStillImage still = new WindowStillImage();
			ImageSource zoomSnapshot = Bookmark.Snapshot;
			// At a scale of 1.0 or less the original bookmark snapshot is kept.
			if ( slider.Value > 1.0 ) //if we've zoomed in
			{
				//clones the image display for manipulating and saving
				double w = ( (WriteableBitmap)imageDisplay.Source ).Width;
				double h = ( (WriteableBitmap)imageDisplay.Source ).Height;
				// At 96 DPI one device-independent unit maps to one pixel, so the bitmap matches
				// the source image's size.
				RenderTargetBitmap rtb = new RenderTargetBitmap( (int)w, (int)h, 96, 96, PixelFormats.Pbgra32 );
				VisualBrush vb = new VisualBrush( scrollViewer );

				DrawingVisual drawingVisual = new DrawingVisual();
				DrawingContext drawingContext = drawingVisual.RenderOpen();

				using ( drawingContext )
				{
					// The VisualBrush paints the scroll viewer as it currently looks, so the saved
					// image is the visible zoomed region rather than the full image.
					drawingContext.DrawRectangle( vb, null, new Rect( new Point( 0.0, 0.0 ), new Point( w + 20, h + 20 ) ) );
				}

				rtb.Render( drawingVisual );

				zoomSnapshot = rtb;
			}

			// The shared Bookmark is changed in place before the still-image window receives it.
			Bookmark.Snapshot = zoomSnapshot;
			still.Owner = this;
			still.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			still.Bookmark = Bookmark;
			still.ShowSpecialTab = false;
			still.ShowCopyToClipboard = true;
			bool? result = still.ShowDialog();
		}
	}
}

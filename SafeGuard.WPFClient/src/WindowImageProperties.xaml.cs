/*
 * Shows a video frame next to brightness, contrast, hue and saturation sliders, and reports slider
 * changes to the owner no more than once a second. The caller passes the starting values through
 * the Show or ShowDialog overload. The Loaded handler copies those values into the controls and
 * then starts a one-second timer. Each slider move pushes a full snapshot onto a stack, and each
 * timer tick pops only the newest snapshot, raises NotifyPropertiesChanged with it and throws the
 * rest away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;

using SafeGuard.Server.Divis;
using DH=SafeGuard.Server.Divis.DivisHighLevelAPI;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowImageProperties.xaml
    /// 
    /// Example:
    /// 
    /// DH.ImageProperties image_properties = new DH.ImageProperties();
    /// image_properties.Brightness = 200;
    /// image_properties.Contrast = 100;
    /// image_properties.Hue = 10;
    /// image_properties.Saturation = 50;
    /// 
    /// WindowImageProperties.DisplaySource = _divis.GetFrame(0);
    /// WindowImageProperties.Show(image_properties);
    /// 
    /// </summary>
    public partial class WindowImageProperties : Window
    {
        /// <summary>
        /// Write-only: it sets the image control's source directly and can be assigned before or
        /// after the window is shown.
        /// </summary>
        public System.Windows.Media.ImageSource DisplaySource
        {
            set
            {
                image1.Source = value;
            }
        }

        /// <summary>
        /// Stays false while _SetProperties fills the sliders in Loaded, so the ValueChanged events
        /// raised by that setup push no snapshots.
        /// </summary>
        bool _is_loaded = false;
        private DispatcherTimer _dp_timer = null;
        /// <summary>
        /// Slider snapshots waiting for the next tick, with the newest on top.
        /// </summary>
        Stack<DH.ImageProperties> _properties = new Stack<DH.ImageProperties>();
        /// <summary>
        /// Guards _properties between the slider handlers that push and the timer tick that pops
        /// and clears.
        /// </summary>
        object _sync = new Object();
        /// <summary>
        /// Holds the values given to Show or ShowDialog; _SetProperties reads it once, and
        /// _GetProperties copies its Camera, Channel and Siteindex into every snapshot.
        /// </summary>
        DH.ImageProperties _image_properties = null;

        /// <summary>
        /// Carries the snapshot that the timer tick reports to NotifyPropertiesChanged handlers.
        /// </summary>
        public class NotifyPropertiesChangedEventArgs : EventArgs
        {
            public DH.ImageProperties ImageProperties { get; set; }
        }

        public delegate void NotifyPropertiesChangedDelegate(object sender, NotifyPropertiesChangedEventArgs e);

        public class RequestSelectedCameraEventArgs : EventArgs
        {
            public int SelectedCamera { get; set; }
        }

        public delegate void RequestSelectedCameraDelegate(object sender, RequestSelectedCameraEventArgs e);
        
        public event NotifyPropertiesChangedDelegate NotifyPropertiesChanged;

        public WindowImageProperties()
        {
            this.InitializeComponent();
            this.Loaded += new System.Windows.RoutedEventHandler(WindowImageProperties_Loaded);
            this.Closing += new CancelEventHandler(WindowImageProperties_Closing);
        }

        void WindowImageProperties_Closing(object sender, CancelEventArgs e)
        {
            // The timer is created in the Loaded handler, so it exists only after the window has
            // loaded.
            _dp_timer.Stop();
        }

        /// <summary>
        /// Example:
        /// 
        /// DH.ImageProperties image_properties = new DH.ImageProperties();
        /// image_properties.Brightness = 200;
        /// image_properties.Contrast = 100;
        /// image_properties.Hue = 10;
        /// image_properties.Saturation = 50;
        /// 
        /// WindowImageProperties.DisplaySource = _divis.GetFrame(0);
        /// WindowImageProperties.Show(image_properties);
        /// 
        /// </summary>
        /// <param name="image_properties"></param>
        public void Show(DH.ImageProperties image_properties)
        {
            // The values are stored before base.Show() so that the Loaded handler can read them.
            _image_properties = image_properties;
            base.Show();
        }
        
        public Nullable<bool> ShowDialog(DH.ImageProperties image_properties)
        {
            _image_properties = image_properties;
            return base.ShowDialog();
        }

        void WindowImageProperties_Loaded(object sender, RoutedEventArgs e)
        {
            _SetProperties(_image_properties);
            _is_loaded = true;

            // A 1000 ms interval limits notifications to at most one per second, however fast the
            // sliders move.
            _dp_timer = new DispatcherTimer(DispatcherPriority.Render);
            _dp_timer.Interval = TimeSpan.FromMilliseconds(1000);
            _dp_timer.Tick += new EventHandler(_dp_timer_Tick);
            _dp_timer.Start();
        }

        /// <summary>
        /// For example, if brightness is dragged through 100, 110 and 120 within one second, three
        /// snapshots are pushed; the tick pops 120, raises the event with it and clears the 110 and
        /// 100 snapshots.
        /// </summary>
        void _dp_timer_Tick(object sender, EventArgs e)
        {
            lock (_sync)
            {
                if (_properties.Count > 0)
                {
                    DH.ImageProperties image_properties = _properties.Pop();
                    if (NotifyPropertiesChanged != null)
                    {
                        NotifyPropertiesChangedEventArgs args = new NotifyPropertiesChangedEventArgs();
                        args.ImageProperties = image_properties;
                        NotifyPropertiesChanged(this, args);
                    }

                    _properties.Clear();
                }
            }
        }



        /// <summary>
        /// Builds a snapshot from the four sliders, cutting each double down to an int (127.9
        /// becomes 127), echoes those ints into the text boxes and pushes the snapshot under the
        /// lock.
        /// </summary>
        private void _GetProperties()
        {
            if (_is_loaded)
            {
                DH.ImageProperties image_properties = new DH.ImageProperties();
                image_properties.Brightness = (int)sliderBrightness.Value;
                image_properties.Contrast = (int)sliderContrast.Value;
                image_properties.Hue = (int)sliderHue.Value;
                image_properties.Saturation = (int)sliderSaturation.Value;

                textBoxBrightness.Text = image_properties.Brightness.ToString();
                textBoxContrast.Text = image_properties.Contrast.ToString();
                textBoxHue.Text = image_properties.Hue.ToString();
                textBoxSaturation.Text = image_properties.Saturation.ToString();

                lock (_sync)
                {
                    image_properties.Camera = _image_properties.Camera;
                    image_properties.Channel = _image_properties.Channel;
                    image_properties.Siteindex = _image_properties.Siteindex;
                    _properties.Push(image_properties);
                } 
            }
        }

        /// <summary>
        /// Fills the text boxes first and then the sliders; a null argument leaves the controls at
        /// their XAML defaults.
        /// </summary>
        private void _SetProperties(DH.ImageProperties image_properties)
        {
            if (image_properties != null)
            {
                textBoxBrightness.Text = image_properties.Brightness.ToString();
                textBoxContrast.Text = image_properties.Contrast.ToString();
                textBoxHue.Text = image_properties.Hue.ToString();
                textBoxSaturation.Text = image_properties.Saturation.ToString();

                sliderBrightness.Value = image_properties.Brightness;
                sliderContrast.Value = image_properties.Contrast;
                sliderHue.Value = image_properties.Hue;
                sliderSaturation.Value = image_properties.Saturation;
            }
        }



        /// <summary>
        /// All four slider handlers take a fresh snapshot of every slider, not only the one that
        /// moved.
        /// </summary>
        private void sliderContrast_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _GetProperties();
        }

        private void sliderBrightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _GetProperties();
        }

        private void sliderSaturation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _GetProperties();
        }

        private void sliderHue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _GetProperties();
        }

        private void textBoxBrightness_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void textBoxContrast_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void textBoxSaturation_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void textBoxHue_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Reset to the default settings.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment that changes a slider raises ValueChanged and pushes a snapshot, but
            // the next tick reports only the last one, which holds all four values set to 127.
            sliderBrightness.Value = 127;
            sliderContrast.Value = 127;
            sliderHue.Value = 127;
            sliderSaturation.Value = 127;
        }
    }
}

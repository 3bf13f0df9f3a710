/*
 * A dialog for picking a timing value from 35 to 1000 with a slider; the value is returned through
 * TimingValue when OK is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SafeGuard.WPF.Utilities;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowSpecialSpeed.xaml
    /// </summary>
    public partial class WindowSpecialSpeed : Window
    {
        public WindowSpecialSpeed()
        {
            InitializeComponent();
            // These bounds match the clamping in ButtonOk_Click and in the TimingValue setter.
            this.slider1.Minimum = 35;
            this.slider1.Maximum = 1000;
        }
        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The shown value is truncated, so 123.7 displays as 123.
            this.TextBlockDisplay.Text = ((int)e.NewValue).ToString();
        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, and TimingValue
            // keeps whatever it held.
            this.Close();
        }
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            this._TimingValue = (int)this.slider1.Value;
            if (this._TimingValue < 35) this._TimingValue = 35;
            if (this._TimingValue > 1000) this._TimingValue = 1000;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            this.DialogResult = true;
        }
        public int TimingValue
        {
            get { return _TimingValue; }
            // Clamps into 35..1000 (2000 becomes 1000) and moves the slider, so it works only once
            // slider1 exists, after construction.
            set {
                _TimingValue = value;
                if (_TimingValue < 35) _TimingValue = 35;
                if (_TimingValue > 1000) _TimingValue = 1000;
                slider1.Value = _TimingValue;
            }
        }
        private int _TimingValue = 35;
    }
}

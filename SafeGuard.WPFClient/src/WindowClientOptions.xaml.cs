/*
 * A client options dialog whose controls bind to an object passed in through AddDataContext. The
 * advanced-settings checkbox starts visible or collapsed according to that object's
 * ShowAdvancedSettings, and a key check can toggle it. Save closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using SafeGuard.WPF.UI;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowClientOptions.xaml
    /// </summary>
    public partial class WindowClientOptions : Window
    {
        public WindowClientOptions()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(WindowClientOptions_Loaded);
            this.PreviewKeyDown += new KeyEventHandler(WindowClientOptions_PreviewKeyDown);
        }

        /// <summary>
        /// Runs on every key press before the controls handle it. Each time General.IsCtrlAPressed
        /// returns true, the checkbox flips between Visible and Collapsed.
        /// </summary>
        void WindowClientOptions_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (General.IsCtrlAPressed())
            {
                if (checkBoxAdvancedSettings.Visibility == Visibility.Collapsed)
                {
                    checkBoxAdvancedSettings.Visibility = Visibility.Visible;
                }
                else
                {
                    checkBoxAdvancedSettings.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// AddDataContext must be called with a ClientOptionsDataItem before the window loads. A
        /// null context throws NullReferenceException here, and any other type throws
        /// InvalidCastException.
        /// </summary>
        void WindowClientOptions_Loaded(object sender, RoutedEventArgs e)
        {
            ClientOptionsDataItem options = (ClientOptionsDataItem)MainGrid.DataContext;

            if (options.ShowAdvancedSettings)
            {
                checkBoxAdvancedSettings.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                checkBoxAdvancedSettings.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void AddDataContext(object datacontext)
        {
            MainGrid.DataContext = datacontext;
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}

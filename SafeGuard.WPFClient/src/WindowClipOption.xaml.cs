/*
 * A dialog that chooses between an existing bookmark and a new one, with two debug checkboxes that
 * appear after Ctrl+A. The properties hold false defaults until OK copies the control states into
 * them, so a cancelled dialog leaves them false.
 */
using System.Windows;
using System.Windows.Input;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowClipOption.xaml
    /// </summary>
    public partial class WindowClipOption : Window
    {
        public bool CreateNewBookmark { get; set; }
        public bool DEBUGEnableLogging { get; set; }
        public bool DEBUGShowInterface { get; set; }

        public WindowClipOption()
        {
            InitializeComponent();
            // default
            this.radioButtonExisting.IsChecked = true;
            // set default values
            this.CreateNewBookmark = false;
            this.DEBUGEnableLogging = false;
            this.DEBUGShowInterface = false;

            this.PreviewKeyDown += new KeyEventHandler(WindowClipOption_PreviewKeyDown);
        }

        void WindowClipOption_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This is checked on every preview key press; once shown, the checkboxes are never
            // hidden again.
            if (SafeGuard.WPF.UI.General.IsCtrlAPressed())
            {
                this.checkboxDebugLoggin.Visibility = System.Windows.Visibility.Visible;
                this.checkboxDebugShowInterface.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // set values based on selected properties
            this.CreateNewBookmark = this.radioButtonCreateNew.IsChecked.Value;
            this.DEBUGEnableLogging = this.checkboxDebugLoggin.IsChecked.Value;
            this.DEBUGShowInterface = this.checkboxDebugShowInterface.IsChecked.Value;

            // Setting DialogResult true closes the dialog and becomes ShowDialog's return value.
            this.DialogResult = true;

        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}

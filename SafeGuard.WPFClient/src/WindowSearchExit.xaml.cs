/*
 * A three-way exit dialog that leaves its choice in Selection: false to exit live, true to exit
 * the application, null to cancel. No button sets DialogResult, so callers read Selection, which
 * also stays null if the window is closed another way.
 */
using System.Windows;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for WindowSearchExit.xaml
    /// </summary>
    public partial class WindowSearchExit : Window
    {
        public WindowSearchExit()
        {
            InitializeComponent();
        }
        public bool? Selection { get; set; }
        private void btnExitLive_Click(object sender, RoutedEventArgs e)
        {
            this.Selection = false;
            this.Close();
        }

        private void btnExitApplication_Click(object sender, RoutedEventArgs e)
        {
            this.Selection = true;
            this.Close();
        }

        private void btnExitCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Selection = null;
            this.Close();
        }
    }
}

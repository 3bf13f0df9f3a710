/*
 * Code-behind for a window that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using SafeGuard.WPF.UI;

namespace SafeGuard.WPFClient {
    public partial class WindowTimeChange : Window {
        public WindowTimeChange() {
            InitializeComponent();
        }
    }
}

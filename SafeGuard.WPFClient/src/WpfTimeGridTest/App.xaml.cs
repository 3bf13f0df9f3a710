/*
 * Walks an unhandled dispatcher exception down to its innermost InnerException; e.Handled is not
 * set, so default WPF handling continues.
 */
using System.Windows;
using System;

namespace WpfTimeGridTest
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            while (ex != null)
            {
                ex = ex.InnerException;
            }
        }
    }
}

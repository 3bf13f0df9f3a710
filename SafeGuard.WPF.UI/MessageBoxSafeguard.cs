using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Message boxes that may be called from any thread: the call is carried to the owner's
    /// Dispatcher (or the application's) and waits for the answer.
    /// </summary>
    public static class MessageBoxSafeguard
    {
        private const string DEFAULT_CAPTION = "SafeGuard";

        public static MessageBoxResult Show(Window owner, string text)
        {
            return Show(owner, text, DEFAULT_CAPTION, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(Window owner, string text, MessageBoxButton button)
        {
            return Show(owner, text, DEFAULT_CAPTION, button, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Dispatcher dispatcher = null;
            if (owner != null)
            {
                dispatcher = owner.Dispatcher;
            }
            else if (Application.Current != null)
            {
                dispatcher = Application.Current.Dispatcher;
            }

            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return (MessageBoxResult)dispatcher.Invoke(new Func<MessageBoxResult>(() => Show(owner, text, caption, button, icon)));
            }

            // A window that is not shown (or already closed) cannot own the box.
            if (owner != null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
            {
                return MessageBox.Show(owner, text ?? string.Empty, caption, button, icon);
            }
            return MessageBox.Show(text ?? string.Empty, caption, button, icon);
        }
    }
}

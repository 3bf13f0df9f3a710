using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// A modal "please wait" window that runs a piece of work on a worker thread. The work sends
    /// messages through the update delegate (callers use its BeginInvoke, so messages arrive on
    /// pool threads and are marshalled to this window's Dispatcher). When the work returns true
    /// the window closes with DialogResult true; when it returns false the last message stays up
    /// with an OK button and the result is false, so the window doubles as a message box.
    /// </summary>
    public partial class ProgressSplash : Window
    {
        #region Nested types

        /// <summary>
        /// Shows a message in the window; safe to call from any thread.
        /// </summary>
        public delegate void ProgressUIUpdateCallbackDelegate(string message);

        /// <summary>
        /// The work: runs on a worker thread and returns true on success.
        /// </summary>
        public delegate bool ProgressCallbackDelegate(object state, ProgressUIUpdateCallbackDelegate async_cb);

        /// <summary>
        /// How the window is placed and what it first shows. Owner may be null.
        /// </summary>
        public class ProgressSplashInitArgs
        {
            public Window Owner { get; set; }
            public WindowStartupLocation StartupLocation { get; set; }
            public string Title { get; set; }
            public string Message { get; set; }

            public ProgressSplashInitArgs(Window owner, WindowStartupLocation startup_location, string title, string message)
            {
                Owner = owner;
                StartupLocation = startup_location;
                Title = title;
                Message = message;
            }
        }

        /// <summary>
        /// The work, its state object and the window set-up.
        /// </summary>
        public class ProgressSplashCallback
        {
            public ProgressCallbackDelegate Work { get; set; }
            public object State { get; set; }
            public ProgressSplashInitArgs InitArgs { get; set; }

            public ProgressSplashCallback(ProgressCallbackDelegate work, object state, ProgressSplashInitArgs init_args)
            {
                Work = work;
                State = state;
                InitArgs = init_args;
            }
        }

        #endregion

        private ProgressSplashCallback _callback;
        private bool _working = false;
        private bool _started = false;

        public ProgressSplash()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(ProgressSplash_Loaded);
            Closing += new CancelEventHandler(ProgressSplash_Closing);
        }

        /// <summary>
        /// Set on the UI thread before ShowDialog; applies the title, message and placement.
        /// </summary>
        public ProgressSplashCallback Callback
        {
            get { return _callback; }
            set
            {
                _callback = value;
                if (_callback != null && _callback.InitArgs != null)
                {
                    ProgressSplashInitArgs args = _callback.InitArgs;
                    Title = args.Title ?? string.Empty;
                    textMessage.Text = args.Message ?? string.Empty;
                    WindowStartupLocation = args.StartupLocation;
                    if (args.Owner != null && args.Owner != this && new WindowInteropHelper(args.Owner).Handle != IntPtr.Zero)
                    {
                        Owner = args.Owner;
                    }
                    else if (WindowStartupLocation == WindowStartupLocation.CenterOwner)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                }
            }
        }

        #region Worker

        void ProgressSplash_Loaded(object sender, RoutedEventArgs e)
        {
            if (_started)
            {
                return;
            }
            _started = true;
            _working = true;

            Thread worker = new Thread(new ThreadStart(_DoWork));
            worker.IsBackground = true;
            worker.Name = "ProgressSplash";
            worker.Start();
        }

        /// <summary>
        /// Worker thread: runs the work and hands the result to the UI thread.
        /// </summary>
        private void _DoWork()
        {
            bool result = false;
            string error = null;
            try
            {
                if (_callback != null && _callback.Work != null)
                {
                    result = _callback.Work(_callback.State, new ProgressUIUpdateCallbackDelegate(_UpdateMessage));
                }
            }
            catch (Exception ex)
            {
                result = false;
                error = ex.Message;
            }

            Dispatcher.BeginInvoke(new Action<bool, string>(_WorkFinished), result, error);
        }

        /// <summary>
        /// Any thread: queues the message for the UI thread.
        /// </summary>
        private void _UpdateMessage(string message)
        {
            Dispatcher.BeginInvoke(new Action<string>(_SetMessage), message);
        }

        #endregion

        #region UI thread

        private void _SetMessage(string message)
        {
            textMessage.Text = message ?? string.Empty;
        }

        private void _WorkFinished(bool result, string error)
        {
            _working = false;
            if (result)
            {
                DialogResult = true;
                return;
            }

            if (!string.IsNullOrEmpty(error))
            {
                textMessage.Text = error;
            }
            progressBar.Visibility = Visibility.Collapsed;
            buttonOK.Visibility = Visibility.Visible;
            buttonOK.Focus();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The window cannot be closed while the work is still running.
        /// </summary>
        void ProgressSplash_Closing(object sender, CancelEventArgs e)
        {
            if (_working)
            {
                e.Cancel = true;
            }
        }

        #endregion
    }
}

/*
 * Asks the server to restart a site while a modal progress splash is shown. Restart packs the API
 * object, the login parameters and the Restart command into an AsyncShutdownStateinfo and gives it
 * to ProgressSplash with _DoRestart as the callback. It returns the splash dialog's result.
 * _DoRestart sends the command, swallows any exception and posts an error message through the
 * splash's update delegate when the command does not succeed.
 */
using System;
using SafeGuard.Server.Divis;
using SafeGuard.WPF.UI;
using System.Windows;

namespace SafeGuard.WPFClient
{
    public class AsynchronousShutDown
    {
        /// <summary>
        /// The splash callback receives only an object, so this type carries everything _DoRestart
        /// needs.
        /// </summary>
        public class AsyncShutdownStateinfo
        {
            public UILoginParameters LoginParameters { get; set; }
            public DivisHighLevelAPI Divis { get; set; }
            public DivisHighLevelAPI.ShutdownCommands Command { get; set; }
        }

        public bool Restart(Window MainWindow, UILoginParameters login_param, DivisHighLevelAPI divis)
        {
            AsyncShutdownStateinfo asyncstate = new AsyncShutdownStateinfo();
            asyncstate.Divis = divis;
            asyncstate.Command = DivisHighLevelAPI.ShutdownCommands.Restart;
            asyncstate.LoginParameters = login_param;
            ProgressSplash.ProgressSplashInitArgs split_args = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[System] Please Wait...", "Requesting Reboot.");
            ProgressSplash pr = new ProgressSplash();
            pr.Callback = new ProgressSplash.ProgressSplashCallback(_DoRestart, asyncstate, split_args);
            return pr.ShowDialog().Value;
        }

        bool _DoRestart(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            const string msg = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncShutdownStateinfo asyncstate = (AsyncShutdownStateinfo)state;
            // result stays false when Divis is null or when the call throws, including on a null
            // LoginParameters, so every failure reaches the notification below.
            bool result = false;
            if (asyncstate.Divis != null)
            {
                try
                {
                    // this should never fail. 
                    result = asyncstate.Divis.ShutdownCommand(asyncstate.LoginParameters.SiteIndex, asyncstate.Command);
                }
                catch (Exception) { }
            }
            // BeginInvoke calls the delegate asynchronously, so this method returns its result
            // without waiting for the message to be shown.
            if (!result)
            {
                // notify the ui
                async_cb.BeginInvoke(msg, null, null);
            }
            return result;
        }

    }
}

using System;
using System.Windows;
using SafeGuard.Server.Divis;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Asks the clip server, under a ProgressSplash, whether it already has a build for a bookmark.
    /// </summary>
    public class AsynchronousProgressExists
    {
        private class State
        {
            public DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo Server;
            public string ID;
            public bool Exists;
        }

        /// <summary>
        /// UI thread. True when GetStatus(bookmark.ID) returns progress; false also when the
        /// server cannot be reached.
        /// </summary>
        public bool ProgressExists(Window MainWindow, DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo server, BookmarkDetails bookmark)
        {
            State state = new State();
            state.Server = server;
            state.ID = bookmark.ID;

            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner,
                "[Clip] Please Wait...", "Checking for an existing clip...");
            ProgressSplash splash = new ProgressSplash();
            splash.Callback = new ProgressSplash.ProgressSplashCallback(_DoProgressExists, state, args);
            splash.ShowDialog();
            return state.Exists;
        }

        /// <summary>
        /// Worker thread. Always returns true so the splash closes; the answer is in the state.
        /// </summary>
        private bool _DoProgressExists(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            State info = (State)state;
            WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
            client.IPAddress = info.Server.IPAddress;
            client.Port = info.Server.Port;
            client.ServiceName = info.Server.ServiceName;
            try
            {
                if (client.IsConnected())
                {
                    info.Exists = client.TheService.GetStatus(info.ID) != null;
                }
            }
            catch (Exception)
            {
                info.Exists = false;
            }
            finally
            {
                client.Close();
            }
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using SafeGuard.Server.Divis;
using SafeGuard.Utilities.XML.Binary;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Fetches the bookmarks kept on the site's clip server, under a ProgressSplash, and adds them
    /// to a BookmarkManager.
    /// </summary>
    public class AsynchronousGetServerBookmarks
    {
        private class State
        {
            public DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo Server;
            public List<BookmarkDetails> Bookmarks = new List<BookmarkDetails>();
        }

        /// <summary>
        /// UI thread. True when the server answered; its bookmarks are then in manager.
        /// </summary>
        public bool GetBookmarks(Window MainWindow, UILoginParameters login_param, BookmarkManager manager)
        {
            State state = new State();
            state.Server = login_param.ConnectionInfo.VideoClipServer;
            if (state.Server == null)
            {
                return false;
            }

            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner,
                "[Bookmarks] Please Wait...", "Connecting to..." + state.Server.IPAddress);
            ProgressSplash splash = new ProgressSplash();
            splash.Callback = new ProgressSplash.ProgressSplashCallback(_DoGetBookmarks, state, args);
            bool result = splash.ShowDialog() == true;

            if (result)
            {
                for (int i = 0; i < state.Bookmarks.Count; i++)
                {
                    manager.AddBookmark(state.Bookmarks[i], false);
                }
            }
            return result;
        }

        /// <summary>
        /// Worker thread.
        /// </summary>
        private bool _DoGetBookmarks(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            State info = (State)state;
            bool result = false;
            WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
            client.IPAddress = info.Server.IPAddress;
            client.Port = info.Server.Port;
            client.ServiceName = info.Server.ServiceName;
            try
            {
                if (client.IsConnected())
                {
                    async_cb.BeginInvoke("Reading the server bookmarks...", null, null);
                    byte[] data = client.TheService.GetServerBookmarks();
                    if (data != null && data.Length > 0)
                    {
                        List<BookmarkDetails> list = new Serialize().FromArray(data) as List<BookmarkDetails>;
                        if (list != null)
                        {
                            info.Bookmarks = list;
                        }
                    }
                    result = true;
                }
                else
                {
                    async_cb.BeginInvoke("Unable to read the server bookmarks." + Environment.NewLine + client.ErrorMessage, null, null);
                }
            }
            catch (Exception ex)
            {
                async_cb.BeginInvoke("Unable to read the server bookmarks." + Environment.NewLine + ex.Message, null, null);
            }
            finally
            {
                client.Close();
            }
            return result;
        }
    }
}

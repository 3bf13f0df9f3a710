/*
 * A test window that connects a multi-site live view to two fixed sites when it loads. The Loaded
 * handler creates and initializes one API object and passes it to the view, then connects the view
 * with a site table and a channel table keyed by the same site index. On success it sets the
 * view's split; otherwise it disconnects, disposes the view and uninitializes the API behind a
 * modal progress splash. The splash's callback polls until the API reports no connected channels,
 * and only then is UnInitialize called.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.Utilities;
using SafeGuard.WPF.UI;

using VideoClipBuilder.Common;

using UT=SafeGuard.Utilities;
using DH=SafeGuard.Server.Divis.DivisHighLevelAPI;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// Interaction logic for MultiSiteTEST.xaml
    /// </summary>
    public partial class MultiSiteTEST : Window
    {
        MultiSiteViewUI _multi_ui = new MultiSiteViewUI();
        /// <summary>
        /// The view uses this same API instance, so it must be initialized before it is passed to
        /// _multi_ui and uninitialized only after the view has been disposed.
        /// </summary>
        DH _divis = new DH();

        public MultiSiteTEST()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MultiSiteTEST_Loaded);
        }


		private void MultiSiteTEST_Loaded(object sender, RoutedEventArgs e)
		{
            // Create and initialize the API.
            _divis.DebugConsole = true;
            _divis.Initialize();

            // The view receives the API only after _divis.Initialize() has run.
            _multi_ui.Initialize(_divis);

            DH.ConnectionParameters conn_1 = new DH.ConnectionParameters();
            conn_1.SiteName = "Home";
            conn_1.IPAddress = "192.168.0.58";
            conn_1.Password = "<password>";
            conn_1.Username = "user1";
            UILoginParameters login_1 = new UILoginParameters();
            login_1.ConnectionInfo = conn_1;

            DH.ConnectionParameters conn_2 = new DH.ConnectionParameters();
            conn_2.SiteName = "Office";
            conn_2.IPAddress = "office.example";
            conn_2.Password = "<password>";
            conn_2.Username = "user2";
            UILoginParameters login_2 = new UILoginParameters();
            login_2.ConnectionInfo = conn_2;

            // Site indices 0 and 1 here are the outer keys used again in the channels table below.
            Dictionary<int, UILoginParameters> sites = new Dictionary<int, UILoginParameters>();
            sites.Add(0, login_1);
            sites.Add(1, login_2);

            // The outer key is the site index from sites, and each inner dictionary maps one int
            // to another for that site; for example, site 1 maps 5→1, 6→2, 7→3, 8→15 and 9→16.
            Dictionary<int, Dictionary<int, int>> channels = new Dictionary<int, Dictionary<int, int>>();
            channels[0] = new Dictionary<int, int>();
            channels[0][0] = 1;
            channels[0][1] = 2;
            channels[0][2] = 3;
            channels[0][3] = 15;
            channels[1] = new Dictionary<int, int>();
            channels[1][5] = 1;
            channels[1][6] = 2;
            channels[1][7] = 3;
            channels[1][8] = 15;
            channels[1][9] = 16;

            _multi_ui.ConnectLive(sites, channels, false, false);
            if (_multi_ui.IsConnected())
            {
                _multi_ui.SetSplit("32");
            }
            else
            {
                // The teardown runs in reverse order of setup: the live link is dropped, then the
                // view is disposed, then the API is released, then the window closes.
                _multi_ui.DisconnectLive();
                _multi_ui.Dispose();
                this.UnInitializeDivis();
                this.Close();
            }

		}

        /// <summary>
        /// ShowDialog blocks this method until the splash closes, so _divis.UnInitialize runs only
        /// after _DoUnitializeDivis has finished its wait for the channels.
        /// </summary>
        private void UnInitializeDivis()
        {
            AsyncUnitializeDivisProgressInfo state = new AsyncUnitializeDivisProgressInfo();
            state.Divis = _divis;

            ProgressSplash.ProgressSplashInitArgs args = new ProgressSplash.ProgressSplashInitArgs(
                this,
                WindowStartupLocation.CenterOwner,
                "Disconnecting Please Wait...",
                "Disconnecting Channels");

            ProgressSplash progress = new ProgressSplash()
            {
                Callback = new ProgressSplash.ProgressSplashCallback(
                    new ProgressSplash.ProgressCallbackDelegate(_DoUnitializeDivis),
                    state,
                    args)
            };
            progress.ShowDialog();

            _divis.UnInitialize();
        }

        /// <summary>
        /// Runs as the splash's progress callback and posts status text through
        /// async_cb.BeginInvoke. It polls ChannelsStillConnected every 200 ms for as long as it
        /// reports true. It returns true once the loop exits, or false with the error text when no
        /// API object was supplied in the state.
        /// </summary>
        private bool _DoUnitializeDivis(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            bool ret_val = false;
            string text = "FATAL ERROR: 00012, Required Paramater Not Set.";
            AsyncUnitializeDivisProgressInfo s = (AsyncUnitializeDivisProgressInfo)state;
            List<int> channels = new List<int>();
            if (s.Divis != null)
            {
                text = "Disconnecting channels...";
                async_cb.BeginInvoke(text, null, null);

                while (s.Divis.ChannelsStillConnected(out channels))
                {
                    System.Threading.Thread.Sleep(200);
                }

                text = "All channels disconnected.";
                async_cb.BeginInvoke(text, null, null);

                ret_val = true;
            }
            else
            {
                async_cb.BeginInvoke(text, null, null);
            }

            return ret_val;
        }
        
		/// <summary>
		/// Carries the API object through the splash's untyped state argument to
		/// _DoUnitializeDivis.
		/// </summary>
		private class AsyncUnitializeDivisProgressInfo
        {
            public DH Divis { get; set; }
        }
    }
}

/*
 * Reads and writes per-camera output, video loss alert, frame rate and resolution settings on a
 * remote server through a WCF client, while a modal ProgressSplash dialog shows status text step
 * by step. Each public method puts the connection settings, and for writing the camera list, into
 * a private state object, then hands that object with a worker method to the splash dialog and
 * waits on ShowDialog. The worker connects, calls the service one step at a time, posts status
 * text through the supplied callback and returns success as a Boolean. The read path fills the
 * state object's list, which the caller gets only on success. The write path calls
 * ResetDVRMain.DoReset only after every save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.UI;
using SafeGuard.Server.Divis;

namespace SafeGuard.WPFClient
{
    public class AsynchronousCameraSetup
    {
        /// <summary>
        /// Carries data between a public method and its worker: the connection settings go in, and
        /// the camera list and maximum count go either in (write) or out (read). The constructor
        /// starts with an empty list so the read worker can append to it directly.
        /// </summary>
        private class AsyncCameraSetupProgressStateinfo
        {
            public SafeGuard.Server.Divis.DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
            public List<CameraSetupDataItem> CameraItem { get; set; }
            public Int32 MaximumSupportedCameras { get; set; }

            public AsyncCameraSetupProgressStateinfo()
            {
                CameraItem = new List<CameraSetupDataItem>();
            }
        }

        /// <summary>
        /// Returns true only when the dialog reports true. In every other case the out list stays
        /// empty and the maximum stays 0, so callers get non-null outputs either way.
        /// </summary>
        public bool GetCameraSetupInformation(Window MainWindow, UILoginParameters login_param, out List<CameraSetupDataItem> camera_info, out Int32 maximum_supported_cameras)
        {
            camera_info = new List<CameraSetupDataItem>();
            maximum_supported_cameras = 0;

            AsyncCameraSetupProgressStateinfo ps = new AsyncCameraSetupProgressStateinfo();

            ps.ServerConnectionInfo = login_param.ConnectionInfo;
            // The second text names the server being contacted. It is built on the caller's thread
            // before the dialog opens, so a null VideoClipServer throws here rather than inside
            // the worker.
            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Setup] Please Wait...",
                                                                "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress);

            ProgressSplash w = new ProgressSplash();
            // The worker receives ps as its state, so whatever it stores in ps is read back below
            // once the dialog closes.
            w.Callback = new ProgressSplash.ProgressSplashCallback(_DoGetCameraSetupInfo, ps, psia);
            Boolean result = w.ShowDialog().Value;
            if (result)
            {
                // The caller gets the same list object the worker filled, not a copy.
                camera_info = ps.CameraItem;
                maximum_supported_cameras = ps.MaximumSupportedCameras;
            }

            return result;
        }

        /// <summary>
        /// The dialog result is ignored, so a failure reaches the user only as the status text the
        /// worker posts to the splash dialog.
        /// </summary>
        public void SetCameraInformation(Window MainWindow, UILoginParameters login_param, List<CameraSetupDataItem> camera_item)
        {
            AsyncCameraSetupProgressStateinfo ps = new AsyncCameraSetupProgressStateinfo();
            // The caller's list is stored by reference; the write worker only reads from it.
            ps.CameraItem = camera_item;
            ps.ServerConnectionInfo = login_param.ConnectionInfo;

            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Camera Setup] Please Wait...",
                                                                "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress );

            ProgressSplash w = new ProgressSplash();
            w.Callback = new ProgressSplash.ProgressSplashCallback(_DoSetCameraInfo, ps, psia);
            w.ShowDialog();
        }

        /// <summary>
        /// Sends the edited settings as six ordered service calls: console, analog and network
        /// output, then video loss alert, frame rate and resolution. Each step runs only if the one
        /// before returned true, so the first false stops the chain. When every call succeeds, the
        /// DVR reset runs and its outcome becomes the result. Whenever the final result is false,
        /// the last status message is posted.
        /// </summary>
        private Boolean _DoSetCameraInfo(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            // Placeholder only: both the connected and the not-connected branch overwrite it
            // before it can be posted.
            String status_message = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncCameraSetupProgressStateinfo psi = (AsyncCameraSetupProgressStateinfo)state;
            Boolean bResult = false;


            // A new client is built for each run and closed at the end of the connected branch.
            WCFClientHelper<VideoClipBuilder.Common.IClipStatus> Client = new WCFClientHelper<VideoClipBuilder.Common.IClipStatus>();

            Client.IPAddress = psi.ServerConnectionInfo.VideoClipServer.IPAddress;
            Client.Port = psi.ServerConnectionInfo.VideoClipServer.Port;
            Client.ServiceName = psi.ServerConnectionInfo.VideoClipServer.ServiceName;
            
            // If the connection check fails, no service call is made, bResult stays false, and the
            // helper's ErrorMessage is what the user sees.
            if (Client.IsConnected())
            {
                try
                {
                    status_message = "Changing camera settings...";
                    // BeginInvoke queues the status update asynchronously, and the worker carries
                    // on without waiting for the text to appear.
                    async_cb.BeginInvoke(status_message, null, null);



                    // Six parallel arrays with one slot per camera in list order, so index n in
                    // every array refers to the same camera. An empty list gives zero-length
                    // arrays, which are still sent.
                    Boolean[] outputToConsole = new Boolean[psi.CameraItem.Count];             // main
                    Boolean[] outputToAnalogOut = new Boolean[psi.CameraItem.Count];           // analog
                    Boolean[] outputToNetwork = new Boolean[psi.CameraItem.Count];             // network
                    Boolean[] videolossAlert = new Boolean[psi.CameraItem.Count];              // video loss alert
                    Int32[] fr = new Int32[psi.CameraItem.Count];                              // frame rate
                    Int32[] rs = new Int32[psi.CameraItem.Count];                              // resolution

                    for (int n = 0; n < psi.CameraItem.Count; n++)
                    {
                        outputToConsole[n] = psi.CameraItem[n].OutputToConsole;     // main
                        outputToAnalogOut[n] = psi.CameraItem[n].OutputToAnalogOut; // analog
                        outputToNetwork[n] = psi.CameraItem[n].OutputToNetwork;     // network
                        videolossAlert[n] = psi.CameraItem[n].VideoLossAlert;   // video loss alert
                        fr[n] = psi.CameraItem[n].FrameRate;
                        rs[n] = psi.CameraItem[n].Resolution;
                    }

                    //// main
                    status_message="Saving output information, console...";
                    async_cb.BeginInvoke(status_message, null, null);
                    // The same service call is used three times; the string argument "main",
                    // "analog" or "network" picks which output the flags apply to.
                    bResult = Client.TheService.SetCameraOutputStatus(outputToConsole, "main");

                    //// analog out
                    status_message = "Error," + status_message;
                    if(bResult)
                    {
                        status_message="Saving output information, analog...";
                        async_cb.BeginInvoke(status_message, null, null);
                        bResult = Client.TheService.SetCameraOutputStatus(outputToAnalogOut, "analog");
                        status_message = "Error," + status_message;
                    }

                    //// network
                    if(bResult)
                    {
                        status_message="Saving output information, netwotk...";
                        async_cb.BeginInvoke(status_message, null, null);
                        bResult = Client.TheService.SetCameraOutputStatus(outputToNetwork, "network");
                        status_message = "Error," + status_message;
                    }


                    //// Video loss alert
                    if (bResult)
                    {
                        status_message = "Saving video loss settings...";
                        async_cb.BeginInvoke(status_message, null, null);
                        bResult = Client.TheService.SetVideoLossAlertStatus(videolossAlert);
                        status_message = "Error," + status_message;
                    }

                    //// frame rate
                    if (bResult)
                    {
                        status_message = "Saving frame rate settings...";
                        async_cb.BeginInvoke(status_message, null, null);
                        bResult = Client.TheService.SetCameraFrameRate(fr);
                        status_message = "Error," + status_message;
                    }



                    //// resolution
                    if (bResult)
                    {
                        status_message = "Saving resolution settings...";
                        async_cb.BeginInvoke(status_message, null, null);

                        bResult = Client.TheService.SetCameraResolution(rs);
                        status_message = "Error," + status_message;
                    }



                }
                catch (System.Exception)
                {
                    // Any exception from a service call skips the remaining steps and replaces the
                    // status with this text.
                    status_message = "Function not supported by DVR";
                }
                
                Client.Close();
            }
            else
            {
                status_message = Client.ErrorMessage;
            }

            if (bResult)
            {
                // Runs only after every save returned true. DoReset supplies its own status text
                // through the out parameter, and its result decides what this method returns.
                bResult = ResetDVRMain.DoReset(Client, async_cb, out status_message);
            }


            // Only failures are posted here; on success this method posts nothing more after the
            // last step.
            if (bResult == false)
            {
                async_cb.BeginInvoke(status_message, null, null);
            }

            return bResult;
        }

        /// <summary>
        /// Reads the current settings for every camera the server reports. The list is first grown
        /// to the server's maximum count with default items. Then six service queries each
        /// overwrite one property per camera, in the order analog, console, network, video loss
        /// alert, frame rate, resolution. The result is true only when the maximum is above zero
        /// and every query finishes without an exception.
        /// </summary>
        private Boolean _DoGetCameraSetupInfo(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            String status_message = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncCameraSetupProgressStateinfo psi = (AsyncCameraSetupProgressStateinfo)state;
            Boolean bResult = false;


            WCFClientHelper<VideoClipBuilder.Common.IClipStatus> Client = new WCFClientHelper<VideoClipBuilder.Common.IClipStatus>();

            Client.IPAddress = psi.ServerConnectionInfo.VideoClipServer.IPAddress;
            Client.Port = psi.ServerConnectionInfo.VideoClipServer.Port;
            Client.ServiceName = psi.ServerConnectionInfo.VideoClipServer.ServiceName;

            if (Client.IsConnected())
            {
                try
                {
                    status_message = "Retreiving camera status...";
                    async_cb.BeginInvoke(status_message, null, null);

                    psi.MaximumSupportedCameras = Client.TheService.GetMaximumSupportedCameras();

                    // Items are appended to the state's list, which starts empty when
                    // GetCameraSetupInformation creates it. A maximum of 4 gives four default
                    // items at indexes 0 to 3.
                    for (int n = 0; n < psi.MaximumSupportedCameras; n++)
                    {
                        psi.CameraItem.Add(new CameraSetupDataItem());
                    }

                    CameraSetupDataItem cdi;
                    // Each loop runs over the length of the array the server returned, not the
                    // camera count. A shorter array leaves the remaining items unchanged. A longer
                    // one makes the list indexer throw, and the catch below handles it.
                    Boolean[] data = new Boolean[0];

                    if (psi.MaximumSupportedCameras > 0)
                    {
                        //// analog
                        status_message = "Retreiving output status, analog out...";
                        async_cb.BeginInvoke(status_message, null, null);
                        data = Client.TheService.GetCameraOutputStatus("analog");
                        for (int n = 0; n < data.Length; n++)
                        {
                            cdi = psi.CameraItem[n];
                            // Only this first query sets CameraNumber, so the camera at index 0 is
                            // stored as 1.
                            cdi.CameraNumber = n + 1;   // We want this to start at 1
                            cdi.OutputToAnalogOut = data[n];
                            psi.CameraItem[n] = cdi;
                        }

                        //// main
                        status_message = "Retreiving output status, console...";
                        async_cb.BeginInvoke(status_message, null, null);
                        data = Client.TheService.GetCameraOutputStatus("main");
                        for (int n = 0; n < data.Length; n++)
                        {
                            cdi = psi.CameraItem[n];
                            cdi.OutputToConsole = data[n];
                            psi.CameraItem[n] = cdi;
                        }


                        //// network
                        status_message = "Retreiving output status, network...";
                        async_cb.BeginInvoke(status_message, null, null);
                        data = Client.TheService.GetCameraOutputStatus("network");
                        for (int n = 0; n < data.Length; n++)
                        {
                            cdi = psi.CameraItem[n];
                            cdi.OutputToNetwork = data[n];
                            psi.CameraItem[n] = cdi;
                        }

                        //// Video loss alert
                        status_message = "Retreiving video loss alert status...";
                        async_cb.BeginInvoke(status_message, null, null);
                        data = Client.TheService.GetVideoLossAlertStatus();
                        for (int n = 0; n < data.Length; n++)
                        {
                            cdi = psi.CameraItem[n];
                            cdi.VideoLossAlert = data[n];
                            psi.CameraItem[n] = cdi;
                        }

                        //// frame rate
                        Int32[] framerate_data = new Int32[0];
                        status_message = "Retreiving frame rate...";
                        async_cb.BeginInvoke(status_message, null, null);
                        framerate_data = Client.TheService.GetCameraFrameRate();
                        for (int n = 0; n < framerate_data.Length; n++)
                        {
                            cdi = psi.CameraItem[n];
                            cdi.FrameRate = framerate_data[n];
                            psi.CameraItem[n] = cdi;
                        }



                        //// resolution
                        Int32[] resolution_data = new Int32[0];
                        status_message = "Retreiving resolution...";
                        async_cb.BeginInvoke(status_message, null, null);
                        resolution_data = Client.TheService.GetCameraResolution();
                        for (int n = 0; n < resolution_data.Length; n++)
                        {
                            cdi = psi.CameraItem[n];
                            cdi.Resolution = resolution_data[n];
                            psi.CameraItem[n] = cdi;
                        }

                        bResult = true;
                    }

                    // bResult can be false here only when the maximum was 0 or less, because every
                    // other failure throws into the catch.
                    if (!bResult)
                    {
                        status_message = "Error retreiving cameras status.";
                    }
                }
                catch (System.Exception)
                {
                    status_message = "Error retreiving cameras status, " + System.Environment.NewLine + "Not Supported";
                }

                Client.Close();
            }
            else
            {
                status_message = Client.ErrorMessage;
            }

            // Only failures are posted; a successful read leaves the last progress text in place.
            if (!bResult)
            {
                async_cb.BeginInvoke(status_message, null, null);
            }

            return bResult;
        }
    }
}

/*
 * Reads and writes the per-camera enabled flag on a remote server through a WCF client, with a
 * modal ProgressSplash dialog showing progress. Each public method puts the connection settings,
 * and for writing the camera list, into a private state object, then lets the dialog run a worker
 * method on it. The read worker builds one item per camera from the server's enabled-status array.
 * The write worker sends the flags in list order and, if the server accepts them, runs
 * ResetDVRMain.DoReset. Failures reach the user only as a status message posted through the
 * dialog's callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.UI;
using SafeGuard.Server.Divis;

using System.Net;

using SafeGuard.Server.Divis.ClientUtilities;

namespace SafeGuard.WPFClient
{
    public class AsynchronousChannelEnable
    {
        /// <summary>
        /// Shared between a public method and its worker. The read worker appends to CameraItem, so
        /// the constructor starts it as an empty list.
        /// </summary>
        private class AsyncGetCameraEnabledProgressStateinfo
        {
            public SafeGuard.Server.Divis.DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
            public SafeGuard.Server.Divis.DivisHighLevelAPI Divis { get; set; }
            public List<CameraDataItem> CameraItem { get; set; }
            public Int32 MaximumSupportedCameras { get; set; }

            public AsyncGetCameraEnabledProgressStateinfo()
            {
                CameraItem = new List<CameraDataItem>();
            }
        }

        /// <summary>
        /// Returns the list the worker filled and the server's maximum count only when the dialog
        /// reports true; otherwise the outputs are an empty list and 0.
        /// </summary>
        public bool GetCameraInformation(Window MainWindow, UILoginParameters login_param, out List<CameraDataItem> camera_info, out Int32 maximum_supported_cameras)
        {
            camera_info = new List<CameraDataItem>();
            maximum_supported_cameras = 0;

            AsyncGetCameraEnabledProgressStateinfo ps = new AsyncGetCameraEnabledProgressStateinfo();

            ps.ServerConnectionInfo = login_param.ConnectionInfo;
            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Setup] Please Wait...",
                                                                "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress);

            ProgressSplash w = new ProgressSplash();
            w.Callback = new ProgressSplash.ProgressSplashCallback(_DoGetCameraEnabledInfo, ps, psia);
            Boolean result = w.ShowDialog().Value;
            if (result)
            {
                camera_info = ps.CameraItem;
                maximum_supported_cameras = ps.MaximumSupportedCameras;
            }

            return result;
        }

        /// <summary>
        /// The dialog result is ignored, so success or failure shows only in the status text.
        /// </summary>
        public void SetCameraInformation(Window MainWindow, UILoginParameters login_param, List<CameraDataItem> camera_item)
        {
            AsyncGetCameraEnabledProgressStateinfo ps = new AsyncGetCameraEnabledProgressStateinfo();
            ps.CameraItem = camera_item;
            ps.ServerConnectionInfo = login_param.ConnectionInfo;

            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner, "[Camera Setup] Please Wait...",
                                                                "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress);

            ProgressSplash w = new ProgressSplash();
            w.Callback = new ProgressSplash.ProgressSplashCallback(_DoSetEnabledCameraInfo, ps, psia);
            w.ShowDialog();
        }

        /// <summary>
        /// Copies the Enabled flag of each item, in list order, into one array and sends it in a
        /// single call. An empty list sends nothing and fails with "Error : No data provided". Only
        /// when the server returns true does the DVR reset run, and its outcome becomes the result.
        /// </summary>
        private Boolean _DoSetEnabledCameraInfo(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            String status_message = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncGetCameraEnabledProgressStateinfo psi = (AsyncGetCameraEnabledProgressStateinfo)state;
            Boolean bResult = false;

            WCFClientHelper<VideoClipBuilder.Common.IClipStatus> Client = new WCFClientHelper<VideoClipBuilder.Common.IClipStatus>();

            Client.IPAddress = psi.ServerConnectionInfo.VideoClipServer.IPAddress;
            Client.Port = psi.ServerConnectionInfo.VideoClipServer.Port;
            Client.ServiceName = psi.ServerConnectionInfo.VideoClipServer.ServiceName;
          
            if (Client.IsConnected())
            {
                try
                {
                    status_message = "Changing camera enabled status...";
                    async_cb.BeginInvoke(status_message, null, null);


                    Boolean[] enableStatus = new Boolean[psi.CameraItem.Count];
                    for (int n = 0; n < enableStatus.Length; n++)
                    {
                        enableStatus[n] = psi.CameraItem[n].Enabled;
                    }

                    if (enableStatus.Length > 0)
                    {
                        bResult = Client.TheService.SetCameraEnabledStatus(enableStatus);
                        if (!bResult)
                        {
                            status_message = "Error changing camera status.";
                        }
                    }
                    else
                    {
                        status_message = "Error : No data provided";
                    }
                }
                catch (System.Exception)
                {
                    status_message = "Function not supported by DVR";
                }

                Client.Close();
            }
            else
            {
                status_message = Client.ErrorMessage;
            }

            // DoReset replaces status_message through its out parameter, so if the reset fails,
            // the reset's own message is the one posted.
            if (bResult)
            {
                bResult = ResetDVRMain.DoReset(Client, async_cb, out status_message);
            }

            if (bResult==false)
            {
                async_cb.BeginInvoke(status_message, null, null);
            }

            return bResult;
        }

        /// <summary>
        /// Builds one CameraDataItem per camera with its enabled flag. The count is the smaller of
        /// the server's maximum and the length of the returned array, so no index goes past the
        /// array. Fails with the generic status message when the maximum is 0 or less or the array
        /// is empty.
        /// </summary>
        private Boolean _DoGetCameraEnabledInfo(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            String status_message = "FATAL ERROR: Required Property Not Set, 1001";
            AsyncGetCameraEnabledProgressStateinfo psi = (AsyncGetCameraEnabledProgressStateinfo)state;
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

                    Int32 suppCameraMaximum = Client.TheService.GetMaximumSupportedCameras();

                    if (suppCameraMaximum > 0)
                    {
                        Boolean[] enableStatus = Client.TheService.GetCameraEnabledStatus();
                        if (enableStatus.Length > 0)
                        {

                            int numCameras = 0;
                            // Example: a maximum of 16 with an 8-element array gives 8 items; a
                            // maximum of 4 with 16 elements gives 4.
                            if (suppCameraMaximum <= enableStatus.Length)
                            {
                                numCameras = suppCameraMaximum;
                            }
                            else
                            {
                                numCameras = enableStatus.Length;
                            }

                            for (int n = 0; n < numCameras; n++)
                            {
                                CameraDataItem cdi = new CameraDataItem();
                                // Numbering here starts at 0, whereas the setup reader in
                                // AsynchronousCameraSetup stores n + 1.
                                cdi.CameraNumber = n;
                                cdi.Enabled = enableStatus[n];
                                psi.CameraItem.Add(cdi);
                            }

                            // The stored maximum is the server's value even when fewer items were
                            // built, so it can be larger than CameraItem.Count.
                            psi.MaximumSupportedCameras = suppCameraMaximum;
                            bResult = true;
                        }
                    }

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

            if (bResult == false)
            {
                async_cb.BeginInvoke(status_message, null, null);
            }

            return bResult;
        }
    }
}

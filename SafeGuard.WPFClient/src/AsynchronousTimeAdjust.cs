/*
 * Reads or sets the clock of the video clip server named in the login parameters, through a WCF
 * client for IClipStatus, while a modal progress splash is shown. GetDVRTime and SetDVRTime put
 * the connection info, and for a set the wanted time, into a private state object. They hand that
 * object and a worker method to a ProgressSplash and take the dialog's result as their outcome.
 * The workers connect, call the service, post status text through the splash's callback and close
 * the connection. A read time comes back through the same state object. GetDVRTime can also run
 * its worker directly when no owner window is given.
 */
using System;
using System.Windows;
using static SafeGuard.Server.Divis.DivisHighLevelAPI;
using SafeGuard.WCF.Utilities;
using SafeGuard.Server.Divis;
using SafeGuard.Server.Divis.ClientUtilities;
using SafeGuard.WPF.UI;
using SafeGuard.WPFClient;
using System.Net;
using VideoClipBuilder.Common;

namespace SafeGuard.WPFClient
{
    public class AsynchronousTimeAdjust
    {
        /// <summary>
        /// Carries data between the public calls and the workers: connection info in, and the date
        /// and time either in for a set or out for a read.
        /// </summary>
        private class AsyncTimeAdjustmentProgressStateinfo
        {
            public ConnectionParameters ServerConnectionInfo { get; set; }
            public DateTime DateAndTime { get; set; }
        }
        public bool GetDVRTime(Window MainWindow, UILoginParameters login_param, out DateTime date_time)
        {
            bool retVal = false;
            // Callers get the default DateTime (year 1, January 1, midnight) whenever the read
            // fails.
            date_time = new DateTime();
            AsyncTimeAdjustmentProgressStateinfo stateinfo = new AsyncTimeAdjustmentProgressStateinfo();
            stateinfo.ServerConnectionInfo = login_param.ConnectionInfo;

            // With no owner window the worker runs directly on the caller's thread with a null
            // progress callback, so no status text is posted.
            if (MainWindow != null)
            {
                ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner,"[Time Setup] Please Wait...", "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress);
                ProgressSplash _ProgressDialog = new ProgressSplash { Callback = new ProgressSplash.ProgressSplashCallback(_DoGetDVRTime, stateinfo, psia) };
                retVal = _ProgressDialog.ShowDialog().Value;
            }
            else  retVal = _DoGetDVRTime(stateinfo, null);
            // The time is copied out only on success, after the worker has filled the state
            // object.
            if (retVal)
            {
                date_time = stateinfo.DateAndTime;
            }
            return retVal;
        }
        public bool SetDVRTime(Window MainWindow, UILoginParameters login_param, DateTime date_time)
        {
            bool retVal = false;
            AsyncTimeAdjustmentProgressStateinfo stateinfo = new AsyncTimeAdjustmentProgressStateinfo();
            stateinfo.ServerConnectionInfo = login_param.ConnectionInfo;
            stateinfo.DateAndTime = date_time;
            // There is no direct path here as there is in GetDVRTime; the worker is always run
            // through the splash.
            ProgressSplash.ProgressSplashInitArgs psia = new ProgressSplash.ProgressSplashInitArgs(MainWindow, WindowStartupLocation.CenterOwner,"[Time Setup] Please Wait...", "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress);
            ProgressSplash _ProgressDialog = new ProgressSplash { Callback = new ProgressSplash.ProgressSplashCallback(_DoSetDVRTime, stateinfo, psia) };
            retVal = _ProgressDialog.ShowDialog().Value;
            return retVal;
        }
        /// <summary>
        /// Returns true only when the service answered and its reply formed a valid DateTime; a
        /// failed connection check leaves the initial failure message.
        /// </summary>
        private bool _DoGetDVRTime(object state,
             ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            string status_msg = "Error, Time request failed.";
            AsyncTimeAdjustmentProgressStateinfo stateinfo = (AsyncTimeAdjustmentProgressStateinfo)state;
            bool retVal = false;
            WCFClientHelper<IClipStatus> _ClientHelper;
            _ClientHelper = new WCFClientHelper<IClipStatus>();

            _ClientHelper.IPAddress = stateinfo.ServerConnectionInfo.VideoClipServer.IPAddress;
            _ClientHelper.Port = stateinfo.ServerConnectionInfo.VideoClipServer.Port;
            _ClientHelper.ServiceName = stateinfo.ServerConnectionInfo.VideoClipServer.ServiceName;

            if (_ClientHelper.IsConnected())
            {
                try
                {
                    status_msg = "Requesting DVR Time...";
                    // BeginInvoke posts the message asynchronously and its result is never
                    // awaited, so the splash text may change after this method has moved on.
                    if (async_cb != null) async_cb.BeginInvoke(status_msg, null, null);

                    // The reply is read by position as year, month, day, hour, minute, second; a
                    // short array or an out-of-range value throws, and the catch turns that into
                    // the "Check version" message.
                    int[] tt = _ClientHelper.TheService.GetDVRTimeEx();
                    stateinfo.DateAndTime = new DateTime(tt[0], tt[1], tt[2], tt[3], tt[4], tt[5]);
                    retVal = true;
                }
                catch (Exception)
                {
                    status_msg = "Error, Time request failed. Check version.";
                }
                _ClientHelper.Close();
            }
            // Nothing more is posted on success; on failure the last message set, for the
            // connection or for the exception, is shown.
            if ((!retVal) && (async_cb != null)) async_cb.BeginInvoke(status_msg, null, null);
            return retVal;
        }
        /// <summary>
        /// Sends the stored time to the server field by field, so any sub-second part is dropped.
        /// </summary>
        private bool _DoSetDVRTime(object state,
           ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            string status_msg = "Error, Time change request failed.";
            AsyncTimeAdjustmentProgressStateinfo stateinfo = (AsyncTimeAdjustmentProgressStateinfo)state;
            bool retVal = false;
            WCFClientHelper<IClipStatus> _ClientHelper;
            _ClientHelper = new WCFClientHelper<IClipStatus>();

            _ClientHelper.IPAddress = stateinfo.ServerConnectionInfo.VideoClipServer.IPAddress;
            _ClientHelper.Port = stateinfo.ServerConnectionInfo.VideoClipServer.Port;
            _ClientHelper.ServiceName = stateinfo.ServerConnectionInfo.VideoClipServer.ServiceName;

            if (_ClientHelper.IsConnected())
            {
                try
                {
                    status_msg = "Changing DVR Time...";
                    // Called with no null check, so this worker requires a non-null progress
                    // callback.
                    async_cb.BeginInvoke(status_msg, null, null);
                    retVal = _ClientHelper.TheService.SetDVRTimeEx(stateinfo.DateAndTime.Year,
                        stateinfo.DateAndTime.Month, stateinfo.DateAndTime.Day,
                        stateinfo.DateAndTime.Hour, stateinfo.DateAndTime.Minute, stateinfo.DateAndTime.Second);
                    _ClientHelper.Close();
                    // After a confirmed change the thread blocks for 2000 ms before success is
                    // returned.
                    if (retVal) System.Threading.Thread.Sleep(2000);
                }
                catch (Exception)
                {
                    status_msg = "Error, Time change request failed. Check version.";
                }
                _ClientHelper.Close();
            }
            // A false reply from the server, not only an exception, also posts the failure
            // message.
            if (!retVal) async_cb.BeginInvoke(status_msg, null, null);
            return retVal;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using SafeGuard.Server.Divis;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Reads the clip server's GetSystemInformation() under a ProgressSplash.
    /// </summary>
    public class AsynchronousSystemInformation
    {
        private class SystemInformationStateInfo
        {
            public DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
            public Hashtable Information { get; set; }
        }

        /// <summary>
        /// info holds the server's key/value pairs (empty on failure).
        /// </summary>
        public bool GetSystemInformation(Window owner, DivisHighLevelAPI.ConnectionParameters cp, out Hashtable info)
        {
            SystemInformationStateInfo s = new SystemInformationStateInfo { ServerConnectionInfo = cp };
            bool rv = AsynchronousFileManagement.RunWithSplash(owner, "[System Information] Please Wait...", "Reading the DVR system information...", _DoGetSystemInformation, s);
            info = (rv && s.Information != null) ? s.Information : new Hashtable();
            return rv;
        }

        private bool _DoGetSystemInformation(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            SystemInformationStateInfo s = (SystemInformationStateInfo)state;
            WCFClientHelper<IClipStatus> helper = AsynchronousFileManagement.ConnectClipServer(s.ServerConnectionInfo, async_cb);
            if (helper == null)
            {
                return false;
            }

            bool rv = false;
            string msg = "Error, the system information could not be read.";
            try
            {
                Dictionary<string, string> values = helper.TheService.GetSystemInformation();
                s.Information = new Hashtable();
                if (values != null)
                {
                    foreach (KeyValuePair<string, string> pair in values)
                    {
                        s.Information[pair.Key] = pair.Value;
                    }
                }
                rv = true;
            }
            catch (Exception ex)
            {
                msg += " " + ex.Message;
            }
            helper.Close();

            if (!rv)
            {
                async_cb.BeginInvoke(msg, null, null);
            }
            return rv;
        }
    }
}

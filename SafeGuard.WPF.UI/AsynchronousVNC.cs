using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Checks that the DVR answers on ConnectionInfo.SetupPort, then starts a VNC viewer with
    /// "host::port". The viewer is vncviewer.exe on PATH.
    /// </summary>
    public class AsynchronousVNC
    {
        private const int PROBE_TIMEOUT_MS = 5000;

        private class VNCStateInfo
        {
            public string Host { get; set; }
            public int Port { get; set; }
        }

        /// <summary>
        /// False, after telling the user why, when the DVR does not answer or no viewer starts.
        /// </summary>
        public bool Connect(Window owner, UILoginParameters login_param)
        {
            VNCStateInfo s = new VNCStateInfo();
            s.Host = login_param.ConnectionInfo.IPAddress;
            s.Port = login_param.ConnectionInfo.SetupPort;
            if (string.IsNullOrEmpty(s.Host))
            {
                MessageBoxSafeguard.Show(owner, "No DVR address is known for VNC.");
                return false;
            }

            if (!AsynchronousFileManagement.RunWithSplash(owner, "[VNC] Please Wait...", "Connecting to " + s.Host + ":" + s.Port + "...", _DoProbe, s))
            {
                return false;
            }

            string viewer = _FindViewer();
            if (viewer == null)
            {
                MessageBoxSafeguard.Show(owner, "No VNC viewer was found." + Environment.NewLine + "Put vncviewer.exe on the PATH.");
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo(viewer, s.Host + "::" + s.Port));
            }
            catch (Exception ex)
            {
                MessageBoxSafeguard.Show(owner, "The VNC viewer could not be started." + Environment.NewLine + ex.Message);
                return false;
            }
            return true;
        }

        private bool _DoProbe(object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb)
        {
            VNCStateInfo s = (VNCStateInfo)state;
            bool rv = false;
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult ar = client.BeginConnect(s.Host, s.Port, null, null);
                if (ar.AsyncWaitHandle.WaitOne(PROBE_TIMEOUT_MS))
                {
                    client.EndConnect(ar);
                    rv = true;
                }
            }
            catch (Exception)
            {
            }
            client.Close();

            if (!rv)
            {
                async_cb.BeginInvoke("Error, no VNC server answered at " + s.Host + ":" + s.Port + ".", null, null);
            }
            return rv;
        }

        private string _FindViewer()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            if (path != null)
            {
                foreach (string dir in path.Split(Path.PathSeparator))
                {
                    try
                    {
                        string candidate = Path.Combine(dir.Trim().Trim('"'), "vncviewer.exe");
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return null;
        }
    }
}

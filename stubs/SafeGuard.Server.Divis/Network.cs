// Stand-in for the DVR and its client library: finds a DVR's address from the shared state file.
using System.Collections;
using SafeGuard.Server.Divis.ClientUtilities;

namespace SafeGuard.Server.Divis
{
    /// <summary>Looks up DVR addresses.</summary>
    public static class Network
    {
        /// <summary>
        /// Given a serial number: the DVR entry's address, ports 3000/3001 and its clip server; false for an unknown
        /// serial. Given an IP (no serial): echoes it with the default ports; ConnectChannel then decides.
        /// </summary>
        public static bool GetIPAddress(int mode, DivisHighLevelAPI.ConnectionParameters query, out DivisHighLevelAPI.ConnectionParameters found, out Hashtable extra)
        {
            found = null;
            extra = new Hashtable();
            if (query == null)
            {
                return false;
            }
            SimulatedDvrStore.Dvr dvr;
            string address;
            if (!string.IsNullOrEmpty(query.SerialNumber))
            {
                dvr = null;
                foreach (SimulatedDvrStore.Dvr d in SimulatedDvrStore.Load().Dvrs)
                {
                    if (string.Equals(d.Serial, query.SerialNumber.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    {
                        dvr = d;
                    }
                }
                if (dvr == null)
                {
                    return false;
                }
                address = dvr.Address;
            }
            else if (!string.IsNullOrEmpty(query.IPAddress))
            {
                address = query.IPAddress;
                dvr = SimulatedDvrStore.FindDvr(address);
            }
            else
            {
                return false;
            }
            found = new DivisHighLevelAPI.ConnectionParameters();
            found.IPAddress = address;
            found.SerialNumber = dvr != null ? dvr.Serial : string.Empty;
            found.SiteName = dvr != null ? dvr.SiteName : string.Empty;
            found.Username = query.Username;
            found.Password = query.Password;
            found.VideoClipServer = new DivisHighLevelAPI.ConnectionParameters.VideoClipServerInfo();
            found.VideoClipServer.IPAddress = address;
            found.VideoClipServer.Port = dvr != null ? dvr.ClipPort : 3010;
            found.VideoClipServer.ServiceName = "VideoClipServer";
            return true;
        }
    }
}

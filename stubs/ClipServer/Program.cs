// Stand-in for the clip server that runs beside each DVR: hosts IClipStatus for one simulated DVR of the
// shared stand-in state (SimulatedDvrStore) so the client and the Download Manager have a server to talk to.
using System;
using System.IO;
using System.Threading;
using SafeGuard.Server.Divis.ClientUtilities;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SafeGuard.ClipServer
{
    /// <summary>
    /// Usage: SafeGuard.ClipServer.exe [serial]. Without a serial the first DVR of the state is served.
    /// Stops on Enter; keeps running when stdin is closed.
    /// </summary>
    public static class Program
    {
        #region Main

        public static int Main(string[] args)
        {
            SimulatedDvrStore.State state = SimulatedDvrStore.Load();
            SimulatedDvrStore.Dvr dvr = null;
            if (args.Length > 0)
            {
                dvr = SimulatedDvrStore.FindDvr(args[0]);
            }
            else if (state.Dvrs.Count > 0)
            {
                dvr = state.Dvrs[0];
            }

            if (dvr == null)
            {
                Console.Error.WriteLine("No DVR " + (args.Length > 0 ? "\"" + args[0] + "\" " : string.Empty) + "in " + SimulatedDvrStore.StatePath);
                return 1;
            }

            string service_name = new VideoBuildParameters().BuildServerServiceName;
            ClipStatusService service = new ClipStatusService(dvr.Serial);
            WCFServerHelper<IClipStatus> server = new WCFServerHelper<IClipStatus>();
            server.ServiceName = service_name;
            server.IPAddress = dvr.Address;
            server.Port = dvr.ClipPort;
            server.MaximumMessageSize = int.MaxValue;
            if (!server.Start(service, typeof(IClipStatus)))
            {
                Console.Error.WriteLine("Cannot listen on port " + dvr.ClipPort + ": " + server.ErrorMessage);
                return 1;
            }

            Console.WriteLine("DVR " + dvr.Serial + " (" + dvr.SiteName + "), state " + SimulatedDvrStore.StatePath);
            Console.WriteLine("listening on net.tcp://" + dvr.Address + ":" + dvr.ClipPort + "/" + service_name);
            Console.WriteLine("Press Enter to stop.");

            // ReadLine returns null at once when stdin is closed (started in the background): keep serving.
            if (Console.ReadLine() == null)
            {
                new ManualResetEvent(false).WaitOne();
            }

            server.Stop();
            return 0;
        }

        #endregion
    }
}

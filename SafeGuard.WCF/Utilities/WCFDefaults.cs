using System;
using System.ServiceModel;

namespace SafeGuard.WCF.Utilities
{
    public static class WCFDefaults
    {
        /// <summary>
        /// Port of the Download Manager's local service.
        /// </summary>
        public const int LocalServicePort = 3020;

        /// <summary>
        /// The binding every endpoint uses: net.tcp, no security, all quotas at the given size.
        /// </summary>
        internal static NetTcpBinding CreateBinding(int max_message_size)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = max_message_size;
            binding.MaxBufferSize = max_message_size;
            binding.MaxBufferPoolSize = max_message_size;
            binding.ReaderQuotas.MaxArrayLength = max_message_size;
            binding.ReaderQuotas.MaxStringContentLength = max_message_size;
            binding.ReaderQuotas.MaxBytesPerRead = max_message_size;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            return binding;
        }

        internal static string Address(string host, int port, string service_name)
        {
            return "net.tcp://" + host + ":" + port.ToString() + "/" + service_name;
        }
    }
}

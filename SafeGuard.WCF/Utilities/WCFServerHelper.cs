using System;
using System.ServiceModel;

namespace SafeGuard.WCF.Utilities
{
    /// <summary>
    /// Hosts one singleton service instance on net.tcp://IPAddress:Port/ServiceName, listening on
    /// that address only.
    /// </summary>
    public class WCFServerHelper<T> where T : class
    {
        #region Private Fields

        private ServiceHost _host;
        private string _service_name = string.Empty;
        private int _maximum_message_size = int.MaxValue;
        private string _error_message = string.Empty;

        #endregion

        #region Properties

        public string ServiceName
        {
            set { _service_name = value; }
        }

        /// <summary>
        /// Message size and reader quotas of the endpoint (default int.MaxValue).
        /// </summary>
        public int MaximumMessageSize
        {
            set { _maximum_message_size = value; }
        }

        /// <summary>
        /// Listening port (default WCFDefaults.LocalServicePort).
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Listening address (default 127.0.0.1).
        /// </summary>
        public string IPAddress { get; set; }

        public string ErrorMessage
        {
            get { return _error_message; }
        }

        #endregion

        #region Public Methods

        public WCFServerHelper()
        {
            this.Port = WCFDefaults.LocalServicePort;
            this.IPAddress = "127.0.0.1";
        }

        /// <summary>
        /// Hosts the instance with one endpoint for the contract. Returns false, with ErrorMessage
        /// set, when the host cannot open (e.g. the port is busy).
        /// </summary>
        public bool Start(T instance, Type contract)
        {
            this.Stop();
            _error_message = string.Empty;

            ServiceHost host = null;
            try
            {
                host = new ServiceHost(instance, new Uri(WCFDefaults.Address(this.IPAddress, this.Port, _service_name)));

                // A host built on an instance requires single instance mode.
                ServiceBehaviorAttribute behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
                if (behavior == null)
                {
                    behavior = new ServiceBehaviorAttribute();
                    host.Description.Behaviors.Add(behavior);
                }
                behavior.InstanceContextMode = InstanceContextMode.Single;

                // Exact: listen on IPAddress only, not on every local address. Any: accept whatever
                // host name the client used for that address.
                behavior.AddressFilterMode = AddressFilterMode.Any;
                NetTcpBinding binding = WCFDefaults.CreateBinding(_maximum_message_size);
                binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                host.AddServiceEndpoint(contract, binding, string.Empty);
                host.Open();
                _host = host;
                return true;
            }
            catch (Exception e)
            {
                _error_message = e.Message;
                if (host != null)
                {
                    host.Abort();
                }
                return false;
            }
        }

        /// <summary>
        /// Closes the host; safe to call when not started.
        /// </summary>
        public void Stop()
        {
            if (_host == null)
            {
                return;
            }

            try
            {
                _host.Close();
            }
            catch (Exception)
            {
                _host.Abort();
            }
            _host = null;
        }

        #endregion
    }
}

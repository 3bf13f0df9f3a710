using System;
using System.ServiceModel;
using System.Threading;

namespace SafeGuard.WCF.Utilities
{
    /// <summary>
    /// Client side of a net.tcp://IPAddress:Port/ServiceName endpoint. IsConnected opens a channel
    /// when none is open and pings it; it works again after Close.
    /// </summary>
    public class WCFClientHelper<T> where T : class
    {
        #region Private Fields

        private ChannelFactory<T> _factory;
        private T _channel;
        private string _error_message = string.Empty;
        private int _connection_retries = 1;
        private object _sync = new object();

        #endregion

        #region Properties

        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string ServiceName { get; set; }

        /// <summary>
        /// Attempts made after a failed first one (default 1).
        /// </summary>
        public int ConnectionRetries
        {
            get { return _connection_retries; }
            set { _connection_retries = value; }
        }

        /// <summary>
        /// The open channel, or null when not connected.
        /// </summary>
        public T TheService
        {
            get { return _channel; }
        }

        /// <summary>
        /// The reason of the last failed IsConnected.
        /// </summary>
        public string ErrorMessage
        {
            get { return _error_message; }
        }

        #endregion

        #region Public Methods

        public WCFClientHelper()
        {
            this.IPAddress = "127.0.0.1";
            this.Port = WCFDefaults.LocalServicePort;
            this.ServiceName = string.Empty;
        }

        /// <summary>
        /// Opens a channel if none is open, then calls Ping (when T derives from IServiceContractBase).
        /// </summary>
        public bool IsConnected()
        {
            lock (_sync)
            {
                for (int attempt = 0; attempt <= _connection_retries; attempt++)
                {
                    if (attempt > 0)
                    {
                        Thread.Sleep(500);
                    }

                    try
                    {
                        if (_channel == null || ((ICommunicationObject)_channel).State != CommunicationState.Opened)
                        {
                            this.Close();
                            _factory = new ChannelFactory<T>(WCFDefaults.CreateBinding(int.MaxValue),
                                new EndpointAddress(WCFDefaults.Address(this.IPAddress, this.Port, this.ServiceName)));
                            _channel = _factory.CreateChannel();
                            ((ICommunicationObject)_channel).Open();
                        }

                        IServiceContractBase ping = _channel as IServiceContractBase;
                        if (ping != null)
                        {
                            ping.Ping();
                        }

                        _error_message = string.Empty;
                        return true;
                    }
                    catch (Exception e)
                    {
                        _error_message = e.Message;
                        this.Close();
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Closes the channel and factory; aborts them when faulted. Safe to call repeatedly.
        /// </summary>
        public void Close()
        {
            lock (_sync)
            {
                _Close(_channel as ICommunicationObject);
                _channel = null;
                _Close(_factory);
                _factory = null;
            }
        }

        #endregion

        #region Private Methods

        private static void _Close(ICommunicationObject obj)
        {
            if (obj == null)
            {
                return;
            }

            try
            {
                if (obj.State == CommunicationState.Faulted)
                {
                    obj.Abort();
                }
                else
                {
                    obj.Close();
                }
            }
            catch (Exception)
            {
                obj.Abort();
            }
        }

        #endregion
    }
}

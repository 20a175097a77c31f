/*
 * Creates WCF client channels for the contract T from a base URL. The constructor validates and
 * normalizes the URL and stores the reader quota limits and proxy settings. The first GetChannel
 * call builds a channel factory from three parts: the service address, a binding supplied by the
 * derived class, and the contract of T. Callers take channels from GetChannel and hand them back
 * to CloseChannel, and any channel that faults is aborted by the Faulted handler. Dispose closes
 * the factory only if it was created.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Playback.Client.Shared.Communication.Wcf
{
    public abstract class BaseWcfAgent<T> : IDisposable
    {
        protected readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplied by the derived class; CreateServiceAddress appends ".svc" when the name does
        /// not already end with it.
        /// </summary>
        internal abstract string ServiceEndpointName { get; }
        protected Uri EndpointAddress;

        private readonly IWebProxyConfiguration _webProxyConfiguration;
        /// <summary>
        /// Built once, on the first GetChannel call, and shared by every channel handed out
        /// afterwards; it stays null if no channel was ever requested.
        /// </summary>
        private SimplexChannelFactory<T> _channelFactory;
        private bool _configured;
        private bool _disposed;

        protected readonly int _maxArrayLength;
        protected readonly int _maxBytesPerRead;
        protected readonly int _maxStringContentLength;
        protected readonly int _maxReceivedMessageSize;

        protected BaseWcfAgent(string baseUrl, int maxArrayLength, int maxBytesPerRead, int maxStringContentLength, int maxReceivedMessageSize, IWebProxyConfiguration webProxyConfig)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException("baseUrl");
            }
            if (baseUrl == string.Empty)
            {
                throw new ArgumentException("baseUrl cannot be empty");
            }
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Trim().TrimEnd('/');
            }

            _maxArrayLength = maxArrayLength;
            _maxBytesPerRead = maxBytesPerRead;
            _maxStringContentLength = maxStringContentLength;
            _maxReceivedMessageSize = maxReceivedMessageSize;
            
            _webProxyConfiguration = webProxyConfig;
            
            // TryCreate writes straight into the EndpointAddress field; a relative value such as
            // "app/svc" fails here and throws.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out EndpointAddress))
            {
                throw new ArgumentException("baseUrl must be a valid absolute URI");
            }
        }

        ~BaseWcfAgent()
        {
            Dispose(false);
        }

        /// <summary>
        /// Each step needs the one before it: the address feeds the binding, and the address,
        /// binding and contract together form the endpoint behind the factory.
        /// </summary>
        private void Configure()
        {
            var serviceEndpointUri = CreateServiceAddress();
            var endpointBinding = CreateBinding(serviceEndpointUri, _webProxyConfiguration);
            var contract = ContractDescription.GetContract(typeof(T));
            var endpoint = new ServiceEndpoint(contract, endpointBinding, new EndpointAddress(serviceEndpointUri));
            _channelFactory = new SimplexChannelFactory<T>(endpoint);
            _configured = true;
        }

        protected virtual void SetReaderQuotas(XmlDictionaryReaderQuotas quotas)
        {
            quotas.MaxArrayLength = _maxArrayLength;
            quotas.MaxBytesPerRead = _maxBytesPerRead;
            quotas.MaxStringContentLength = _maxStringContentLength;
        }

        protected virtual Uri CreateServiceAddress()
        {
            return new Uri(string.Format("{0}/{1}", EndpointAddress.ToString().TrimEnd('/'), (ServiceEndpointName.EndsWith(".svc") ? ServiceEndpointName : ServiceEndpointName + ".svc")));
        }

        protected T GetChannel()
        {
            if (!_configured)
            {
                Configure();
            }

            var clientProxy = _channelFactory.GetChannel();
            ((ICommunicationObject)clientProxy).Faulted += ICommunicationObject_Faulted;
            return clientProxy;
        }

        protected void CloseChannel(T clientProxy)
        {
            var channel = clientProxy as ICommunicationObject;
            if (channel != null)
            {
                try
                {
                    channel.Close();
                }
                catch (Exception ex)
                {
                    // Close can throw, for example on a channel that has faulted; Abort then
                    // releases it without the graceful shutdown.
                    _logger.Warn("Unexpected error closing WCF channel. The channel will be aborted.", ex);
                    channel.Abort();
                }
            }
        }

        private void ICommunicationObject_Faulted(object sender, EventArgs e)
        {
            var obj = sender as ICommunicationObject;
            if (obj != null)
            {
                _logger.Warn("WCF channel has faulted. The channel will be aborted.");
                // Unsubscribes before aborting so the handler no longer holds on to the dead
                // channel.
                obj.Faulted -= ICommunicationObject_Faulted;
                obj.Abort();
            }
        }

        protected abstract Binding CreateBinding(Uri endpointAddress, IWebProxyConfiguration webProxyConfiguration);

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The factory is only closed on an explicit Dispose, not from the finalizer. A
            // repeated call returns early because of _disposed.
            if (disposing)
            {
                if (_channelFactory != null)
                {
                    _channelFactory.Close();
                }
            }

            _disposed = true;
        }

        #endregion
    }
}

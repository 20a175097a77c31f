/*
 * Sets up the WCF client for the request processor service. The binding is a custom one with
 * binary message encoding, optionally wrapped in a GZip encoder, over an HTTP, HTTPS or net.tcp
 * transport chosen from the address scheme. When compression is on, the service address also gains
 * a Compress part, so the encoding and the endpoint change together. RequestProcessorWcfAgent
 * sends each batch over a channel obtained for that call and closed afterwards, whether or not the
 * call throws.
 */
using Agatha.Common;
using Agatha.Common.WCF;
using Elnero.Playback.Client.Shared.Communication.Interfaces;

namespace Elnero.Playback.Client.Shared.Communication.Wcf
{
    abstract public class CompressableWcfAgent<T> : BaseWcfAgent<T>
    {
        /// <summary>
        /// Set once at construction. Both the binding and the service address read it, so the two
        /// stay consistent.
        /// </summary>
        protected bool UseCompression { get; }

        protected CompressableWcfAgent(string baseUrl, int maxArrayLength, int maxBytesPerRead, int maxStringContentLength, int maxReceivedMessageSize, bool useCompression, IWebProxyConfiguration webProxyConfiguration) :
            base(baseUrl, maxArrayLength, maxBytesPerRead, maxStringContentLength, maxReceivedMessageSize, webProxyConfiguration)
        {
            UseCompression = useCompression;
        }

        protected override System.ServiceModel.Channels.Binding CreateBinding(System.Uri endpointAddress, IWebProxyConfiguration webProxyConfiguration)
        {
            System.ServiceModel.Channels.BinaryMessageEncodingBindingElement messageElement = new System.ServiceModel.Channels.BinaryMessageEncodingBindingElement();
            SetReaderQuotas(messageElement.ReaderQuotas);

            System.ServiceModel.Channels.TransportBindingElement transportBindingElement;
            // Any other scheme throws NotSupportedException before a binding is built.
            switch (endpointAddress.Scheme)
            {
                case "http":
                    transportBindingElement = new System.ServiceModel.Channels.HttpTransportBindingElement();
                    break;
                case "https":
                    transportBindingElement = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                    break;
                case "net.tcp":
                    transportBindingElement = new System.ServiceModel.Channels.TcpTransportBindingElement();
                    break;
                default:
                    throw new System.NotSupportedException("The URI scheme [" + endpointAddress.Scheme + "] is not supported");
            }

            // HttpsTransportBindingElement derives from HttpTransportBindingElement, so this cast
            // also succeeds for https and turns keep-alive off there as well.
            System.ServiceModel.Channels.HttpTransportBindingElement httpBindingElement = transportBindingElement as System.ServiceModel.Channels.HttpTransportBindingElement;
            if (httpBindingElement != null)
            {
                httpBindingElement.KeepAliveEnabled = false;

                if (webProxyConfiguration.IsProxyValid())
                {
                    // Use configured proxy
                    httpBindingElement.UseDefaultWebProxy = false;
                    // ProxyAddress takes effect only when UseDefaultWebProxy is turned off, so
                    // these two settings go together.
                    httpBindingElement.ProxyAddress = new System.Uri(webProxyConfiguration.ProxyAddressString);
                }
            }

            System.ServiceModel.Channels.HttpsTransportBindingElement httpsBindingElement = transportBindingElement as System.ServiceModel.Channels.HttpsTransportBindingElement;
            if (httpsBindingElement != null && webProxyConfiguration.IsProxyValid())
            {
                // Use configured proxy
                httpsBindingElement.UseDefaultWebProxy = false;
                httpsBindingElement.ProxyAddress = new System.Uri(webProxyConfiguration.ProxyAddressString);
            }

            // Applies the same message size limit to every transport. _maxReceivedMessageSize
            // comes from the base class.
            transportBindingElement.MaxReceivedMessageSize = _maxReceivedMessageSize;

            System.ServiceModel.Channels.BindingElementCollection elements = new System.ServiceModel.Channels.BindingElementCollection();
            // The encoder goes in before the transport because a CustomBinding needs the transport
            // element last. With compression on, the binary encoder is wrapped rather than
            // replaced.
            elements.Add(UseCompression ? new Microsoft.ServiceModel.Samples.GZipMessageEncodingBindingElement(messageElement) : (System.ServiceModel.Channels.BindingElement) messageElement);
            elements.Add(transportBindingElement);

            return new System.ServiceModel.Channels.CustomBinding(elements);
        }

        protected override System.Uri CreateServiceAddress()
        {
            System.Uri returnAddress = base.CreateServiceAddress();
            if (UseCompression)
            {
                // Joins Compress onto the base address with Path.Combine, so compressed and plain
                // agents call different service addresses.
                returnAddress = new System.Uri(System.IO.Path.Combine(returnAddress.ToString(), "Compress"), System.UriKind.Absolute);
            }
            return returnAddress;
        }
    }

    public class RequestProcessorWcfAgent : CompressableWcfAgent<IWcfRequestProcessor>, IRequestProcessor
    {
        internal override string ServiceEndpointName => "SplashPlayerService";

        public RequestProcessorWcfAgent(string baseUrl, int maxArrayLength, int maxBytesPerRead, int maxStringContentLength, int maxReceivedMessageSize, bool useCompression, IWebProxyConfiguration webProxyConfiguration) :
            base(baseUrl, maxArrayLength, maxBytesPerRead, maxStringContentLength, maxReceivedMessageSize, useCompression, webProxyConfiguration)
        {
        }

        /// <summary>
        /// Invokes processors to handle individual requests
        /// </summary>
        /// <param name="requests">The requests to be processed</param>
        /// <returns>The responses from the requests</returns>
        public Response[] Process(params Request[] requests)
        {
            // Stays null if GetChannel throws, and CloseChannel then receives null.
            IWcfRequestProcessor client = null;

            try
            {
                client = GetChannel();
                return client.Process(requests);
            }
            finally
            {
                // Runs whether Process returns or throws, so each call releases its own channel.
                base.CloseChannel(client);
            }
        }

        /// <summary>
        /// Follows the same one-channel-per-call pattern as Process, but returns no responses.
        /// </summary>
        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            IWcfRequestProcessor client = null;

            try
            {
                client = GetChannel();
                client.ProcessOneWayRequests(requests);
            }
            finally
            {
                base.CloseChannel(client);
            }
        }
    }
}

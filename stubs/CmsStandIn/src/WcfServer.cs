// Stand-in for the CMS check-in server's WCF endpoint <url>/SplashPlayerService.svc/Compress; the CMS is a server that
// commands other machines and is not rebuilt. The binding is the one of the player's RequestProcessorWcfAgent (001):
// the gzip encoder around binary message encoding, over HTTP. Mono ignores [ServiceKnownType] for synchronous
// operations, so, as the player's SimplexChannelFactory does on its side, each operation gets the player's
// CustomDataContractSerializerOperationBehavior, which hands the serializer the KnownTypeProvider's types.
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using Agatha.Common;
using Agatha.Common.WCF;
using Elnero.Playback.Client.Shared.Communication.Wcf;
using Microsoft.ServiceModel.Samples;

namespace CmsStandIn
{
    public class WcfServer : IDisposable
    {
        public const string ServicePath = "SplashPlayerService.svc";
        public const string CompressPath = "Compress";

        private readonly ServiceHost host;

        public WcfServer(CheckInProcessor processor, Uri baseUrl)
        {
            var serviceUri = new Uri(baseUrl.ToString().TrimEnd('/') + "/" + ServicePath);
            host = new ServiceHost(new WcfRequestProcessor(processor), serviceUri);
            Address = new Uri(serviceUri + "/" + CompressPath);
            var endpoint = host.AddServiceEndpoint(typeof(IWcfRequestProcessor), CreateBinding(), Address);

            foreach (var operation in endpoint.Contract.Operations)
            {
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior != null)
                {
                    operation.Behaviors.Remove(dataContractBehavior);
                }
                operation.Behaviors.Add(new CustomDataContractSerializerOperationBehavior(operation) { MaxItemsInObjectGraph = int.MaxValue });
            }

            var debug = host.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debug != null)
            {
                debug.IncludeExceptionDetailInFaults = true;
                debug.HttpHelpPageEnabled = false;
            }
            var metadata = host.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadata != null)
            {
                metadata.HttpGetEnabled = false;
            }
        }

        public Uri Address { get; private set; }

        public static Binding CreateBinding()
        {
            var message = new BinaryMessageEncodingBindingElement();
            message.ReaderQuotas.MaxArrayLength = int.MaxValue;
            message.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            message.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            message.ReaderQuotas.MaxDepth = 128;
            var transport = new HttpTransportBindingElement
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                KeepAliveEnabled = false,
                HostNameComparisonMode = HostNameComparisonMode.Exact
            };
            return new CustomBinding(new GZipMessageEncodingBindingElement(message), transport);
        }

        public void Start()
        {
            host.Open();
        }

        public void Dispose()
        {
            try
            {
                host.Close();
            }
            catch (Exception)
            {
                host.Abort();
            }
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
        public class WcfRequestProcessor : IWcfRequestProcessor
        {
            private readonly CheckInProcessor processor;

            public WcfRequestProcessor(CheckInProcessor processor)
            {
                this.processor = processor;
            }

            public Response[] Process(params Request[] requests)
            {
                return processor.Process("http", requests ?? new Request[0]);
            }

            public void ProcessOneWayRequests(params OneWayRequest[] requests)
            {
                processor.ProcessOneWay("http", requests ?? new OneWayRequest[0]);
            }
        }
    }
}

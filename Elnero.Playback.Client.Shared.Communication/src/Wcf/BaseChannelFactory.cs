/*
 * Holds the endpoint and the WCF ChannelFactory that concrete subclasses build from it. It also
 * fixes the two operations every subclass must provide: handing out a channel and closing the
 * factory. The constructor that takes an endpoint rejects null, while the parameterless one leaves
 * Endpoint unset.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Elnero.Playback.Client.Shared.Logging;
using System.Reflection;

namespace Elnero.Playback.Client.Shared.Communication.Wcf
{
    abstract internal class BaseChannelFactory<I>
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected ChannelFactory<I> factory;

        abstract internal I GetChannel();
        abstract internal void Close();

        protected ServiceEndpoint Endpoint
        {
            get;
            set;
        }

        protected BaseChannelFactory()
        {
        }

        protected BaseChannelFactory(ServiceEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint cannot be null");
            }
            Endpoint = endpoint;
        }
    }
}

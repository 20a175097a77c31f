/*
 * Builds a WCF ChannelFactory for an endpoint on the first GetChannel call and creates every
 * channel from it. Setup swaps each operation's serializer behavior for
 * CustomDataContractSerializerOperationBehavior and raises the object-graph item limit to
 * Int32.MaxValue. Close releases the factory and clears the configured flag, so the next
 * GetChannel builds a fresh one. A faulted factory goes through Close in the same way.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Elnero.Playback.Client.Shared.Logging;
using System.Reflection;

namespace Elnero.Playback.Client.Shared.Communication.Wcf
{
    internal class SimplexChannelFactory<T> : BaseChannelFactory<T>
    {
        private static readonly ILogger _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// False until Configure has run, and reset by Close. It decides whether GetChannel builds
        /// a new factory.
        /// </summary>
        bool _configured;

        internal SimplexChannelFactory(ServiceEndpoint endpoint) : base(endpoint)
        {
        }

        private void Configure()
        {
            factory = new ChannelFactory<T>(Endpoint);
            factory.Faulted += new System.EventHandler(factory_Faulted);

            // Removes any existing serializer behavior before adding the custom one, so the custom
            // behavior takes the place of the default.
            foreach (OperationDescription operation in factory.Endpoint.Contract.Operations)
            {
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior != null)
                {
                    operation.Behaviors.Remove(dataContractBehavior);
                }
                dataContractBehavior = new CustomDataContractSerializerOperationBehavior(operation);
                operation.Behaviors.Add(dataContractBehavior);
            }

            // The custom behavior derives from DataContractSerializerOperationBehavior, so Find
            // returns it here and the limit is raised on it.
            foreach (DataContractSerializerOperationBehavior dynBehavior in from operation in factory.Endpoint.Contract.Operations
                                                                            select operation.Behaviors.Find<DataContractSerializerOperationBehavior>() into dataContractBehavior
                                                                            where dataContractBehavior != null
                                                                            select dataContractBehavior)
            {
                dynBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
            }

            _configured = true;
        }

        void factory_Faulted(object sender, System.EventArgs e)
        {
            _logger.WarnFormat("ChannelFactory<[{0}]> has faulted. The ChannelFactory will be closed.", typeof(T).FullName);

            // Closing here makes the next GetChannel rebuild the factory instead of handing out
            // channels from a faulted one.
            Close();
        }

        internal override T GetChannel()
        {
            if (!_configured)
            {
                Configure();
            }
            return factory.CreateChannel();
        }

        internal override void Close()
        {
            if (factory != null)
            {
                // Close throws when the factory is faulted; Abort then releases it without a
                // graceful shutdown.
                try
                {
                    factory.Close();
                }
                catch (Exception e)
                {
                    _logger.Warn(String.Format("Unexpected error closing ChannelFactory<[{0}]>. The ChannelFactory will be aborted.", typeof(T).FullName), e);
                    factory.Abort();
                }
                factory = null;
            }

            _configured = false;
        }
    }
}

// Stand-in for the Agatha request/response library (Agatha.Common), which no package registry serves.
// Only the members this project calls: client start-up that registers the request and response types.
using System;
using System.Reflection;
using Agatha.Common.WCF;

namespace Agatha.Common
{
    public class ClientConfiguration
    {
        private readonly Assembly requestsAndResponsesAssembly;

        /// <param name="containerType">The IoC container Agatha would use; callers build their dispatchers
        /// directly, so none is needed here.</param>
        public ClientConfiguration(Assembly requestsAndResponsesAssembly, Type containerType)
        {
            this.requestsAndResponsesAssembly = requestsAndResponsesAssembly;
        }

        /// <summary>Registers every concrete Request and Response type of the assembly as a known type.</summary>
        public void Initialize()
        {
            KnownTypeProvider.RegisterDerivedTypesOf<Request>(requestsAndResponsesAssembly);
            KnownTypeProvider.RegisterDerivedTypesOf<Response>(requestsAndResponsesAssembly);
        }
    }
}

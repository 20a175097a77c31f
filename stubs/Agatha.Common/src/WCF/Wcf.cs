// Stand-in for the Agatha request/response library (Agatha.Common.WCF), which no package registry serves.
// Only the members this project calls: the WCF service contract and the known-type registry it uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace Agatha.Common.WCF
{
    [ServiceContract]
    [ServiceKnownType("GetKnownTypes", typeof(KnownTypeProvider))]
    public interface IWcfRequestProcessor
    {
        [OperationContract(Name = "ProcessRequests")]
        [ServiceKnownType("GetKnownTypes", typeof(KnownTypeProvider))]
        Response[] Process(params Request[] requests);

        [OperationContract(Name = "ProcessOneWayRequests", IsOneWay = true)]
        [ServiceKnownType("GetKnownTypes", typeof(KnownTypeProvider))]
        void ProcessOneWayRequests(params OneWayRequest[] requests);
    }

    /// <summary>The request and response types the DataContractSerializer must know to carry subclasses.</summary>
    public static class KnownTypeProvider
    {
        private static readonly object sync = new object();
        private static readonly HashSet<Type> knownTypes = new HashSet<Type>();

        public static void Register(Type type)
        {
            lock (sync)
            {
                knownTypes.Add(type);
            }
        }

        public static void RegisterDerivedTypesOf<T>(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t)))
            {
                Register(type);
            }
        }

        /// <summary>Signature required by [ServiceKnownType("GetKnownTypes", typeof(KnownTypeProvider))].</summary>
        public static IEnumerable<Type> GetKnownTypes(ICustomAttributeProvider provider)
        {
            lock (sync)
            {
                return knownTypes.ToArray();
            }
        }
    }
}

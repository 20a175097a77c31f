using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;
using Agatha.Common.WCF;

namespace Elnero.Playback.Client.Shared.Communication.Wcf
{
    public class CustomDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
    {
        public CustomDataContractSerializerOperationBehavior(OperationDescription description) : base(description)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            // if the knownTypes is null it means there were no KnownTypes on the service contract, so fall back
            // to the types supplied by the KnownTypeProvider
            if (knownTypes == null || !knownTypes.Any())
            {
                var types = KnownTypeProvider.GetKnownTypes(null);
                knownTypes = types.ToList();
            }

            return new DataContractSerializer(type, name, ns, knownTypes);
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            // if the knownTypes is null it means there were no KnownTypes on the service contract, so fall back
            // to the types supplied by the KnownTypeProvider
            if (knownTypes == null || !knownTypes.Any())
            {
                var types = KnownTypeProvider.GetKnownTypes(null);
                knownTypes = types.ToList();
            }

            return new DataContractSerializer(type, name, ns, knownTypes);
        }
    }
}

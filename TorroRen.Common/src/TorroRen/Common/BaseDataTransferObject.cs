/*
 * Base for nested data objects that keeps unrecognised incoming members in ExtensionData, so they
 * survive a round trip through the serializer.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public abstract class BaseDataTransferObject : IExtensibleDataObject
	{
		private ExtensionDataObject _extensionData;
		public ExtensionDataObject ExtensionData
		{
			get { return _extensionData; }
			set { _extensionData = value; }
		}
	}
}

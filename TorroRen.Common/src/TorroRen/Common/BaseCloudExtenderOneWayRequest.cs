/*
 * Empty base for one-way cloud extender messages, adding nothing to BaseTorroRenOneWayRequest.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public abstract class BaseCloudExtenderOneWayRequest : BaseTorroRenOneWayRequest
	{
	}
}

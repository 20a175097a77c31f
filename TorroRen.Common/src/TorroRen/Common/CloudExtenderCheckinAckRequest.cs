/*
 * One-way cloud extender message with no fields of its own.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public class CloudExtenderCheckinAckRequest : BaseCloudExtenderOneWayRequest
	{
	}
}

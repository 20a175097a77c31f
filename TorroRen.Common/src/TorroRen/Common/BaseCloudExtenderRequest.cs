/*
 * Base for cloud extender requests in the player contract namespace.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract(Namespace = "http://contracts.example/displayplayer/")]
	public abstract class BaseCloudExtenderRequest : BaseTorroRenRequest
	{
		/// <summary>
		/// Marked obsolete in favour of ParentCloudExtenderIDs, but still serialized as a
		/// DataMember.
		/// </summary>
		[DataMember]
		[Obsolete("Use ParentCloudExtenderIDs property.")]
		public Guid? ParentID { get; set; }
	}
}

/*
 * Returns two Version values to a cloud extender.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class CloudExtenderUpdateResponse : BaseCloudExtenderResponse
	{
		/// <summary>
		/// With Order 0, this member is written after the unordered ServerApplicationVersion.
		/// </summary>
		[DataMember(Order = 0)]
		public Version Version { get; set; }

		[DataMember]
		public Version ServerApplicationVersion { get; set; }
	}
}

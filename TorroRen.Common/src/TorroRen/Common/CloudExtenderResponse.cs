/*
 * Returns the clients and the hierarchy nodes for a cloud extender, each as a nested data object
 * that keeps unknown members. Client entries and hierarchy nodes share ID, Code, Name, Type and
 * CheckInIntervalSeconds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public class CloudExtenderResponse : BaseCloudExtenderResponse
	{
		[DataMember]
		public IEnumerable<CloudExtenderClient> Clients { get; set; }

		[DataMember]
		public IEnumerable<CloudExtenderHierarchy> Hierarchy { get; set; }
	}

	/// <summary>
	/// A client entry has no ParentID or Level, unlike a hierarchy node.
	/// </summary>
	[DataContract(Namespace = "http://contracts.example/displayplayer/")]
	public sealed class CloudExtenderClient : BaseDataTransferObject
	{
		[DataMember]
		public Guid ID { get; set; }

		[DataMember]
		public string Code { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Type { get; set; }

		[DataMember]
		public int CheckInIntervalSeconds { get; set; }
	}

	[DataContract(Namespace = "http://contracts.example/displayplayer/")]
	public sealed class CloudExtenderHierarchy : BaseDataTransferObject
	{
		[DataMember]
		public Guid ID { get; set; }

		/// <summary>
		/// Refers to another entry's ID only by value; nothing here checks that the parent exists
		/// or that Level agrees with it.
		/// </summary>
		[DataMember]
		public Guid? ParentID { get; set; }

		[DataMember]
		public string Code { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Type { get; set; }

		[DataMember]
		public int Level { get; set; }

		[DataMember]
		public int CheckInIntervalSeconds { get; set; }
	}
}

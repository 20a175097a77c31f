/*
 * Root of the two-way request contracts. On top of Agatha's Request, every request carries
 * optional cloud extender and player IDs, a parent ID string, a UTC offset, a long local time and
 * two flags.
 */
using System;
using System.Runtime.Serialization;
using Agatha.Common;

namespace TorroRen.Common
{
	[DataContract(Namespace = "http://contracts.example/displayplayer/")]
	public abstract class BaseTorroRenRequest : Request, IExtensibleDataObject
	{
		[DataMember]
		public Guid? CloudExtenderID { get; set; }

		[DataMember]
		public string ParentCloudExtenderIDs { get; set; }

		[DataMember]
		public Guid? PlayerID { get; set; }

		[DataMember]
		public int UtcOffset { get; set; }

		[DataMember]
		public long LocalTime { get; set; }

		[DataMember]
		public bool IsEmpty { get; set; }

		[DataMember]
		public bool IsCheckinAcknowledgeEnabled { get; set; }

		#region IExtensibleDataObject Members
		/// <summary>
		/// Holds members the serializer did not recognise, so they are written back out unchanged;
		/// it is virtual so derived requests can override it.
		/// </summary>
		public virtual ExtensionDataObject ExtensionData { get; set; }
		#endregion
	}
}

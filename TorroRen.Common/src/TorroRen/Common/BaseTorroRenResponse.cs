/*
 * Root of the response contracts, adding cloud extender and player IDs and a long server UTC time
 * to Agatha's Response.
 */
using System;
using System.Runtime.Serialization;
using Agatha.Common;

namespace TorroRen.Common
{
	[DataContract(Namespace = "http://contracts.example/displayplayer/")]
	public abstract class BaseTorroRenResponse : Response, IExtensibleDataObject
	{
		[DataMember]
		public Guid? CloudExtenderID { get; set; }

		[DataMember]
		public Guid? PlayerID { get; set; }

		[DataMember]
		public long ServerUtc { get; set; }

		/// <summary>
		/// True whenever the inherited Exception is set; it has no DataMember, so it is computed on
		/// each side rather than sent.
		/// </summary>
		public bool HasError { get { return this.Exception != null; } }

		#region IExtensibleDataObject Members
		public ExtensionDataObject ExtensionData { get; set; }
		#endregion
	}
}

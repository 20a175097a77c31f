/*
 * Cloud extender registration details, sent under a fixed contract name.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract(Name = "CloudExtenderRequest")]
	public class CloudExtenderRequest : BaseCloudExtenderRequest
	{
		/// <summary>
		/// Order fixes these four members to the listed sequence after the inherited members.
		/// </summary>
		[DataMember(Order = 0)]
		public string APIVersion { get; set; }

		[DataMember(Order = 1)]
		public string HardwareKey { get; set; }

		[DataMember(Order = 2)]
		public string MACAddress { get; set; }

		[DataMember(Order = 3)]
		public bool MustCreateConfigurationTasks { get; set; }
	}
}

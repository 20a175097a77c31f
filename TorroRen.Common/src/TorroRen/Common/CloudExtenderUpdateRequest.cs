/*
 * Status report from a cloud extender covering software version, hardware sizes, CPU, operating
 * system, network identity and hardware key.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class CloudExtenderUpdateRequest : BaseCloudExtenderRequest
	{
		[DataMember]
		public Version SoftwareVersion { get; set; }

		[DataMember]
		public int HDCapacity { get; set; }

		[DataMember]
		public int RAMQuantity { get; set; }

		[DataMember]
		public string RAMType { get; set; }

		[DataMember]
		public string CPUType { get; set; }

		[DataMember]
		public int CPUSpeed { get; set; }

		[DataMember]
		public string OS { get; set; }

		[DataMember]
		public string OSVersion { get; set; }

		[DataMember]
		public string HostName { get; set; }

		[DataMember]
		public string NetworkName { get; set; }

		[DataMember]
		public string IPAddress { get; set; }

		[DataMember]
		public string MACAddress { get; set; }

		[DataMember]
		public string HardwareKey { get; set; }

        /// <summary>
        /// Platform and ProcessType are nullable enums, so a sender can omit them without the
        /// receiver reading a default enum value.
        /// </summary>
        [DataMember]
        public PlatformID? Platform { get; set; }

		[DataMember]
		public ProcessType? ProcessType { get; set; }
	}
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	/// <summary>
	/// Request content holding only a list of unit Guids, which may be null.
	/// </summary>
	[DataContract]
	public class VastRequestContent
	{
		[DataMember]
		public List<Guid> Unit_uuids { get; set; }
	}
}

/*
 * Response that carries emergency messages together with the designs, dynamic content, design
 * conditions and schedule items sent alongside them. The lists are never initialised here, so each
 * may arrive null.
 */
using TorroRen.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.Common
{
	[DataContract]
	public sealed class EmergencyMessageResponse : BasePlayerResponse
	{
		[DataMember]
		public List<EmergencyMessage> EmergencyMessages { get; set; }

		[DataMember]
		public List<Design> Designs { get; set; }

		[DataMember]
		public List<DynamicContent> DynamicContent { get; set; }
		
		[DataMember]
		public List<DesignCondition> DesignConditions { get; set; }

		[DataMember]
		public List<DesignScheduleItem> DesignScheduleItems { get; set; }

	}
}

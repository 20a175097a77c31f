/*
 * Response that carries dynamic content together with design conditions and design schedule items.
 * Nothing initialises the three lists, so any of them may be null.
 */
using TorroRen.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.Common
{
	[DataContract]
	public sealed class DynamicContentResponse : BasePlayerResponse
	{
		[DataMember]
		public List<DynamicContent> DynamicContent { get; set; }
		
		[DataMember]
		public List<DesignCondition> DesignConditions { get; set; }

		[DataMember]
		public List<DesignScheduleItem> DesignScheduleItems { get; set; }
	}
}

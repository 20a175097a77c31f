/*
 * One condition on a design: link, properties, operator ID, value, dynamic content type and an AND
 * flag.
 */
using System;

namespace TorroRen.Playlist.Interfaces
{
	public interface IDesignCondition
	{
		Guid DesignConditionID { get; set; }
		Guid DesignID { get; set; }
		string Link { get; set; }
		string Properties { get; set; }
		Guid DesignConditionOperatorID { get; set; }
		string Value { get; set; }
		Guid DynamicContentTypeID { get; set; }
		bool IsLogicalOperatorAnd { get; set; }
	}
}

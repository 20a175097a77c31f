/*
 * One event on a design: execution progress stage, action code and parameter string, linked by
 * design ID.
 */
using System;
using Elnero.Playback.Client.Shared.Enumerations;

namespace TorroRen.Playlist.Interfaces
{
	public interface IDesignEvent
	{
		Guid DesignEventID { get; set; }
		Guid DesignID { get; set; }
		ExecutionProgress ExecutionProgress { get; set; }
		string ActionCode { get; set; }
		string Params { get; set; }
	}
}

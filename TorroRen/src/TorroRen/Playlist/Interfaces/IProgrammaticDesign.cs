using System;
using TorroRen.Playlist.Models;

namespace TorroRen.Playlist.Interfaces
{
	public interface IProgrammaticDesign
	{
		string MediaUrl { get; set; }
		string FileUrn { get; set; }

		/// <summary>
		///  moved to more generic class ProgrammaticDesignExtensions
		/// </summary>
		[Obsolete]
		string AdServerHostName { get; set; }//can be null, because if a design is backup, the host name is not tied to adserver desig url

		DateTime LastUpdate { get; set; }//to know when the resource was last used. We have a cleanup job that deletes resources that are no being used to make sure we don't run out of space
		bool IsVpaid { get; set; }

		ProgrammaticDesignExtensions Extensions { get; set; }


	}
}

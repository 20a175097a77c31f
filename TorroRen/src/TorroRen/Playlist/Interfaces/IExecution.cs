using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Player.Core.Services.EmergencyMessage.Models;
using Player.Core.Services.TakeOverMessage.Models;
using TorroRen.Playlist.Models;

namespace TorroRen.Playlist.Interfaces
{
	public interface IExecution
	{
		ILoop Loop { get; }
		IDesign Design { get; }
		Guid? BookingID { get; }
		int DurationS { get; }
		int? OriginalDurationIfTruncated { get; }
		bool WasTruncatedToLessThan80Percent { get; }
		int AdjustedDurationInMs { get; }
		bool RunInSync { get; set; }

		bool SkipSavingPlaylog { get; set; }

		string CustomParams { get; set; }
		void ChangeDesign(IDesign design);

		/// <summary>
		/// Returns if design is programmatic and if fetched ad uri was null
		/// This will cause a lot of delay. Programmatic should be immediate, so we will override 
		/// timing and skip to next spot.
		/// </summary>
		bool MustFetchProgrammaticContent { get; }

		/// <summary>
		/// ProgrammaticeAd that comes with this Execution
		/// </summary>
		Elnero.Playback.Client.Shared.Programmatic.Models.Ad ProgrammaticAd { get; set; }



        #region Management of interrupt 



        /// <summary>
        /// With new changes to support multiple interruptble modes at the same time  then
        /// for certain type of interrupts the The original Execution piece of the spot that made the interruption
        /// </summary>
        Guid? InterruptSourceID { get; set; }
        InterruptSource? InterruptSource { get; set; }


        /// <summary>
        /// Id of the "push" Take over  (not to be confused with a normal takeover)
        /// or property for UI  to eventually append interrupt takeover to normal takeover
        /// </summary>
        Guid? AppendTakeOverID { get; set; }
        #endregion



        ExecutionPriority ExecutionPriority { get; set; }

        /// <summary>
        /// if a spot was cancelled or interrupted and has to restart later, this field is a check.
        /// if an emergency message, we want to set the EmergencyMessage so it can be passed on to the player
        /// </summary>
        EmergencyMessage EmergencyMessage { get; set; }

        /// <summary>
        /// Same thing here, we don't want the design to know about outside concepts like UI for a Takeover. Setting the
        /// takeover message here allows us to pass the takeover message onto to the Player output E:/P. Control
        /// </summary>
        TakeOverMessage TakeOverMessage { get; set; }

        /// <summary>
        /// Generic way for expand the class to carry additional info without changing the interface (only the class)
        /// and some optional setting in the class constructor ( for execution)
        /// </summary>
        Dictionary<string, object> Properties { get; }


        /// <summary>
        /// UtcTime when the spot is playing
        /// </summary>
        DateTime DisplayDateTime { get; set; }

        bool RequiresValidationBeforePlay();
        IExecution GetReinitializedCopy();
    }
}

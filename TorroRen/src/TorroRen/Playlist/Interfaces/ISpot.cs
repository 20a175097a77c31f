/*
 * One spot within a loop: its design bundle, its booking and take-over IDs, duration, saturation,
 * channel position and programmatic state. Executions come from GetExecution or PeekExecution with
 * an IDesignSelector, whose interface offers Select and Peek. Another GetExecution overload takes
 * a chosen design paired with a programmatic ad.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using TorroRen.Playlist.Models;

namespace TorroRen.Playlist.Interfaces
{
	public interface ISpot
	{
		ILoop Loop { get; set; }
		IEnumerable<IDesign> Bundle { get; }
		Guid? BookingID { get; }
		Guid? TakeOverID { get; set; }
		int DurationS { get; set; }
		float Saturation { get; set; }
		Guid? FollowedByBookingID { get; }
		int ChannelOrder { get; }
		int ChannelDuration { get; }
		bool IsBumpableByProgrammatic { get; }

		IExecution GetExecution(IDesignSelector selector);
		IExecution GetExecution(IDesign d, Elnero.Playback.Client.Shared.Programmatic.Models.Ad programmaticAd);
		IExecution PeekExecution(IDesignSelector selector);
		void ChangeDesign(IDesign design);
		void UpdateBundleDesigns(List<IDesign> bundleDesigns);

		IList<Guid> SeparationCategoryIDs { get; }

		/// <summary>
		/// adjust for LoopIteration start offset and clock sync
		/// </summary>
		int AdjustedDurationInMs { get; }

		ProgrammaticSpotType ProgrammaticSpotType { get; }
		DateTime EstimatedDisplayDateTime { get; set; }

		/// <summary>
		/// Settable list of ads, separate from the single ad passed to the second GetExecution
		/// overload.
		/// </summary>
		List<Ad> ProgrammaticAds { get; set; }

		bool MustSkip { get; set; }
	}
}

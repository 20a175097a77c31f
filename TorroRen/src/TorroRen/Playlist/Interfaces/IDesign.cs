/*
 * Describes one design as the playlist sees it. This covers its identity within a bundle, its
 * media and display settings and its validity window. It also holds the external additional-file
 * settings, the programmatic fields, and child lists of events, content categories, dynamic
 * content, conditions and schedule items. It extends IEquatable<IDesign>, so implementations
 * supply their own equality, and Clone yields another IDesign. IDesignSelector picks from
 * sequences of these, and ISpot carries them as its bundle.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Enumerations;
using TorroRen.Library;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using TorroRen.Playlist.Models;

namespace TorroRen.Playlist.Interfaces
{
	public interface IDesign : IEquatable<IDesign>
	{
		Guid DesignID { get; }
		Guid BundleID { get; }
		/// <summary>
		/// Settable, unlike BundleID itself, so a design's position within its bundle can be
		/// changed after creation.
		/// </summary>
		int BundleOrder { get; set; }
		string URN { get; }
		int DurationMs { get; set; }
		string Checksum { get; }
		MediaType MediaType { get; set; }
		bool PlayToEnd { get; set; }
		bool IsFallback { get; set; }
		int MinimumDurationMs { get; set; }
		int Volume { get; }
		Stretch Stretch { get; }
		int Width { get; }
		int Height { get; }
		Guid? TriggeredByBundleID { get; set; }

		/// <summary>
		/// Integration with external web app to direclty create design facility
		///  Additional files integration */
		/// </summary>
		bool EnableExternalAdditionalFiles { get; set; }
		string ExternalAdditionalFilesFolderName { get; set; }
		string ExternalAdditionalFilesFTPServer { get; set; }
		string ExternalAdditionalFilesFTPUsername { get; set; }
		string ExternalAdditionalFilesFTPPassword { get; set; }
		string ExternalAdditionalFilesFTPDirectory { get; set; }
		bool PlayExternalFileAsDesign { get; set; }
		int? ExternalAdditionalFilesExpirationDelayInMin { get; set; }
		int? ExternalAdditionalFilesRefreshRateInMin { get; set; }
		string ExternalAdditionalFileAsDesignNamePattern { get; set; }
		Protocol ExternalAdditionalFilesProtocol { get; set; }

		bool DisableTransitions { get; set; }
		/// <summary>
		/// Both bounds are nullable, so either end of the validity window may be absent.
		/// </summary>
		DateTime? ValidFromUtc { get; set; }
		DateTime? ValidUntilUtc { get; set; }
		int Saturation { get; }
		bool IsAvailable { get; }
		IDesign Clone();

		//if we need to not play a design, but still keep it in the playlist
		bool DoNotPlay { get; set; }

		Guid ContentTypeID { get; set; }
		FileDownloadPriority DownloadPriority { get; set; }
		bool IsPriority { get; set; }
		Guid? ProgrammaticModeID { get; set; }
		string ProgrammaticUrl { get; set; }
		bool IsProgrammaticDesign { get; }

		/// <summary>
		/// Only for Programmatic designs
		/// </summary>
		bool SkipSpotIfEmptyVast { get; set; }

		string DesignGroup { get; set; }

		/// <summary>
		/// The child lists below are get-only properties: callers receive the list instance, and no
		/// setter exists to replace it. Content categories are the only list that also has a method
		/// that takes a new list.
		/// </summary>
		List<IDesignEvent> DesignEvents { get; }

		List<IDesignContentCategory> DesignContentCategories { get; }

		List<IDynamicContent> DynamicContent { get; }
		
		List<IDesignCondition> DesignConditions { get; }

		List<IDesignScheduleItem> DesignScheduleItems { get; }

		void UpdateContentCategories(List<IDesignContentCategory> contentCategories);

		bool ForceFullScreen { get; set; }

		Dictionary<string, string> Attributes { get; }

		bool MustRespectAspectRatio { get; set; }
		void UpdateForwardAndPlayInfo();

	}
}

/*
 * Layout response describing a hierarchy of faces, each a rectangle with its own list of zones.
 * Each zone is a rectangle plus synchronization, transition, alternate geometry and attribute
 * settings. HasFaces is a convenience check that the serializer ignores because it lacks
 * [DataMember]. Zone keeps several ad server members that are marked Obsolete but still carry
 * [DataMember], so they remain part of the serialized shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class LayoutResponse : BasePlayerResponse {

		[DataMember]
		public List<Face> Faces { get; set; }

		/// <summary>
		/// Returns false when Faces is null or empty. A deserialized response without a Faces
		/// element leaves the list null, and the null check runs first so that Any is never called
		/// on null.
		/// </summary>
		public bool HasFaces { get { return Faces != null && Faces.Any(); } }

	}

	[DataContract(Namespace = "http://www.splash-network.example/splashnetplayer/")]
	public sealed class Face : BaseDataTransferObject {

		[DataMember]
		public System.Guid FaceID { get; set; }
		[DataMember]
		public int Height { get; set; }
		[DataMember]
		public int Width { get; set; }
		[DataMember]
		public int X { get; set; }
		[DataMember]
		public int Y { get; set; }
		[DataMember]
		public List<Zone> Zones { get; set; }

	}

	/// <summary>
	/// With no Namespace argument, Zone's contract namespace is the default one derived from its
	/// CLR namespace, unlike Face's explicit one. Changing either alters the wire name.
	/// </summary>
	[DataContract]
	public sealed class Zone : BaseDataTransferObject {

		[DataMember]
		public System.Guid ZoneID { get; set; }
		[DataMember]
		public int Height { get; set; }
		[DataMember]
		public int Width { get; set; }
		[DataMember]
		public int X { get; set; }
		[DataMember]
		public int Y { get; set; }
		[DataMember]
		public bool EnableSynchronization { get; set; }
		[DataMember]
		public string SynchronizationGroupName { get; set; }
		[DataMember]
		public int FrameSynchPortRangeStart { get; set; }
		[DataMember]
		public bool EnableClockSynchronization { get; set; }
		[DataMember]
		public bool EnableTransitions { get; set; }
		[DataMember]
		public int TransitionDurationMs { get; set; }
		[DataMember]
		public string TransitionModeIDsStringified { get; set; }
		[DataMember]
		public System.Guid TransitionEasingModeID { get; set; }

		/// <summary>
		/// Nullable, so null means unset and is distinct from 0.
		/// </summary>
		[DataMember]
		public int? AlternateX { get; set; }
		[DataMember]
		public int? AlternateY { get; set; }
		[DataMember]
		public int? AlternateWidth { get; set; }
		[DataMember]
		public int? AlternateHeight { get; set; }

		[DataMember]
		public bool CanPlayFullscreenContent { get; set; }

		/// <summary>
		/// These stay serialized despite Obsolete; removing them would change the contract that
		/// peers read and write.
		/// </summary>
		[DataMember, Obsolete("Backward compatibility.")]
		public string AdServerVastUrl { get; set; }
		[DataMember, Obsolete("Backward compatibility.")]
		public string AdServerCandidateCreativesUrl { get; set; }
		[DataMember, Obsolete("Backward compatibility.")]
		public bool EnableAdServerVastCaching { get; set; }
		[DataMember, Obsolete("Backward compatibility.")]
		public int AdServerVastCachingIntervalSeconds { get; set; }
		[DataMember, Obsolete("Backward compatibility.")]
		public int AdServerVastCachingCount { get; set; }
		[DataMember, Obsolete("Backward compatibility.")]
		public int AdServerCandidateCreativesIntervalSeconds { get; set; }
		[DataMember, Obsolete("Backward compatibility.")]
		public int AdServerVastCachingExpirationSeconds { get; set; }

		[DataMember]
		public Dictionary<string, string> Attributes { get; set; }

	}

}

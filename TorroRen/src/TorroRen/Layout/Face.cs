/*
 * Models a rectangular face of a layout that holds zones keyed by ZoneID, with value equality over
 * its ID, bounds and zones. The constructors add the given zones with Dictionary.Add, so a
 * duplicate ZoneID there throws, while AddZone replaces an existing zone with the same ID.
 */
using System;
using System.Linq;
using System.Collections;
using System.Drawing;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Extensions;

namespace TorroRen.Layout
{
	public class Face : IFace, IEquatable<IFace>
	{
		#region Construct

		public Guid FaceID { get; protected set; }

		public Rectangle Bounds { get; protected set; }

		public IEnumerable<IZone> Zones
		{
			get { return zones.Values; }
		}
		private Dictionary<Guid, IZone> zones = new Dictionary<Guid, IZone>();

		#region Specified Xywh

		internal Face(Guid faceId, int x, int y, int width, int height)
			: this(faceId, new Rectangle(x, y, width, height))
		{
		}

		internal Face(Guid faceId, int x, int y, int width, int height, IEnumerable<IZone> faceZones)
			: this(faceId, new Rectangle(x, y, width, height), faceZones)
		{
		}

		#endregion

		#region Specified Rectangle

		internal Face(Guid faceId, Rectangle bounds)
			: this(faceId, bounds, new List<IZone>())
		{
		}

		internal Face(Guid faceId, Rectangle bounds, IEnumerable<IZone> faceZones)
		{
			FaceID = faceId;
			Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
			faceZones.ForEach(fz => zones.Add(fz.ZoneID, fz));
		}

		#endregion

		#endregion

		internal void AddZone(IZone zone)
		{
			if (zones.ContainsKey(zone.ZoneID) == false)
			{
				zones.Add(zone.ZoneID, zone);
				return;
			}
			zones[zone.ZoneID] = zone;
		}

		#region IEquatable

		public bool Equals(IFace face)
		{
			if (ReferenceEquals(null, face))
				return false;

			if (ReferenceEquals(face, this))
				return true;

			// A subclass instance never equals a base Face holding the same data.
			if (face.GetType() != GetType())
				return false;

			// Zones are compared pairwise in dictionary enumeration order, using each zone's own
			// Equals.
			return (FaceID.Equals(face.FaceID) &&
						(Bounds.Equals(face.Bounds) &&
						(Zones.SequenceEqual(face.Zones))));
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
				return false;

			IFace other = obj as IFace;

			return other != null && Equals(other);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// unchecked lets the fold wrap on overflow. For zone hashes 5 then 7 it gives
				// 17*31+5 = 532, then 532*31+7 = 16499, so the order of the zones changes the
				// hash.
				return FaceID.GetHashCode() ^ Bounds.GetHashCode() ^ Zones.Aggregate(17, (h, z) => h * 31 + z.GetHashCode());
			}
		}

		#endregion
	}
}

/*
 * Holds a rectangle and a set of faces keyed by face ID. Two layouts are equal when they have the
 * same runtime type, the same bounds and faces that compare equal in sequence.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;

namespace TorroRen.Layout
{
	public class Layout : ILayout, IEquatable<ILayout>
	{

		#region Construct

		public Rectangle Bounds { get; private set; }

		#region Specified Xywh

		internal Layout(int x, int y, int width, int height)
			: this(new Rectangle(x, y, width, height))
		{
		}

		#endregion

		#region Specified Rectangle

		public Layout(Rectangle bounds)
		{
			Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		#endregion

		#endregion

		public Dictionary<Guid, IFace> Faces { get; } = new Dictionary<Guid, IFace>();

		public void AddFace(IFace face)
		{
			// Adding a face whose ID is already present replaces the stored face, so each ID maps
			// to at most one face.
			if (Faces.ContainsKey(face.FaceID) == false)
			{
				Faces.Add(face.FaceID, face);
				return;
			}
			Faces[face.FaceID] = face;
		}

		#region IEquatable

		public bool Equals(ILayout layout)
		{
			if (ReferenceEquals(null, layout))
				return false;

			if (ReferenceEquals(layout, this))
				return true;

			// Requires the exact same runtime type, so a subclass never equals its base.
			if (layout.GetType() != GetType())
				return false;

			// Faces are compared pairwise in each dictionary's enumeration order, using each
			// face's own Equals.
			return (Bounds.Equals(layout.Bounds) &&
						(Faces.Values.SequenceEqual(layout.Faces.Values)));
		}

		public override bool Equals(object obj)
		{
			ILayout other = obj as ILayout;

			return other != null && Equals(other);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Equal layouts share bounds and face count, so XOR-ing these keeps the hash
				// consistent with Equals.
				return Bounds.GetHashCode() ^ Faces.Count;
			}
		}

		#endregion
	}
}

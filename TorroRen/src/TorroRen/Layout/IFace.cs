/*
 * Equatable face identified by a Guid, with a bounding rectangle and a set of zones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TorroRen.Layout {
  public interface IFace: IEquatable<IFace> {
    Guid FaceID { get; }
    IEnumerable<IZone> Zones { get; }
    Rectangle Bounds { get; }
  }
}

/*
 * Equatable layout holding faces keyed by Guid, plus an overall bounding rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TorroRen.Layout {
  public interface ILayout: IEquatable<ILayout> {

    Dictionary<Guid, IFace> Faces { get; }
    Rectangle Bounds { get; }
  }
}

/*
 * Disposable source of the current layout that can generate it, save a list of faces and raise
 * OnLayoutChanged.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Layout {
  public interface ILayoutManager: IDisposable {
    event EventHandler<LayoutChangedEventArgs> OnLayoutChanged;

    ILayout GetLayout();
    void GenerateLayout();
    void SaveLayout(IList<IFace> faces);

    IList<IFace> GetFaces();
  }
}

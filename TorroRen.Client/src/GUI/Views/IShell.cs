using System;
using System.Collections.Generic;
using TorroRen.Layout;

namespace TorroRen.GUI.Views
{
    /// <summary>
    /// The player's window: one face per face of the layout.
    /// </summary>
    public interface IShell : IView
    {
        IDictionary<Guid, IFace> Faces { get; }

        bool SupportsMultipleFaces { get; }

        WindowMode CurrentWindowMode { get; set; }

        void SetWindowMode(WindowMode windowMode);

        void SetLayout(ILayout layout);

        void CreateFace(TorroRen.Layout.IFace faceLayout);

        void DestroyFace(IFace face);

        void Start();

        void Stop();
    }
}

using System;

namespace TorroRen.GUI.Views
{
    /// <summary>
    /// A view (shell, face or zone) that its presenter drives: Loaded once it has a display handle,
    /// Started when it starts playing, Stopped when it stops.
    /// </summary>
    public interface IView
    {
        event OnLoadedHandler OnLoaded;

        event OnStartedHandler OnStarted;

        event OnStoppedHandler OnStopped;
    }
}

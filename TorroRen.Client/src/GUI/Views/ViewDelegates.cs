using System;

namespace TorroRen.GUI.Views
{
    public delegate void OnLoadedHandler(object sender, EventArgs e);

    public delegate void OnStartedHandler(object sender, EventArgs e);

    public delegate void OnStoppedHandler(object sender, EventArgs e);

    public delegate void OnExecutionProgressEventHandler(object sender, OnExecutionProgressEventArgs e);

    public delegate void OnExecutionErrorHandler(object sender, OnExecutionErrorEventArgs e);

    public delegate void OnEnteringFullScreenHandler(IZone sender, EventArgs e);

    public delegate void OnExitingFullScreenHandler(IZone sender, EventArgs e);

    /// <summary>
    /// When the first spot queued in a zone is to be displayed, while nothing plays there yet.
    /// </summary>
    public delegate DateTime GetDefaultQueuedSpotDisplayTimeDelegate();
}

using System.Diagnostics;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// A line the mpv or mplayer process wrote to its standard output or error.
    /// </summary>
    internal delegate void OnMpvDataReceivedHandler(object sender, DataReceivedEventArgs e);

    internal delegate void OnMpvErrorReceivedHandler(object sender, DataReceivedEventArgs e);

    internal delegate void OnMPlayerDataReceivedHandler(object sender, DataReceivedEventArgs e);

    internal delegate void OnMPlayerErrorReceivedHandler(object sender, DataReceivedEventArgs e);
}

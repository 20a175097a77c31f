using TorroRen.Common;
using System;

namespace Elnero.Splash.Player.ScreenCommands
{
    /// <summary>
    /// An implementation is set up through Initialize with one screen's settings and then sends
    /// commands. As an IDisposable, its owner must dispose it after use.
    /// </summary>
    public interface IRS232Port : IDisposable
    {
        /// <summary>
        /// Initialize an RS232 port
        /// </summary>
        /// <param name="config">Configuration describing how the RS232 port should be configured to work with a screen. ScreenID and PortName only represent internal information
        /// about the settings. They are not sent to the IRS232Port instance</param>
        void Initialize(ScreenRS232CommandConfiguration config);

        /// <summary>
        /// Send an RS232 command to RS232 port.
        /// </summary>
        /// <param name="command">Command to send.</param>
        void SendCommand(RS232Command command);
    }
}

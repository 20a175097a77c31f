/*
 * Groups a remote server address, its credentials and the Protocol used to reach it.
 */
using Elnero.Playback.Client.Shared.Communication;

namespace Elnero.Playback.Client.Shared.ForwardAndStore.Models
{
    public class FtpServerGroup
    {
        public string ServerUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public Protocol Protocol { get; set; }
    }
}

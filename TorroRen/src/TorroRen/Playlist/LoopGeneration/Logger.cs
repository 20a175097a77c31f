/*
 * Adapts the shared client logger to the loop generator's logging interface by forwarding each
 * Info message unchanged to the wrapped logger.
 */
using Elnero.Playback.Client.Shared.Logging;

namespace TorroRen.Playlist.LoopGeneration
{
    public class Logger : Elnero.Playback.LoopGenerator.Interfaces.ILogger
    {
        private readonly ILogger _logger;

        public Logger(ILogger logger)
        {
            _logger = logger;
        }

        public void Info(string message)
        {
            _logger.Info(message);
        }
    }
}

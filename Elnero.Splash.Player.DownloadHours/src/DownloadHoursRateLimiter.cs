/*
 * Gates downloads by time window. TryProcess ignores the amount, finds the registered
 * DownloadHoursService and defers to its CanDownload, refusing when no such service is registered.
 */
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Mono.Addins;
using TorroRen.ServiceStack;

namespace Elnero.Splash.Player.DownloadHours
{
  [Extension("/TorroRen/Download/RateLimiters")]
  public class DownloadHoursRateLimiter : IRateLimiter
  {
    public DownloadHoursRateLimiter() {}
  
    public bool TryProcess(int amount)
    {
      var downloadHoursService = ServiceManager.Get<DownloadHoursService>();
      if (downloadHoursService == null) return false;

      return downloadHoursService.CanDownload();
    }

    public bool Unlimited { get { return false; } }
  }
}

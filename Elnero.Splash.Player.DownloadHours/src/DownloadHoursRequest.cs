/*
 * Empty request message asking the server for the player's download windows.
 */
using System.Runtime.Serialization;
using TorroRen.Common;

namespace Elnero.Splash.Player.DownloadHours
{
  [DataContract]
  public sealed class DownloadHoursRequest : BasePlayerRequest
  {
  }
}

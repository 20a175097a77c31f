/*
 * Server reply carrying the download windows, which the service stores, treating a null list as
 * empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TorroRen.Common;

namespace Elnero.Splash.Player.DownloadHours
{
  [DataContract]
  public sealed class DownloadHoursResponse : BasePlayerResponse
  {
    [DataMember]
    public List<DownloadTime> DownloadTimes { get; set; }
  }
}

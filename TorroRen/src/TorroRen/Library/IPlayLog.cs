/*
 * One play record: design and time played, plus optional booking, zone and takeover Guids.
 */
using System;

namespace TorroRen.Library {
  public interface IPlayLog {
    Guid DesignID { get; }
    Guid? BookingID { get; }
    DateTime Played { get; }
    Guid? ZoneID { get; }
    Guid? TakeOverID { get; }
  }
}

/*
 * Lists all displays and turns them all off or on together.
 */
using System.Collections.Generic;

namespace TorroRen.Display {
  public interface IDisplayManager {
    IEnumerable<IDisplay> GetAllDisplays();
    void TurnOffAllDisplays();
    void TurnOnAllDisplays();
  }
}

/*
 * A mutable player variable made of a Guid, a name and a string value.
 */
using System;

namespace TorroRen.Player {
  public interface IPlayerVariable {
    Guid PlayerVariableID { get; set; }
    string Name { get; set; }
    string Value { get; set; }
  }
}

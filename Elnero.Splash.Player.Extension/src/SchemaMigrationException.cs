/*
 * Exception SchemaMigrator throws for a too-high installed version or a failed migration step,
 * keeping the cause.
 */
using System;

namespace Elnero.Splash.Player.Extension {
  public class SchemaMigrationException : Exception {
    public SchemaMigrationException() { }
    public SchemaMigrationException(string message) : base(message) { }
    public SchemaMigrationException(string message, Exception innerException) : base(message, innerException) { }
  }
}

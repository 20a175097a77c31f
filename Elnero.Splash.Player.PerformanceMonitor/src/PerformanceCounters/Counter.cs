/*
 * Selects the metric that PerformanceCounterFactory builds a counter for.
 */
namespace Elnero.Splash.Player.PerformanceCounters
{
  public enum Counter
  {
    ProcessorUtilization = 0,

    AvailableMemory = 1
  }
}

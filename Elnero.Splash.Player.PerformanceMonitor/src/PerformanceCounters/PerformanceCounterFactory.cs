/*
 * Maps a Counter value to an implementation: processor load always uses a NetPerformanceCounter,
 * while available memory picks the WMI-based or /proc/meminfo-based counter by detected platform.
 */
using System;
using Hyena;
using CounterType = Elnero.Splash.Player.PerformanceCounters.Counter;

namespace Elnero.Splash.Player.PerformanceCounters
{
  internal static class PerformanceCounterFactory
  {
    public static IPerformanceCounter CreatePerformanceCounter(CounterType counter)
    {
      IPerformanceCounter ret;

      switch (counter)
      {
        case CounterType.ProcessorUtilization:
          ret = new NetPerformanceCounter("Processor", "% Processor Time", "_Total");
          break;

        case CounterType.AvailableMemory:
          if (PlatformDetection.IsWindows)
          {
            ret = new SystemManagement.AvailableMemoryCounter();
          }
          else if (PlatformDetection.IsLinux)
          {
            ret = new Linux.AvailableMemoryCounter();
          }
          else
          {
            // Memory counters exist only for Windows and Linux; any other platform throws here,
            // and so from PerformanceService's field initialiser.
            throw new PlatformNotSupportedException();
          }
          break;

        default:
          throw new NotSupportedException(string.Format("Unsupported counter type [{0}]", counter));
      }

      return ret;
    }
  }
}

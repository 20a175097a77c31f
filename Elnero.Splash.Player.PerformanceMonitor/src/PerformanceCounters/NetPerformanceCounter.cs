/*
 * Wraps System.Diagnostics.PerformanceCounter so a counter that cannot be created becomes
 * unavailable instead of throwing. The constructor builds the counter, takes and discards one
 * reading, and sets Available only if both steps succeed; otherwise it logs and writes an
 * event-log warning. NextValue then returns readings rounded to two places, or -1 when
 * unavailable.
 */
using System.Diagnostics;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.ServiceStack;
using MethodBase = System.Reflection.MethodBase;

namespace Elnero.Splash.Player.PerformanceCounters
{
  internal class NetPerformanceCounter : IPerformanceCounter
  {
    private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private PerformanceCounter counter;

    private bool available = false;
    public bool Available
    {
      get { return available; }
    }

    /// <summary>
    /// A null instance name makes the other constructor use the two-argument PerformanceCounter
    /// constructor.
    /// </summary>
    public NetPerformanceCounter(string categoryName, string counterName)
      : this(categoryName, counterName, null)
    {
    }

    public NetPerformanceCounter(string categoryName, string counterName, string instanceName)
    {
      try
      {
        if (string.IsNullOrEmpty(instanceName))
        {
          counter = new PerformanceCounter(categoryName, counterName);
        }
        else
        {
          counter = new PerformanceCounter(categoryName, counterName, instanceName);
        }

        // this initialises the counter and makes the first readout
        // (which always seems to be 0 in Mono) which we don't need or use
        counter.NextValue();

        // Only reached if construction and the first NextValue both succeeded.
        available = true;
      }
      catch (System.Exception ex)
      {
        // Example: Processor, % Processor Time and _Total give 'Processor|% Processor
        // Time|_Total'.
        string counterId = string.Format("{0}|{1}", categoryName, counterName);

        if (!string.IsNullOrEmpty(instanceName))
        {
          counterId += string.Format("|{0}", instanceName);
        }

        string message = string.Format("Failed to initialise performance counter [{0}]. "
                                       + "Metrics that depend on this counter will not be available.", counterId);

        logger.Warn(message, ex);

        ServiceManager.EventLogService.WriteEntry(PerformanceMonitor.PerformanceService.EventSourceID,
                                                  LogType.Windows,
                                                  Level.Warning,
                                                  message,
                                                  ex);
      }
    }

    public double NextValue()
    {
      if (available)
      {
        return System.Math.Round(counter.NextValue(), 2); // decimal places (default .Net precision)
      }
      else
      {
        return -1;
      }
    }
  }
}

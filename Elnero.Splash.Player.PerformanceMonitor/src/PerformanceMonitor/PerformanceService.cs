/*
 * Samples processor usage and free memory hourly and logs them, adding an event-log warning when a
 * threshold is crossed. Both counters are built by the factory as the service object is
 * constructed, and the constructor registers the event source. Initialise schedules TakeSample on
 * the shared scheduler and Dispose cancels that job. An unavailable counter is skipped without
 * logging.
 */
using System;
using System.Management;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Splash.Player.PerformanceCounters;
using Hardcodet.Scheduling;
using Mono.Addins;
using TorroRen.ServiceStack;
using MethodBase = System.Reflection.MethodBase;

namespace Elnero.Splash.Player.PerformanceMonitor
{
  [Extension("/TorroRen/ServiceManager/Service")]
  public class PerformanceService : IExtensionService
  {
    private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Identifies this service's event-log source; NetPerformanceCounter also writes its
    /// initialisation warnings under it.
    /// </summary>
    internal static readonly Guid EventSourceID = new Guid("0c16f7e0-9528-4c12-83d8-6a3431cf92fb");

    private readonly int warningThresholdCPUPerc = 75; // percentage
    private readonly int warningThresholdRAMPerc = 10; // percentage
    
    private KernelJob sampler = new KernelJob("PerformanceServiceSampler");

    /// <summary>
    /// These initialisers run before the constructor body, so counters are created, and may log
    /// failures, before the event source is registered.
    /// </summary>
    private IPerformanceCounter cpuCounter = PerformanceCounterFactory.CreatePerformanceCounter(Counter.ProcessorUtilization);
    private IPerformanceCounter memCounter = PerformanceCounterFactory.CreatePerformanceCounter(Counter.AvailableMemory);
    
    public PerformanceService()
    {
      ServiceManager.EventLogService.RegisterSource(EventSourceID, ServiceName);
    }

    public void Initialise()
    {
      sampler.Run.Every.Hours(1);
      Scheduling.Scheduler.SubmitJob(sampler, TakeSample);
    }

    public string ServiceName
    {
      get { return "Elnero.Splash.Player.PerformanceMonitor.PerformanceService"; }
    }

    private void TakeSample(KernelJob job)
    {
      if (cpuCounter.Available)
      {
        double cpuUsage = cpuCounter.NextValue();
        string cpuMessage = string.Format("CPU usage is [{0}%]", cpuUsage);

        // Strictly above: 75.0% is logged as information, 75.01% as a warning.
        if (cpuUsage > warningThresholdCPUPerc)
        {
          logger.Warn(cpuMessage);
          ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Information, Level.Warning, cpuMessage);
        }
        else
        {
          logger.Info(cpuMessage);  
        }
      }

      if (memCounter.Available)
      {
        double memFree = memCounter.NextValue();
        string memMessage = string.Format("Free memory is [{0}%]", memFree);

        // At or below: exactly 10% free already counts as low and is warned about.
        if (memFree <= warningThresholdRAMPerc)
        {
          logger.Warn(memMessage);
          ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Information, Level.Warning, memMessage);
        }
        else
        {
          logger.Info(memMessage);  
        }
      }
    }

    #region IDisposable

    public void Dispose()
    {
      // Removes the hourly job so TakeSample stops running once the service is disposed.
      Scheduling.Scheduler.CancelJob(sampler.JobId);
    }

    #endregion
  }
}

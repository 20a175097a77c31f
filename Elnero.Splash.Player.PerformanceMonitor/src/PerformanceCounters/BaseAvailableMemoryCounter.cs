using System;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using MethodBase = System.Reflection.MethodBase;

namespace Elnero.Splash.Player.PerformanceCounters
{
  internal abstract class BaseAvailableMemoryCounter : IPerformanceCounter
  {
    protected static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    
    protected bool available = false;
    public bool Available
    {
      get { return available; }
    }

    // decimal places (default .Net precision)
    private readonly int precision = 2;

    // this is the value of the physical memory
    // installed in Kb and we need it to calculate
    // the percentage of free memory
    protected double totalCapacityKb = -1;

    public BaseAvailableMemoryCounter()
    {
      totalCapacityKb = GetPhysicalMemoryKb();
    }

    public double NextValue()
    {
      if (Available)
      {
        return Math.Round((GetAvailableMemoryKb() / totalCapacityKb) * 100, precision);
      }
      else
      {
        return -1;
      }
    }

    protected abstract double GetPhysicalMemoryKb();
    protected abstract double GetAvailableMemoryKb();
  }
}

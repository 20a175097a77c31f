/*
 * Computes free memory on Windows from two sources. Installed memory is the sum of every
 * Win32_PhysicalMemory module's Capacity, read once in the base constructor; free memory comes
 * from the Memory/Available MBytes counter on each sample. The counter is enabled only if both
 * sources worked.
 */
using System;
using System.Management;
using PerfCounter = System.Diagnostics.PerformanceCounter;
using MethodBase = System.Reflection.MethodBase;

namespace Elnero.Splash.Player.PerformanceCounters.SystemManagement
{
  internal class AvailableMemoryCounter : BaseAvailableMemoryCounter
  {
    private NetPerformanceCounter availableMemoryCounter;

    public AvailableMemoryCounter()
    {
      availableMemoryCounter = new NetPerformanceCounter("Memory", "Available MBytes");

      // initialise this part at the end
      // (after its dependants have been initialised)
      available = availableMemoryCounter.Available && (totalCapacityKb > -1);
    }

    protected override double GetPhysicalMemoryKb()
    {
      double ret = -1;

      try
      {
        using (var mos = new ManagementObjectSearcher(new ObjectQuery("select * from Win32_PhysicalMemory")))
        {
          foreach (ManagementObject mo in mos.Get())
          {
            // ret starts at -1, so finding no modules keeps the not-read value instead of
            // reporting 0.
            if (ret < 0) ret = 0;
            // Example: two modules of 8589934592 bytes sum to 17179869184, which becomes 16777216
            // Kb.
            ret += Convert.ToDouble(mo.GetPropertyValue("Capacity"));
          }
        }

        // convert memory value from bytes to Kb
        if (ret >= 0) ret /= 1024;
      }
      catch (Exception ex)
      {
        logger.Debug("Error reading physical memory with WMI", ex);
      }

      return ret;
    }

    protected override double GetAvailableMemoryKb()
    {
      // Example: 2048 MB becomes 2097152 Kb, which the base class turns into 12.5% of 16777216 Kb.
      if (availableMemoryCounter.Available)
      {
        // convert memory value from Mbytes to Kb
        return availableMemoryCounter.NextValue() * 1024;
      }
      else
      {
        return -1;
      }
    }
  }
}

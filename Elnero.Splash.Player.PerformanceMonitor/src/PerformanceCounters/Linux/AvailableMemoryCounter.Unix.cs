/*
 * Reads Linux memory figures from /proc/meminfo for BaseAvailableMemoryCounter's percentage
 * calculation. The base constructor reads MemTotal through GetPhysicalMemoryKb, then this
 * constructor enables the counter only if that read worked. Each sample rereads the file and
 * counts MemFree plus Buffers plus Cached as available memory, logging any read or parse error as
 * a warning.
 */
using System;
using System.IO;
using MethodBase = System.Reflection.MethodBase;

namespace Elnero.Splash.Player.PerformanceCounters.Linux
{
  internal class AvailableMemoryCounter : BaseAvailableMemoryCounter
  {
    /// <summary>
    /// These are field initialisers, so C# sets them before the base constructor calls
    /// GetPhysicalMemoryKb, which needs cMemTotalToken.
    /// </summary>
    private readonly string cMemTotalToken = "MemTotal:";
    private readonly string cMemFreeToken = "MemFree:";
    private readonly string cMemBuffersToken = "Buffers:";
    private readonly string cMemCachedToken = "Cached:";

    public AvailableMemoryCounter()
    {
      // The base constructor has already run GetPhysicalMemoryKb, which leaves -1 unless a
      // MemTotal line parsed.
      available = (totalCapacityKb > -1);
    }

    protected override double GetPhysicalMemoryKb()
    {
      double ret = -1;

      try
      {
        using (StreamReader sr = File.OpenText("/proc/meminfo"))
        {
          string line;

          while ((line = sr.ReadLine()) != null)
          {
            if (line.StartsWith(cMemTotalToken))
            {
              ret = ParseMemInfoValueByToken(line, cMemTotalToken);
              break;
            }
          }
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Error reading physical memory from /proc/meminfo", ex);
      }

      return ret;
    }

    protected override double GetAvailableMemoryKb()
    {
      double memFree = -1;
      double memBuffers = -1;
      double memCached = -1;

      try
      {
        using (StreamReader sr = File.OpenText("/proc/meminfo"))
        {
          string line;

          while ((line = sr.ReadLine()) != null)
          {
            if (line.StartsWith(cMemFreeToken))
            {
              memFree = ParseMemInfoValueByToken(line, cMemFreeToken);
            }

            if (line.StartsWith(cMemBuffersToken))
            {
              memBuffers = ParseMemInfoValueByToken(line, cMemBuffersToken);
            }

            if (line.StartsWith(cMemCachedToken))
            {
              memCached = ParseMemInfoValueByToken(line, cMemCachedToken);
              // Reading stops at the Cached line, so MemFree and Buffers are only captured when
              // they appear before it.
              break;
            }
          }
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Error reading memory statistics from /proc/meminfo", ex);
      }

      return (memFree + memBuffers + memCached);
    }

    /// <summary>
    /// Example: 'MemTotal:   8048576 kB' loses its token and 'kB', leaving '   8048576 ', which
    /// double.Parse reads as 8048576 despite the spaces; without 'kB', Remove throws and the
    /// caller's catch handles it.
    /// </summary>
    private double ParseMemInfoValueByToken(string line, string token)
    {
      // remove token (e.g. 'MemTotal:')
      line = line.Remove(0, token.Length);

      // remove units (e.g. 'kB')
      line = line.Remove(line.IndexOf("kB"), 2);

      return double.Parse(line);
    }
  }
}

/*
 * Shared contract; the shown implementations return -1 from NextValue when Available is false.
 */
namespace Elnero.Splash.Player.PerformanceCounters
{
  internal interface IPerformanceCounter
  {
    bool Available {get;}
    double NextValue();
  }
}

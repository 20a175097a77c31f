/*
 * Entry point. Reads the player's log directory from the app settings and prints three kinds of
 * events to the console. It then starts each monitor and the kill action, and finally tails the
 * player log on the main thread for good.
 */
using System;
using System.Configuration;
using System.IO;
using Elnero.Splash.Player.Watchdog.Actions;
using Elnero.Splash.Player.Watchdog.Events;
using Elnero.Splash.Player.Watchdog.Monitors;

namespace Elnero.Splash.Player.Watchdog
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A relative directory is taken from the watchdog's own directory, which it shares with the player.
            var logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationManager.AppSettings["PlayerLogDirectory"]);

            // The timeout is printed as the raw setting string; it is not parsed here.
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} Watching [{1}], player timeout [{2}]s", DateTime.Now,
                Path.Combine(logDirectory, PlayerLogTailer.LogFileName), ConfigurationManager.AppSettings["PlayerTimeoutInSeconds"]);

            EventAggregator.GetEvent<PlayerStarted>().Subscribe(p =>
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} Player [{1}] started", p.Timestamp, p.Version));
            EventAggregator.GetEvent<OperatingHoursChanged>().Subscribe(p =>
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} Operating times {1}", p.Timestamp, p.OperatingTimesString));
            EventAggregator.GetEvent<PlayoutFrozen>().Subscribe(p =>
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} Playout frozen, last design played at [{1}]", p.Timestamp, p.LastPlayout.ToLocalTime()));

            // KillPlayerAction implements IMonitor, so it is started together with the monitors.
            var monitors = new IMonitor[]
            {
                new PlayerStartedMonitor(),
                new CheckInScheduledMonitor(),
                new OperatingHoursChangedMonitor(),
                new DesignPlayedMonitor(),
                new PlayoutFrozenMonitor(),
                new KillPlayerAction()
            };
            // Every monitor must be started before Run, which never returns; a subscription made
            // after it would never happen.
            foreach (var monitor in monitors)
            {
                monitor.Start();
            }

            new PlayerLogTailer(logDirectory).Run();
        }
    }
}

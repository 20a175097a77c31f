/*
 * Runs RS232 commands one at a time on a single background thread, in the order they were queued.
 * Callers enqueue a face ID and command ID; the thread looks up that face's configuration and
 * command, reuses or creates one port object per port name, and sends synchronously, so a slow
 * screen delays every later command. UpdateConfigs swaps the configurations and disposes ports no
 * longer named, and Dispose stops the loop. queueLock guards the queue; configLock guards configs,
 * portsByName and the running check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;
using System.Reflection;
using System.Threading;
using TorroRen.ServiceStack;
using TorroRen.EventLog;

namespace Elnero.Splash.Player.ScreenCommands
{
    internal class RS232CommandQueue : IDisposable
    {
        /// <summary>
        /// A pending request; its configuration and command are resolved only when it is dequeued,
        /// so a configuration change made before then takes effect.
        /// </summary>
        class QueuedCommand
        {
            public Guid CommandID;
            public Guid FaceID;
        }

        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Thread RS232CommandsProcessingThread;
        private bool isDisposed = false;
        private object queueLock = new object();
        private object configLock = new object();
        private Dictionary<string, IRS232Port> portsByName = new Dictionary<string, IRS232Port>();
        private Dictionary<Guid, ScreenRS232CommandConfiguration> configs = new Dictionary<Guid, ScreenRS232CommandConfiguration>();
        private Queue<QueuedCommand> commandQueue = new Queue<QueuedCommand>();
        private AutoResetEvent signal = new AutoResetEvent(false);
        /// <summary>
        /// Read by the worker thread without a lock in its loop conditions; volatile makes the
        /// cleared value visible there.
        /// </summary>
        private volatile bool running = true;

        internal RS232CommandQueue()
        {
            RS232CommandsProcessingThread = new Thread(RunCommands);
            RS232CommandsProcessingThread.IsBackground = true;
            RS232CommandsProcessingThread.Name = "RS232 command thread";
            RS232CommandsProcessingThread.Start();
        }

        /// <summary>
        /// Skips a pair already waiting in the queue, so a command requested again before it runs
        /// is executed once; the signal is set in both cases.
        /// </summary>
        internal void Queue(Guid faceID, Guid commandID)
        {
            QueuedCommand queueableCommand = new QueuedCommand { CommandID = commandID, FaceID = faceID };
            lock (queueLock)
            {
                if (commandQueue.Any(item => item.FaceID == queueableCommand.FaceID && item.CommandID == commandID) == false)
                {
                    commandQueue.Enqueue(queueableCommand);
                }
                else
                {
                    logger.InfoFormat("Trying queuing command for execution which was already queued. RS232 port may be too busy for the specified interval, or the timeouts value. Command ID : {0}", commandID);
                }
            }
            signal.Set();
        }

        /// <summary>
        /// Ignored once disposed. ToDictionary throws on two configurations with the same FaceID,
        /// leaving the previous dictionary in place. Ports whose name still appears are kept, and
        /// their Initialize call decides whether to reopen.
        /// </summary>
        internal void UpdateConfigs(IList<ScreenRS232CommandConfiguration> configurations)
        {
            lock (configLock)
            {
                if (!running)
                    return;
                configs = configurations.ToDictionary(x => x.FaceID);
                List<string> portNames = configs.Select(config => config.Value.PortName).ToList();
                // ToList copies the matches so entries can be removed from portsByName while
                // iterating.
                foreach (KeyValuePair<string, IRS232Port> existing in portsByName.Where(p => !portNames.Contains(p.Key)).ToList())
                {
                    existing.Value.Dispose();
                    portsByName.Remove(existing.Key);
                }
            }
        }

        /// <summary>
        /// Each pass dequeues one request, resolves it under configLock and sends it outside the
        /// lock, so Queue and UpdateConfigs are not blocked during a send.
        /// </summary>
        private void RunCommands()
        {
            if (isDisposed)
                throw new ObjectDisposedException("RS232CommandQueue");
            QueuedCommand queuedCommand = null;
            ScreenRS232CommandConfiguration config = null;
            IRS232Port port = null;
            RS232Command command = null;
            do
            {
                try
                {
                    // The queue is checked before waiting, so a single Set after several Queue
                    // calls still drains all of them, one per pass.
                    while (queuedCommand == null && running)
                    {
                        lock (queueLock)
                        {
                            if (commandQueue.Any())
                            {
                                queuedCommand = commandQueue.Dequeue();
                            }
                        }
                        if (queuedCommand == null)
                            signal.WaitOne();
                    }
                    lock (configLock)
                    {
                        // Dispose clears running before taking configLock, so a wake-up after
                        // disposal leaves here instead of using disposed ports.
                        if (!running)
                            break;
                        // An unknown face or command ID leaves the port null, and the request is
                        // dropped.
                        if (configs.TryGetValue(queuedCommand.FaceID, out config))
                        {
                            command = config.Commands.Where(c => c.RS232CommandID == queuedCommand.CommandID).FirstOrDefault();
                            if (command != null)
                            {
                                // Faces that name the same port share one port object and
                                // therefore one open serial port.
                                if (!portsByName.TryGetValue(config.PortName, out port))
                                {
                                    port = new DotNetRS232Port();
                                    portsByName.Add(config.PortName, port);
                                }
                            }
                        }
                    }
                    if (((object)config != null && (object)command != null) || (port != null))
                    {
                        try
                        {
                            // Runs without configLock, so UpdateConfigs or Dispose can dispose
                            // this port mid-send; that surfaces as ObjectDisposedException, logged
                            // separately as possibly normal.
                            port.Initialize(config);
                            port.SendCommand(command);
                        }
                        catch (ObjectDisposedException ex)
                        {
                            string logMessage = string.Format("Closed port when sending RS232 command {0}, port : {1}. This can be normal if the application was shutting down or if a screen command configuration does not include this port. Command id: {2}. Related face ID: {3}",
                                                              command.Name,
                                                              config.PortName,
                                                              command.RS232CommandID,
                                                              config.FaceID);
                            logger.Info(logMessage, ex);
                            ServiceManager.Get<EventLogService>().WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, logMessage, ex);
                        }
                        catch (Exception ex)
                        {
                            string logMessage = string.Format("Error sending RS232 command {0}, port : {1}. Command id: {2}. Related face : {3}",
                                                              command.Name,
                                                              config.PortName,
                                                              command.RS232CommandID,
                                                              config.FaceID);
                            logger.Warn(logMessage, ex);
                            ServiceManager.Get<EventLogService>().WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, logMessage, ex);
                        }
                    }
                    // Clearing all four locals makes the next pass wait for a new request instead
                    // of resending this one.
                    queuedCommand = null;
                    config = null;
                    command = null;
                    port = null;
                }
                catch (ObjectDisposedException ex)
                {
                    logger.Warn("A component of the RS232 command queue was shut down. This is expected during shutdown", ex);
                    queuedCommand = null;
                }
                catch (Exception ex)
                {
                    logger.Error("Error in the RS232 command thread", ex);
                    queuedCommand = null;
                    ServiceManager.Get<EventLogService>().WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, "Error in the RS232 command thread.", ex);
                }
            } while (running);
        }

        /// <summary>
        /// Clears running first so the thread stops after its current command, wakes it in case it
        /// is waiting, then disposes every port under configLock. The finalizer path only marks the
        /// instance disposed.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposed)
                return;
            running = false;
            if (isDisposing)
            {
                signal.Set();
                lock (configLock)
                {
                    foreach (var existing in portsByName)
                    {
                        existing.Value.Dispose();
                    }
                    portsByName.Clear();
                }
                signal.Close();
                signal = null;
            }
            isDisposed = true;
        }

        public void Dispose()
        {
            if (isDisposed)
                return;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RS232CommandQueue()
        {
            Dispose(false);
        }
    }
}

using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Agatha.Common;
using System.Reflection;
using TorroRen.Common;
using Elnero.Playback.Client.Shared.Kernel;
using Hardcodet.Scheduling;
using System.IO;

namespace TorroRen.ServiceStack
{
	public static class Application
	{
		public delegate bool ShutdownRequestHandler();		
		
		private static readonly Stack<Client> RunningClients = new Stack<Client>();
		private static readonly Guid EventSourceID = new Guid("3142ae1d-7033-411c-8805-11f55f81cb45");
		private static bool _shuttingDown = false;

		public static Version APIVersion { get { return Assembly.GetExecutingAssembly().GetName().Version; } }		
		
		/// <summary>
		/// Occurs when a clent starts
		/// </summary>
		public static event Action<Client> ClientStarted
		{
			add
			{
			    lock (RunningClients) {
					foreach (var client in RunningClients)
					{
						if (client.IsStarted)
						{
							value(client);
						}
					}
				}

				clientStarted += value;
			}
            remove { clientStarted -= value; }
		}
		private static event Action<Client> clientStarted;
		
        /// <summary>
		/// Occurs when a clent starts
		/// </summary>
		internal static event Action<Client> ClientStartedInternal
		{
            add { clientStartedInternal += value; }
            remove { clientStartedInternal -= value; }
		}
		private static event Action<Client> clientStartedInternal;

	    /// <summary>
		/// Gets the active client.
		/// </summary>
		public static Client ActiveClient
		{
		    get
		    {
		        lock (RunningClients)
		        {
		            return RunningClients.Peek();
		        }
		    }
		}
			
		/// <summary>
		/// Occurs when the application is attempting to shutdown
		/// </summary>
		public static event ShutdownRequestHandler ShutdownRequested;

		public static bool ShuttingDown { get { return _shuttingDown; } }			
		
		/// <summary>
		/// Occurs when a client is added to the stack
		/// </summary>
		public static event Action<Client> ClientAdded;
		
		public static void Initialise(Type containerType)
		{
			//This will initialise agatha with our command handlers.
			new ClientConfiguration(typeof(BaseTorroRenRequest).Assembly, containerType).Initialize();

			//Setup the default services. Datastore, EventLog, etc
			ServiceManager.DefaultInitialise();			
		}
		
		/// <summary>
		/// Starts the services, registers the event source before any entry is written under it,
		/// schedules the daily uptime entry and logs how this run began.
		/// </summary>
		public static void Run()
		{
			ServiceManager.Run();
		    ServiceManager.EventLogService.RegisterSource(EventSourceID, "Application");
            
            //Track the application uptime every day. This is useful for trending.
            KernelJob uptimeTracker = new KernelJob("ApplicationUptimeLogger");

            // The first uptime entry is written one day after Run, then once a day.
            uptimeTracker.Run.Every.Days(1).From(DateTime.Now.AddDays(1));

            Scheduling.Scheduler.SubmitJob(uptimeTracker, j =>
            {
                // Measured from the time ApplicationContext was first used, not from process
                // start; the cast truncates, so 90061.7 s is logged as 90061.
                var uptime = DateTime.Now.Subtract(ApplicationContext.Started).TotalSeconds;
                ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Application, Level.Information, string.Format("Application uptime is [{0}]s", (int)uptime));
            });
            
            if (ApplicationContext.RestartedAfterCrash)
            {
                var exeName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
                ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Application, Level.Warning, string.Format("[{0}] restarted in response to an unexpected error", exeName));
            }
            else
            {
                ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Application, Level.Information, "Application entered the running state");
            }
		}

		public static void Restart()
		{
			ShutdownInternal(TorroRen.Bootstrapper.ExitStatus.Restart);
		}
			
		public static void Shutdown()
		{
			ShutdownInternal(TorroRen.Bootstrapper.ExitStatus.Success);
		}
		
		/// <summary>
		/// ShuttingDown is true only while this method runs and is reset whether or not the
		/// handlers agreed.
		/// </summary>
		private static void ShutdownInternal(TorroRen.Bootstrapper.ExitStatus status)
		{
			_shuttingDown = true;

			//Clean up the service manager
			if (ServiceManager.EventLogService != null)
			{
				ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Application, Level.Information, string.Format("Application shutting down [{0}]", status));
			}
			
			//If this returns true we are all ok to shutdown
			if (OnShutdownRequest())
			{
				// The jobs stop only once every handler has agreed, so a veto leaves them running.
				Scheduling.Scheduler.Dispose();
				//This will indiciate the way in which we wish to shutdown.
				//Looked at by TorroRen.Client which hosts this executable
				System.Environment.ExitCode = (int)status;
				// ExitCode is set before disposal, so the host sees the requested status even if
				// disposal throws.
				Dispose();
			}
			_shuttingDown = false;
		}
		
		public static void PushClient(Client client)
		{
			lock (RunningClients)
			{
				RunningClients.Push(client);
				// Lets Application report the client once it starts.
				client.Started += RaiseOnClientStarted;
			}			
			
			// Raised after the lock is released.
			if (ClientAdded != null)
			{
				ClientAdded(client);
			}
		}
		
		/// <summary>
		/// Like ActiveClient, this throws InvalidOperationException when the stack is empty.
		/// </summary>
		public static Client PopClient()
		{
			lock (RunningClients)
			{
				return RunningClients.Pop();
			}
		}
		
		/// <summary>
		/// Detaches itself, so one client is reported at most once through its Started event.
		/// Internal listeners are called before public ones.
		/// </summary>
		private static void RaiseOnClientStarted(Client client)
		{
			client.Started -= RaiseOnClientStarted;

            if (clientStartedInternal != null)
            {
                clientStartedInternal(client);
            }
            
			if (clientStarted != null)
			{
				clientStarted(client);
			}
		}
		
		private static void Dispose()
		{
			//Dispose of our service manager and stacked clients.
			ServiceManager.Shutdown();
			lock (RunningClients)
			{
				while (RunningClients.Count > 0)
				{
					// Clients are disposed newest first, after the service manager has shut down.
					RunningClients.Pop().Dispose();
				}
			}
		}
		
		/// <summary>
		/// Returns true when nobody is subscribed. The first handler that returns false stops the
		/// loop, and the later handlers are not asked.
		/// </summary>
		private static bool OnShutdownRequest()
		{
			if (ShutdownRequested != null)
			{
				//Iterate through the delegates and ask each of them to shut down.
			    foreach (ShutdownRequestHandler handler in ShutdownRequested.GetInvocationList())
			    {
			        if (!handler())
			        {
			            return false;
			        }
			    }
			}
			
			return true;
		}
	}
}

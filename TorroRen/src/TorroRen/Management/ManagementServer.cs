/*
 * Takes text commands from the loopback TCP server base and returns JSON replies. A request is
 * split on semicolons: the first field names the command and the rest are its arguments.
 * Registered handlers get the first chance to claim a command. If none does, a built-in switch
 * handles shutdown, restart, diagnostic queries, takeover, interrupt, layout, last play time and
 * check-ins. Every reply is a ManagementRequestStatus serialized with enums as camel-case text.
 * Takeover, interrupt and layout only raise events, so their effect depends on the subscribers
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Elnero.Playback.Client.Shared.Logging;
using Hardcodet.Scheduling;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TorroRen.Network;
using TorroRen.ServiceStack;

namespace TorroRen.Management
{
	/// <summary>
	/// Reply sent to every management client: Status, plus Details holding a message string, a
	/// number as text, a round-trip timestamp or a whole info object, depending on the command.
	/// Details stays null for unknown commands.
	/// </summary>
	public class ManagementRequestStatus
	{
		public enum RequestStatus
		{
			/// <summary>
			/// With the shared serializer settings these go out as camel-case text ("success",
			/// "error") rather than 0 and 1, so renaming a member changes what clients receive.
			/// </summary>
			Success = 0,
			Error = 1
		}

		public RequestStatus Status { get; set; }

		public object Details { get; set; }
	}

	internal class ManagementServer : TcpServer
	{
		/// <summary>
		/// Raised by the interrupt command with the case-insensitively parsed state and the
		/// optional third field (empty when absent); with no subscriber the command replies that it
		/// is not registered.
		/// </summary>
		public event Action<InterruptState, string> OnInterruptCommand;
		/// <summary>
		/// Raised by takeover;start;path with InterruptState.Override and by takeover;stop;path
		/// with InterruptState.Regular; the path field is passed on unchanged.
		/// </summary>
		public event Action<InterruptState, string> OnTakeOverEventCommand;
		/// <summary>
		/// Raised by the layout command with layout index (0 or 1), transition flag (0 or 1) and
		/// transition duration in milliseconds (0 or more), only after all three pass validation.
		/// </summary>
		public event Action<int, int, int> OnLayoutChange;

		private readonly IList<IManagementCommandHandler> _handlers;

		public ManagementServer(IList<IManagementCommandHandler> handlers)
		{
			// A null list becomes an empty array, so ProcessRequest can loop over handlers without
			// a null check and fall straight through to the built-in commands.
			_handlers = handlers ?? new IManagementCommandHandler[] { };
		}

		protected override string ProcessRequest(string request)
		{
			// Only the request as a whole is trimmed, so a trailing line ending no longer spoils
			// the last field, while spaces around inner semicolons stay inside the fields.
			string[] split = request.Trim().Split(';');

			if (split.Length == 0) return string.Empty;

			// Matched below in lower case, but handlers receive it unchanged along with the whole
			// split array, field zero included.
			string command = split[0];

			ManagementRequestStatus requestStatus;

			// Handlers are asked in list order and the first that returns true decides the reply;
			// its status is serialized as given and the built-in switch is skipped, so a handler
			// can take over a built-in name such as info.
			foreach (var handler in _handlers)
			{
				if (handler.Handle(command, split, out requestStatus))
				{
					return
						JsonConvert.SerializeObject(requestStatus, JsonSerializerSettings);
				}
			}

			// Status starts as Success and only a bad interrupt state turns it into Error; every
			// other path, including unknown commands and ignored takeover or layout requests,
			// reports Success.
			requestStatus = new ManagementRequestStatus { Status = ManagementRequestStatus.RequestStatus.Success };

			switch (command.ToLower())
			{
				case "shutdown":
					Logger.Info("Shutdown command received. Processing Shutdown request.");
					requestStatus.Details = "Shutdown command processed";

					// Queued on the thread pool so this method returns and the reply can be
					// written without waiting for the shutdown to run.
					ThreadPool.QueueUserWorkItem(ts =>
					{
						Application.Shutdown();
					});

					break;
				case "restart":
					Logger.Info("Restart command received. Processing Restart request.");
					requestStatus.Details = "Restart command processed";

					// Queued for the same reason as shutdown; the reply and the restart then
					// proceed in parallel.
					ThreadPool.QueueUserWorkItem(ts =>
					{
						Application.Restart();
					});

					break;
				case "info":
					Logger.Info("Info command received. Processing info request.");
					// Details becomes one line of text; string.Format uses the current culture, so
					// the check-in time's format follows the machine's settings.
					requestStatus.Details =
						string.Format("HardwareKey : {0}, MAC: {1}, LastCheckInUtc: {2}",
							ServiceManager.PlayerService.HardwareKey,
							ServiceManager.PlayerService.PrimaryMACAddress,
							ServiceManager.NetworkService.LastCheckInUtcTime);
					break;
				case "playerinfo":
					Logger.Info("'playerinfo' command received. Processing request.");
					// Unlike info, these return objects, which the serializer writes as nested
					// JSON inside Details.
					requestStatus.Details = GetPlayerInfo();
					break;
				case "networkinfo":
					Logger.Info("'networkinfo' command received. Processing request.");
					requestStatus.Details = GetNetworkInfo();
					break;
				case "takeover":
					// Needs command, action and path: with fewer than three fields, or an action
					// other than start or stop (compared in lower case), no event is raised and
					// the reply is a plain Success.
					if (split.Length > 2)
					{
						var takeOverAction = split[1];
						var takeOverAssetPath = split[2];
						if (takeOverAction.ToLower() == "start")
						{
							OnTakeOverEventCommand.Invoke(InterruptState.Override, takeOverAssetPath);
						}
						else if (takeOverAction.ToLower() == "stop")
						{
							OnTakeOverEventCommand.Invoke(InterruptState.Regular, takeOverAssetPath);
						}
					}
					break;
				case "interrupt":
					// Example: interrupt;Override;spot1 parses to InterruptState.Override with
					// lastInterrupt "spot1"; a missing state leaves the empty string, which fails
					// to parse like any unknown name and ends in an Error reply with no event.
					if (OnInterruptCommand != null)
					{
						string interruptState = string.Empty;
						string lastInterrupt = string.Empty;

						if (split.Length > 1)
							interruptState = split[1];

						if (split.Length > 2)
							lastInterrupt = split[2];

						InterruptState state;
						if (!Enum.TryParse(interruptState, true, out state))
						{
							requestStatus.Status = ManagementRequestStatus.RequestStatus.Error;
							requestStatus.Details = "Unknown interrupt state";
							break;
						}
						
						requestStatus.Details = "Executing OnZoneCommand";
						OnInterruptCommand.Invoke(state, lastInterrupt);
						break;
					}

					// Reached only when nobody subscribes to OnInterruptCommand; the status stays
					// Success.
					requestStatus.Details = "Zone Command not registered";
					Logger.Warn("Interrupt command received but Zone Command not registered.");
					break;
				case "uptime":
					Logger.Info("Uptime command received. Processing Uptime request.");
					// Seconds since start as invariant-culture text, so the decimal separator is
					// always a dot, e.g. "90.25".
					requestStatus.Details =
						(DateTime.Now.Subtract(ApplicationContext.Started).TotalSeconds)
						.ToString(CultureInfo.InvariantCulture);
					break;
				case "lastplaytime":
					var lastPlayCommand = "";
					Logger.Info("Lastplay command received. Processing Lastplay request.");
					// Only the values of this dictionary are read here; the keys play no part in
					// the reply.
					var lastPlayDates =
						ServiceManager.LibraryService.GetLastPlayTimes();

					if (split.Length > 1)
					{
						lastPlayCommand = split[1];
					}

				    // With no recorded plays, Min or Max would throw on an empty sequence, so the
				    // application start time in round-trip "o" format stands in.
				    if (lastPlayDates.Count == 0)
				    {
				        requestStatus.Details = ApplicationContext.Started.ToString("o");
				        break;
				    }

				    // The option field is compared in lower case; min, max and all are recognised,
				    // and a missing or other option falls back to min.
				    switch (lastPlayCommand.ToLower())
				    {
				        case "min":
				            requestStatus.Details = lastPlayDates.Values.Min().ToString("o");
				            break;
				        case "max":
				            requestStatus.Details = lastPlayDates.Values.Max().ToString("o");
				            break;
				        case "all":
				            // Every value in dictionary enumeration order, each in round-trip
				            // format, joined by "|".
				            var allLastPlayTimes = String.Join("|", ServiceManager.LibraryService.GetLastPlayTimes().Values.Select(x => x.ToString("o")).ToArray());
				            Logger.Info("Lastplays command received. Processing Lastplays request.");
				            requestStatus.Details = allLastPlayTimes;
				            break;
				        default:
				            requestStatus.Details = lastPlayDates.Values.Min().ToString("o");
				            break;
				    }
				    break;
				case "layout":
					if (OnLayoutChange != null)
					{
						// Defaults for layout index, transition flag and duration in milliseconds;
						// fields one to three overwrite them in order and any further fields are
						// ignored. Example: layout;1 gives (1, 0, 1000) and layout;1;1;500 gives
						// (1, 1, 500).
						var args = new[] { "0", "0", "1000" };

						// i stops at args.Length, so a request with more than three arguments
						// cannot index past the array.
						for (int i = 1; i < split.Length && i <= args.Length; i++)
							args[i - 1] = split[i];

						int layoutIndex;

						if (
							int.TryParse(args[0], out layoutIndex)
							&& (layoutIndex == 0 || layoutIndex == 1)
							)
						{
							int transitionIndex;

							if (
								int.TryParse(args[1], out transitionIndex)
								
								&& (transitionIndex == 0 || transitionIndex == 1)

								)
							{
								int duration;

								if (int.TryParse(args[2], out duration)
									&& duration >= 0)
								{
									requestStatus.Details = "Executing OnLayoutChange";
									OnLayoutChange.Invoke(layoutIndex, transitionIndex, duration);
									// This break leaves the switch and skips the warning below;
									// every failed check falls through to that warning and a plain
									// Success reply with no Details.
									break;
								}
							}
						}
					}
					else
					{
						// Reached when nobody subscribes to OnLayoutChange; the status stays
						// Success.
						requestStatus.Details = "Zone Command not registered";
						Logger.Warn("Interrupt command received but Zone Command not registered.");
						break;
					}

					Logger.Warn(
						"LayoutChange command received but this layout number is unknown. Only layout;0 (normal) and layout;1 (alternate) are supported. Additional parameters can be added: 0(disable transitions) or 1(enable transition) & duration of transition (in milliseconds)");
					break;
				case "checkin":
					var cloudExtenderCheckInHandler = new PlayerCheckInHandler(Elnero.Playback.Client.Shared.Kernel.Scheduling.Scheduler);
					// Blank fields are dropped and the rest trimmed before Skip(1). The command
					// field itself reads checkin and is never blank, so Skip(1) always removes
					// exactly that field. Example: checkin; a ;;b yields [a, b].
					var checkIns = split.Where(s => !string.IsNullOrEmpty(s) && s.Trim().Length > 0).Select(s => s.Trim()).Skip(1).ToArray();

					// With no names left, every check-in is run; otherwise only the named ones are
					// passed on.
					if (checkIns.Length == 0)
					{
						Logger.Info("Executing all checkins...");
						cloudExtenderCheckInHandler.executeAllCheckIns();
					}
					else
					{
						cloudExtenderCheckInHandler.executeEachCheckIn(checkIns);
					}
					break;
				default:
					// Unknown names are only logged; the reply is still Success with no Details.
					Logger.InfoFormat("unknown command received: {0}. Ignoring request.", command.ToLower());
					break;
			}

			// Built-in results use the same serializer settings as handler results, so both have
			// the same JSON shape.
			return
				JsonConvert.SerializeObject(requestStatus, JsonSerializerSettings);
		}

		private static PlayerMonitoringInfo GetPlayerInfo()
		{
			// Times are UTC: the clock is read as UtcNow and the start time is converted with
			// ToUniversalTime.
			return new PlayerMonitoringInfo
			{
				LocalUtcTime = DateTime.UtcNow,
				Version = Application.APIVersion.ToString(),
				HardwareKey = ServiceManager.PlayerService.HardwareKey,
				PrimaryMACAddress = ServiceManager.PlayerService.PrimaryMACAddress,
				StartedSinceUtcTime = ApplicationContext.Started.ToUniversalTime()
			};
		}

		private static NetworkMonitoringInfo GetNetworkInfo()
		{
			// Both download queues are projected into lists at call time, so the reply is a
			// snapshot holding only file name and file type text per entry.
			return new NetworkMonitoringInfo
			{
				LastPlayoutCheckInUtcTime = ServiceManager.NetworkService.LastCheckInUtcTime,
				LastEmergencyMessageCheckIUtcTime = ServiceManager.Get<global::Player.Core.Services.EmergencyMessage.EmergencyMessageService>().LastEmergencyMessageCheckInUtcTime,
				LastForwardAndStoreRefreshUtcTime = ServiceManager.ForwardAndStoreService.LastForwardAndStoreRefreshUtcTime,
				DownloadQueue =
					ServiceManager.DownloadService.GetDownloadQueueInfo().Select(
						x => new FileDownloadMonitoringInfo { FileName = x.Urn, Type = x.FileType.ToString() })
						.ToList(),
				RetryDownloadQueue =
					ServiceManager.DownloadService.GetRetryDownloadQueueInfo().Select(
						x => new FileDownloadMonitoringInfo { FileName = x.Urn, Type = x.FileType.ToString() })
						.ToList()
			};
		}

		/// <summary>
		/// StringEnumConverter with camel-case text writes enums such as RequestStatus as strings;
		/// being static, one settings object serves all requests.
		/// </summary>
		private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
		{
			Converters =
				{
					new StringEnumConverter(true)
				}
		};
	}
}

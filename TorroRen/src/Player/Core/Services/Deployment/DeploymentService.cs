/*
 * Collects this machine's hardware and OS details into an update request and checks whether the
 * player or its CEF, MPV and MediaInfo dependencies need downloading. The player check only runs
 * when the process was started with a "parent" argument, meaning it was launched by a bootstrap
 * process. In that case Initialise schedules a one-shot job, and each run of that job schedules
 * the next, so checks repeat at the configured check-in interval. A player check asks the network
 * service for the latest version. If none is newer, it tries CEF, then MPV, then MediaInfo,
 * stopping at the first one whose update is started.
 */
using System;
using System.Linq;
using System.Threading;
using Elnero.Playback.Client.Shared.EventLog;
using TorroRen.ServiceStack;
using TorroRen.Common;
using Elnero.Playback.Client.Shared.Logging;
using System.Reflection;
using System.Diagnostics;
using Hyena;
using System.IO;
using System.Runtime.InteropServices;
using Mono.Addins;
using Elnero.Playback.Client.Shared.Kernel;
using TorroRen.NetworkInfo;
using Player.Core.Services.Deployment.Updaters;
using TorroRen.Environment;
using PE = System.Environment;
using System.Management;
using System.Text.RegularExpressions;
using Hardcodet.Scheduling;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Splash.Player.Deployment;
using Microsoft.Win32;
using TorroRen.Bootstrapper;
using Directory = Elnero.Playback.Client.Shared.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using Paths = TorroRen.Environment.Paths;
using ApplicationContext = TorroRen.ServiceStack.ApplicationContext;

namespace Player.Core.Services.Deployment
{
	public class DeploymentService
		: IInitialiseService, IRegisterOnDemandService, IDisposable
	{
		#region Log
		/// <summary>
		/// Logger is named after the declaring type, found by reflection so the class name is not
		/// repeated.
		/// </summary>
		private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		#endregion

		internal readonly static Guid EventSourceID = new Guid("063AE747-89DB-49A5-9D20-4AB99B4183AA");
		private bool _isBootstrapped;
		private int _bootstrapProcessId;
		/// <summary>
		/// These updaters are created in Initialise. The player updater exists only when
		/// bootstrapped, which is why Dispose stops each one through a null check.
		/// </summary>
		private PlayerUpdater _playerUpdater;
		private CefUpdater _cefUpdater;
		private MpvUpdater _mpvUpdater;
		private MediaInfoUpdater _mediaInfoUpdater;

		#region Public Properties

		/// <summary>
		/// Read fresh on every use, so a configuration change affects the next scheduled check. The
		/// value is in seconds and defaults to "600", giving a 10-minute span. A non-numeric value
		/// makes Convert.ToInt32 throw.
		/// </summary>
		private static TimeSpan CurrentCheckInInterval
		{
			get
			{
				return new TimeSpan(0, 0, Convert.ToInt32(ServiceManager.ConfigurationService.GetValue(
					"TorroRen.Network",
					"NetworkService.CheckInIntervalSeconds",
					"600")));
			}
		}
		public string ServiceName
		{
			get
			{
				return "Elnero.Splash.Player.Deployment.DeploymentService";
			}
		}

		#endregion

		#region Constructors

		public  DeploymentService()
		{
			ServiceManager.EventLogService.RegisterSource(EventSourceID, ServiceName);
		}

		#endregion

		public void Initialise()
		{
			// The "parent" argument carries the bootstrap process ID. Without it, no player
			// updater is created and no check job is ever scheduled.
			if (ApplicationContext.GetArgumentString("parent", out string processIdString))
			{
				// Throws if the argument is not a valid integer, and the service is then left
				// unbootstrapped.
				_bootstrapProcessId = Convert.ToInt32(processIdString);
				_isBootstrapped = true;
				Logger.DebugFormat("Parent process ID [{0}]", _bootstrapProcessId);
				_playerUpdater = new PlayerUpdater(_bootstrapProcessId);
				// The first check happens one interval after start-up, not immediately.
				this.ScheduleCheckForPlayerUpdateJob(DateTime.Now.Add(CurrentCheckInInterval));
			}
			else
			{
				Logger.Info("Parent process ID not found. Automatic player updates will not be available.");
			}

			// The dependency updaters are created whether or not the player was bootstrapped.
			_cefUpdater = new CefUpdater();
			_mpvUpdater = new MpvUpdater();
			_mediaInfoUpdater = new MediaInfoUpdater();
		}

		#region Methods

		private void ScheduleCheckForPlayerUpdateJob(DateTime nextOccurence)
		{
			var kernelJob = new KernelJob("DeploymentServiceCheckForUpdate");
			// The job fires only once. Repetition comes from the KernelJob overload of
			// CheckForPlayerUpdate, which calls this method again in its finally block.
			kernelJob.Run.From(nextOccurence).Once();
			Elnero.Playback.Client.Shared.Kernel.Scheduling.Scheduler.SubmitJob(kernelJob, CheckForPlayerUpdate);
			Logger.InfoFormat("Next CheckForUpdate job scheduled (UTC [{0}])", nextOccurence.ToUniversalTime());
		}

		/// <summary>
		/// Shared by the scheduled and the thread-pool paths. It assumes _playerUpdater was set,
		/// which both callers ensure by checking _isBootstrapped first.
		/// </summary>
		private void CheckForPlayerUpdate()
		{
			Logger.Debug("Checking for updates");
			var request = new UpdateRequest();
			PopulateUpdateRequest(request);
			// The cast throws if the network service returns an object of another type. A null
			// response is handled just below.
			var response = (UpdateResponse)(ServiceManager.NetworkService.SendRequest(request));
			if (response == null || response.Version == null)
			{
				Logger.DebugFormat("Unable to deserialize the response.");
				return;
			}

			if (response.Version > Application.APIVersion)
			{
				Logger.InfoFormat("An updated version of the application [{0}] is available", response.Version);
				_playerUpdater.Update(response.Version);
			}
			else
			{
				Logger.DebugFormat("The current version of the application [{0}] is the latest", Application.APIVersion);
				// Short-circuit order means at most one dependency update starts per check. For
				// example, if CEF returns true, neither MPV nor MediaInfo is looked at until the
				// next run.
				if (!CheckForCEFUpdate() && !CheckForMpvUpdate())
					CheckForMediaInfoUpdate();
			}

			Logger.Debug("Done checking for updates");
		}

		public bool CheckForMpvUpdate()
		{
			if (!PlatformDetection.IsWindows)
				return false;

			// A player or MPV found outside the bootstrapper's folders means the installation is
			// managed elsewhere, so nothing is downloaded.
			if (IsMpvInstalledSeperately || IsMPlayerInstalledSeperately)
				return false;

			var mpvVersion = ServiceManager.ConfigurationService.GetValue("TorroRen.Dependencies", "Dependencies.MpvVersion");
			bool downloadBecauseNothingExistsYet = false;

			// An update is needed when the root folder is missing or no subfolder has exactly the
			// configured version as its name. For example, a version of "0.35.0" with only a
			// "0.34.1" folder present triggers a download.
			if (!Directory.Exists(Paths.RelativeMpvDirectoryRoot))
			{
				downloadBecauseNothingExistsYet = true;
			}
			else if (Directory.GetDirectories(Paths.RelativeMpvDirectoryRoot).All(x => Path.GetFileName(x) != mpvVersion))
			{
				downloadBecauseNothingExistsYet = true;
			}


			// Checked after the folder scan, but a null version still returns false whatever the
			// scan found.
			if (mpvVersion == null)
			{
				Logger.Warn("MPV version was null. MPV will not be updated.");
				return false;
			}

			try
			{
				if (downloadBecauseNothingExistsYet)
				{
					Logger.InfoFormat("An updated version of MPV [{0}] is available", mpvVersion);
					// new Version throws on a malformed string. That exception, like any failure
					// inside Update, is caught below and turns the result into false.
					_mpvUpdater.Update(new Version(mpvVersion));
				}
				else
				{
					Logger.DebugFormat("The current version or MPV [{0}] is the latest", mpvVersion);
				}
			}
			catch (Exception ex)
			{
				//This happens if we couldn't get the compatible version from the server.
				Logger.Warn("Problem acquiring the latest compatible version of MPV from the server.", ex);
				downloadBecauseNothingExistsYet = false;
			}

			// True only when an update was started without an exception. CheckForPlayerUpdate
			// relies on this to decide whether to move on to the next dependency.
			return downloadBecauseNothingExistsYet;
		}

		private static bool IsMPlayerInstalledSeperately
		{
			get { return File.Exists(Paths.SystemMPlayerExecutablePath); }
		}

		private static bool IsMpvInstalledSeperately
		{
			get
			{
				// A plain case-sensitive substring test. Any MPV path that does not contain the
				// bootstrapper root directory counts as separately installed.
				return !Paths.CurrentMpvExecutablePath.Contains(TorroRen.Bootstrapper.Paths.RootDirectory);
			}
		}


		/// <summary>
		/// Runs a single check on the thread pool without rescheduling. Exceptions are logged so
		/// they do not escape the worker thread.
		/// </summary>
		public void CheckForPlayerUpdateAsync()
		{
			if (_isBootstrapped)
			{
				ThreadPool.QueueUserWorkItem(
					ts =>
					{
						try
						{
							CheckForPlayerUpdate();
						}
						catch (Exception ex)
						{
							Logger.Warn("Unexpected error checking for update", ex);
						}
					});
			}
			else
			{
				Logger.Info("Automatic updates are not available.");
			}
		}

		private void CheckForPlayerUpdate(KernelJob checkinJob)
		{
			if (_isBootstrapped)
			{
				try
				{
					CheckForPlayerUpdate();
				}
				catch(Exception ex)
				{
					Logger.Warn("Unexpected error checking for update", ex);
				}
				finally
				{
					// Placed in finally so the chain of one-shot jobs continues even when a check
					// throws. If this call is removed, scheduled checks stop after the first run.
					var nextExecutionTime = DateTime.Now.Add(CurrentCheckInInterval);
					this.ScheduleCheckForPlayerUpdateJob(nextExecutionTime);
				}
			}
			else
			{
				Logger.Info("Automatic updates are not available.");
			}
		}

		public bool CheckForCEFUpdate()
		{
			var cefVersion = ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", "WebMediaElement.CefVersion");

			// The compatibility checker may swap in a different version for this environment. That
			// substituted version is then used for the folder lookup and the download.
			if (!string.IsNullOrEmpty(cefVersion) && !CefCompatibilityChecker.IsCompatible(cefVersion, out string actualVersion))
			{
				Logger.InfoFormat("The requested CEF version [{0}] is not compatible with the current environment, using version [{1}] instead", cefVersion, actualVersion);
				cefVersion = actualVersion;
			}

			// An empty or missing configured version means CEF is not managed here, and false is
			// returned.
			if (!string.IsNullOrEmpty(cefVersion))
			{
				bool downloadBecauseNothingExistsYet = false;

				if (!Directory.Exists(TorroRen.Bootstrapper.Paths.CefDirectory))
				{
					downloadBecauseNothingExistsYet = true;
				}
				else if (Directory.GetDirectories(TorroRen.Bootstrapper.Paths.CefDirectory).All(x => Path.GetFileName(x) != cefVersion))
				{
					downloadBecauseNothingExistsYet = true;
				}

				if (downloadBecauseNothingExistsYet)
				{
					Logger.InfoFormat("An updated version of CEF [{0}] is available", cefVersion);
					// Unlike MPV and MediaInfo, there is no try/catch here. A malformed version or
					// a failed update propagates to the caller.
					_cefUpdater.Update(new Version(cefVersion));
				}
				else
				{
					Logger.DebugFormat("The current version or CEF [{0}] is the latest", cefVersion);
				}

				return downloadBecauseNothingExistsYet;
			}

			return false;
		}

		public bool CheckForMediaInfoUpdate()
		{
			// As with MPV, MediaInfo is only managed on Windows.
			if (!PlatformDetection.IsWindows)
				return false;

			var mediaInfoVersion = ServiceManager.ConfigurationService.GetValue("TorroRen.Library", "MediaInfoRunner.MediaInfoVersion");
			bool downloadBecauseNothingExistsYet = false;

			if (!Directory.Exists(TorroRen.Bootstrapper.Paths.MediaInfoDirectory))
			{
				downloadBecauseNothingExistsYet = true;
			}
			else
			{
				// Each subfolder name is compared with the configured version, the same way as for
				// MPV.
				var localVersions = Directory.GetDirectories(TorroRen.Bootstrapper.Paths.MediaInfoDirectory).ToArray();

				if (!localVersions.Any() || localVersions.All(x => Path.GetFileName(x) != mediaInfoVersion))
				{
					downloadBecauseNothingExistsYet = true;
				}
			}

			if (mediaInfoVersion == null)
			{
				Logger.Warn("MediaInfo version was null. Will not update media info. This may impact forward and play if used with play to end bundles, but nothing else");
				return false;
			}

			try
			{
				if (downloadBecauseNothingExistsYet)
				{
					Logger.InfoFormat("An updated version of MediaInfo [{0}] is available", mediaInfoVersion);
					_mediaInfoUpdater.Update(new Version(mediaInfoVersion));
				}
				else
				{
					Logger.DebugFormat("The current version or MediaInfo [{0}] is the latest", mediaInfoVersion);
				}
			}
			catch (Exception ex)
			{
				//This happens if we couldn't get the compatible version from the server.
				Logger.Warn("Problem acquiring the latest compatible version of MediaInfo from the server. Forward and play may not work properly with play to end bundles", ex);
				downloadBecauseNothingExistsYet = false;
			}

			return downloadBecauseNothingExistsYet;
		}
		#endregion

		#region IDisposable

		/// <summary>
		/// Stops every updater that was created. Safe to call before Initialise because of the null
		/// checks.
		/// </summary>
		public void Dispose()
		{
			_playerUpdater?.Stop();
			_cefUpdater?.Stop();
			_mpvUpdater?.Stop();
			_mediaInfoUpdater?.Stop();
		}

		#endregion

		#region OS specific hardware information

		/// <summary>
		/// Always sets the software version, platform and process type. The remaining fields are
		/// filled only for Windows and Unix platforms, and IsEmpty becomes false only on those two
		/// paths.
		/// </summary>
		public void PopulateUpdateRequest(UpdateRequest request)
		{
			request.SoftwareVersion = Application.APIVersion;
			request.Platform = PE.OSVersion.Platform;
			request.ProcessType = ProcessTypeHelper.GetCurrentProcessType();

			switch (PE.OSVersion.Platform)
			{
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
					{
						request.HDCapacity = GetHDCapacity();
						request.NetworkName = PE.UserDomainName;
						request.OS = OSInfo.Name;
						request.OSVersion = OSInfo.Version + " - " + OSInfo.Architecture;
						// Reads the first processor's registry entry. If the key or either value
						// is absent, the ToString call throws and the request is left partly
						// filled.
						using (RegistryKey cpuKey = Registry.LocalMachine
							.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false))
						{
							request.CPUType = cpuKey.GetValue("ProcessorNameString").ToString();
							request.CPUSpeed = int.Parse(cpuKey.GetValue("~MHz").ToString());
						}
						request.HostName = PE.MachineName;
						request.IsEmpty = false;
						request.MACAddress = NetworkInfoManager.Instance.GetPrimaryMacAddress();
						request.IPAddress = NetworkInfoManager.Instance.GetPrimaryIPAddress();
						request.HardwareKey = NetworkInfoManager.Instance.GetHardwareKey();

                        var info = GetMemoryInfoWindows();
                        // The summed capacity is narrowed from ulong to int.
                        request.RAMQuantity = (int)info.Capacity;
                        request.RAMType = info.Type;

						break;
					}
				case PlatformID.Unix:
					{
						request.OS = OSInfo.Name;
						request.OSVersion = OSInfo.Version + " - " + OSInfo.Architecture;
						request.HostName = PE.MachineName;
						request.NetworkName = PE.UserDomainName;
						request.HDCapacity = GetHDCapacity();
						request.IsEmpty = false;
						request.MACAddress = NetworkInfoManager.Instance.GetPrimaryMacAddress();
						request.IPAddress = NetworkInfoManager.Instance.GetPrimaryIPAddress();
						request.HardwareKey = NetworkInfoManager.Instance.GetHardwareKey();

						CPUInfo cpuInfo = GetCPUInfoUnix();
						request.CPUType = cpuInfo.CPUType;
						request.CPUSpeed = cpuInfo.CPUSpeed;

	                    // The first number on the MemTotal line is taken as is. For "MemTotal:
	                    // 16318084 kB" this gives 16318084, in the kilobyte units /proc/meminfo
	                    // uses.
	                    request.RAMQuantity = GetRAMQuantityUnix();
						break;
					}
				default:
					// Debug.Fail only acts in debug builds. Elsewhere the request keeps just the
					// three fields set above.
					Debug.Fail("Invalid OS Platform");
					break;
			}
		}

		/// <summary>
		/// Reports only the first ready drive, converted from bytes by dividing by 1048576. For
		/// example, 500107862016 bytes gives 476940. Any exception, or no ready drive, yields 0.
		/// </summary>
		private static int GetHDCapacity()
		{
			try
			{
				foreach (DriveInfo drive in DriveInfo.GetDrives())
				{
					if (drive.IsReady)
					{
						return (int)(drive.TotalSize / (1024 * 1024));
					}
				}
			}
			catch
			{
			}

			return 0;
		}

		private class CPUInfo
		{
			public string CPUType;
			public int CPUSpeed;
		}

		/// <summary>
		/// Fields stay null and 0 when the file can't be read or a line is missing, since every
		/// failure is swallowed.
		/// </summary>
		private static CPUInfo GetCPUInfoUnix()
		{
			CPUInfo result = new CPUInfo();

			try
			{
				var output = Shell.RunShellCommand("cat", "/proc/cpuinfo");

				if (output != null && output != String.Empty)
				{
					var lines = output.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

					// When several processors are listed, sorting descending and taking the first
					// picks the greatest line by string comparison, not the first processor.
					var modelNameLine = lines.Where(x => x.Contains("model name"))
												.OrderByDescending(x => x)
												.FirstOrDefault();

					if (modelNameLine != null)
					{
						// Captures everything after the first colon. For "model name\t: X" this is
						// " X", which is then trimmed to "X".
						var modelNameMatch = new Regex(":(.+)").Match(modelNameLine);
						if (modelNameMatch.Success)
							result.CPUType = modelNameMatch.Groups[1].Value.Trim();
					}

					var mhzLine = lines.Where(x => x.Contains("cpu MHz"))
												.OrderByDescending(x => x)
												.FirstOrDefault();

					if (mhzLine != null)
					{
						// Takes the first run of digits, so "cpu MHz\t\t: 2400.000" gives 2400 and
						// the fraction is dropped.
						var mhzMatch = new Regex("(\\d+)").Match(mhzLine);
						if (mhzMatch.Success)
							result.CPUSpeed = int.Parse(mhzMatch.Groups[1].Value);
					}
				}
			}
			catch
			{
			}

			return result;
		}

		/// <summary>
		/// Returns 0 on any failure or when no MemTotal line is found.
		/// </summary>
		public int GetRAMQuantityUnix()
		{
			try
			{
				var output = Shell.RunShellCommand("cat", "/proc/meminfo");

				if (output != null && output != String.Empty)
				{
					var lines = output.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

					var memTotalLine = lines.Where(x => x.Contains("MemTotal")).FirstOrDefault();

					if (memTotalLine != null)
					{
						var memTotalMatch = new Regex("(\\d+)").Match(memTotalLine);
						if (memTotalMatch.Success)
							return int.Parse(memTotalMatch.Groups[1].Value);
					}
				}
			}
			catch
			{
			}

			return 0;
		}

		private class MemoryInfo
		{
			public string Type;
			public ulong Capacity;
		}

		/// <summary>
		/// Every installed memory module adds to Capacity, and Type ends up holding the name mapped
		/// from the last module's MemoryType code. Codes outside 1 to 22 map to "Unknown". If the
		/// query fails, the default values are returned.
		/// </summary>
		private static MemoryInfo GetMemoryInfoWindows()
		{
			MemoryInfo result = new MemoryInfo();

			try
			{
				using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory"))
				using (ManagementObjectCollection moCollection = moSearcher.Get())
				foreach (ManagementObject ram in moCollection)
				using (ram)
				{
					UInt64 bytes = Convert.ToUInt64(ram["Capacity"]);
					// Each module's Capacity is divided by 1024. For example, 8589934592 gives
					// 8388608, which is added to the running total.
					UInt64 megaBytes = bytes / 1024;

					result.Capacity += megaBytes;

					// Convert.ToUInt16 throws on an out-of-range value, and the outer catch then
					// returns whatever had been summed up to that point.
					switch (Convert.ToUInt16(ram["MemoryType"]))
					{
						case 1:
							result.Type = "Other";
							break;
						case 2:
							result.Type = "DRAM";
							break;
						case 3:
							result.Type = "Synchronous DRAM";
							break;
						case 4:
							result.Type = "Cache DRAM";
							break;
						case 5:
							result.Type = "EDO";
							break;
						case 6:
							result.Type = "EDRAM";
							break;
						case 7:
							result.Type = "VRAM";
							break;
						case 8:
							result.Type = "SRAM";
							break;
						case 9:
							result.Type = "RAM";
							break;
						case 10:
							result.Type = "ROM";
							break;
						case 11:
							result.Type = "Flash";
							break;
						case 12:
							result.Type = "EEPROM";
							break;
						case 13:
							result.Type = "FEPROM";
							break;
						case 14:
							result.Type = "EPROM";
							break;
						case 15:
							result.Type = "CDRAM";
							break;
						case 16:
							result.Type = "3DRAM";
							break;
						case 17:
							result.Type = "SDRAM";
							break;
						case 18:
							result.Type = "SGRAM";
							break;
						case 19:
							result.Type = "RDRAM";
							break;
						case 20:
							result.Type = "DDR";
							break;
						case 21:
							result.Type = "DDR2";
							break;
						case 22:
							result.Type = "DDR2 FB-DIMM";
							break;
						default:
							result.Type = "Unknown";
							break;
					}
				}
			}
			catch
			{
			}

			return result;
		}

		#endregion

	}

}

/*
 * Wraps a download manager that fetches FTP and HTTP files into the temp directory, and re-raises
 * its completion and failure events with this service as sender. The manager is built in
 * Initialise, so Initialise must run before any download or queue call. It receives three things:
 * a configuration made from delegates that read settings from the configuration and network
 * services, a group of rate limiters loaded as extensions, and a processor factory that takes the
 * network service's web proxy. The constructor registers an event source, so the event log service
 * must be ready before this service is created.
 */
using System;
using Agatha.Common;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.Download;
using Elnero.Playback.Client.Shared.Download.EventArgs;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen;
using TorroRen.Environment;
using TorroRen.ServiceStack;

namespace TorroRen.Download
{
	public class DownloadService : IInitialiseService, IService, IDisposable
	{
		protected static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Source identifier that the constructor registers with the event log service.
		/// </summary>
		internal static readonly Guid EventSourceID = new Guid("65361a3c-d63d-46d5-a7a3-8441dbd237e5");

		#region Constructor & Initialisation
        
		public DownloadService()
		{
			// Registration happens at construction time, so the event log service must already be
			// initialised. The name comes from the explicit IService implementation below.
			ServiceManager.EventLogService.RegisterSource(EventSourceID, ((IService) this).ServiceName);
		}

		void IInitialiseService.Initialise()
		{
			// Every setting except the temp directory is passed as a method group rather than a
			// value. The configuration can therefore read current values each time it invokes
			// them, instead of values fixed at initialisation.
			var downloadProcessorConfig =
				new FileDownloadProcessorConfiguration(
					GetChunkSizeConfigValue,
					new Uri(Paths.TempDirectory),
					GetMaxSimultaneousDownloadConfigValue,
					GetIsBehindCloudExtenderConfigValue,
					GetCloudExtenderIPConfigValue,
					GetCloudExtenderPortConfigValue,
					GetFtpProxyConfiguration,
					GetUseFluentFtp,
					GetUseOutOfProcessFluentFtp);

			var rateLimiterGroup = new RateLimiterGroup();
			// Each rate limiter found under this extension path joins one group handed to the
			// manager; if none are found, the group stays empty.
			foreach (var limiter in ExtensionLoader.LoadExtensions<IRateLimiter>("/TorroRen/Download/RateLimiters"))
			{
				rateLimiterGroup.Add(limiter);
			}
            
			// The processor factory receives the network service's web proxy configuration once,
			// here; FTP proxy settings instead arrive through the GetFtpProxyConfiguration
			// delegate.
			_downloadManager = new DownloadManager(downloadProcessorConfig, rateLimiterGroup, new DownloadProcessorFactory(ServiceManager.NetworkService.GetWebProxyConfig()), Logger);

			// Subscribing to all four manager events lets the handlers below re-raise them, so
			// callers subscribe to this service rather than to the manager.
			_downloadManager.OnFileDownloaded += DownloadManager_OnFileDownloaded;
			_downloadManager.OnFileGroupDownloaded += DownloadManager_OnFileGroupDownloaded;
			_downloadManager.OnFileDownloadFailed += DownloadManager_OnFileDownloadFailed;
			_downloadManager.OnFileGroupDownloadFailed += DownloadManager_OnFileGroupDownloadFailed;
		}

		private void DownloadManager_OnFileDownloaded(object sender, FileDownloadEventArgs e)
		{
			this.OnFileDownloaded?.Invoke(this, e);
		}

		private void DownloadManager_OnFileGroupDownloaded(object sender, FileDownloadGroupEventArgs e)
		{
			this.OnFileGroupDownloaded?.Invoke(this, e);
		}

		private void DownloadManager_OnFileDownloadFailed(object sender, FileDownloadEventArgs e)
		{
			this.OnFileDownloadFailed?.Invoke(this, e);
		}

		private void DownloadManager_OnFileGroupDownloadFailed(object sender, FileDownloadGroupEventArgs e)
		{
			this.OnFileGroupDownloadFailed?.Invoke(this, e);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// All public download and queue methods forward to the manager and throw
		/// NullReferenceException if Initialise has not run, because _downloadManager is only set
		/// there.
		/// </summary>
		public void DownloadFile(FtpFileDownload file)
		{
			this._downloadManager.DownloadFile(file);
		}

		public void DownloadFiles(List<FtpFileDownload> files)
		{
			this._downloadManager.DownloadFiles(files);
		}

		public void DownloadFile(HttpFileDownload file)
		{
			this._downloadManager.DownloadFile(file);
		}

		public void DownloadFiles(List<HttpFileDownload> files)
		{
			this._downloadManager.DownloadFiles(files);
		}

		internal List<Uri> FilesBeingMoved { get; } = new List<Uri>(0);

		public void RemoveFromDownloadQueue(IList<Guid> designIDs)
		{
			this._downloadManager.RemoveFromDownloadQueue(designIDs);
		}

		public List<FileDownload> GetDownloadQueueInfo()
		{
			// Return all downloads that are either in the active downloads list or still queued
			var active = _downloadManager.ActiveDownloads;
			var queued = _downloadManager.PendingDownloads;

			// Union keeps the active entries first, then appends queued entries not equal to one
			// already seen, so a download present in both lists is reported once.
			return active.Union(queued).ToList();
		}

		public List<FileDownload> GetRetryDownloadQueueInfo()
		{
			// Returns the manager's list as given; no copy is made here.
			return _downloadManager.FailedDownloads;
		}

		#endregion

		#region Private Methods
		private static int GetChunkSizeConfigValue()
		{
			// The default of 262144 bytes is 256 × 1024, i.e. 256 KiB. A non-numeric setting makes
			// Convert.ToInt32 throw FormatException, which is not caught here.
			return Convert.ToInt32(
				ServiceManager.ConfigurationService.GetValue(
					"TorroRen.Download",
					"DownloadService.ChunkSize",
					"262144"));
		}
        
		private static int GetMaxSimultaneousDownloadConfigValue()
		{
		    // Defaults to two downloads at a time.
		    return Convert.ToInt32(
		        ServiceManager.ConfigurationService.GetValue(
		            "TorroRen.Download",
		            "DownloadService.MaxSimultaneousDownloads",
		            "2"));
		}

		private static bool GetIsBehindCloudExtenderConfigValue()
		{
			return ServiceManager.NetworkService.IsBehindCloudExtender;
		}

		private static string GetCloudExtenderIPConfigValue()
		{
			return ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.OverrideEndpointIP");
		}

		private static int GetCloudExtenderPortConfigValue()
		{
			// No default is supplied here, and int.Parse throws if the returned value is null or
			// not a whole number.
			return int.Parse(
				ServiceManager.ConfigurationService.GetValue(
					"TorroRen.Network",
					"NetworkService.OverrideEndpointPort"));
		}

		private bool GetUseFluentFtp()
		{
			var configValue = ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.UseFluentFtp");
			try
			{
				// A missing value gives false. Convert.ToBoolean accepts True or False in any
				// letter case; any other text throws, and the catch turns that into false.
				return configValue != null && Convert.ToBoolean(configValue);
			}
			catch
			{
				Logger.Warn("Can't read UseFluentFtp config value, defaulting to legacy FTP implementation");
				return false;
			}
		}

		private bool GetUseOutOfProcessFluentFtp()
		{
			var configValue = ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.UseOutOfProcessFluentFtpOnLinux");
			try
			{
				// Same parsing rules as GetUseFluentFtp: missing or unreadable values give false.
				return configValue != null && Convert.ToBoolean(configValue);
			}
			catch
			{
				Logger.Warn("Can't read UseOutOfProcessFluentFtpOnLinux config value, defaulting to regular Fluent FTP implementation");
				return false;
			}
		}
		
		private IFtpProxyInfo GetFtpProxyConfiguration()
		{
			try
			{
				var proxyHost =
					ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.FtpProxyHost");
				var proxyPort =
					ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.FtpProxyPort");

				// If either setting is missing, no proxy is used.
				if (proxyHost == null || proxyPort == null)
				{
					return null;
				}

				var port = Convert.ToInt32(proxyPort);
				// For example, host "  " with port "21" trims to empty and returns null, as does
				// port "0". A non-numeric port throws in Convert.ToInt32 and falls into the catch
				// below, which also returns null.
				if (proxyHost.Trim() == "" || port <= 0)
				{
					return null;
				}

				// Username and password are optional and are passed on even when null.
				var proxyUsername =
					ServiceManager.ConfigurationService.GetValue(
							"TorroRen.ForwardAndStore",
							"ForwardAndStoreService.FtpProxyUsername");
				var proxyPassword =
					ServiceManager.ConfigurationService.GetValue(
							"TorroRen.ForwardAndStore",
							"ForwardAndStoreService.FtpProxyPassword");

				return new FtpProxyInfo(
					proxyHost,
					Convert.ToInt32(proxyPort),
					proxyUsername,
					proxyPassword);
			}
			catch (Exception e)
			{
				Logger.Warn("Can't read DownloadService.FtpProxyHost or DownloadService.FtpProxyPort, will not use proxy", e);
			}

			return null;
		}

		#endregion
		
		~DownloadService()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			// Suppressing finalization after an explicit dispose stops the finalizer from calling
			// Dispose(false) later.
			GC.SuppressFinalize(this);
		}

		public void Dispose(bool disposing)
		{
			// The _disposed flag makes every call after the first do nothing.
			if (this._disposed)
			{
				return;
			}

			// The manager is closed only on an explicit Dispose; the finalizer path skips this and
			// only marks the instance disposed.
			if (disposing)
			{
				_downloadManager?.Close();
			}

			this._disposed = true;
		}
		string IService.ServiceName => "TorroRen.Download.DownloadService";

		#region Private Properties
		/// <summary>
		/// Null until Initialise runs; the public methods depend on it.
		/// </summary>
		private IDownloadManager _downloadManager;
		private bool _disposed;
		#endregion
        
		#region Events
		/// <summary>
		/// The relay handlers raise each of these events with this service as sender, not the
		/// manager.
		/// </summary>
		public event EventHandler<FileDownloadEventArgs> OnFileDownloaded;
        
		public event EventHandler<FileDownloadGroupEventArgs> OnFileGroupDownloaded;

		public event EventHandler<FileDownloadEventArgs> OnFileDownloadFailed;
        
		public event EventHandler<FileDownloadGroupEventArgs> OnFileGroupDownloadFailed;
		#endregion
	}
}

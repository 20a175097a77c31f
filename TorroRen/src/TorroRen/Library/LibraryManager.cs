using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Communication.Ftp;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.Environment;
using TorroRen.ServiceStack;
using Player.Core.Services.EmergencyMessage;
using File = Elnero.Playback.Client.Shared.IO.File;
using Directory = Elnero.Playback.Client.Shared.IO.Directory;
using Paths = TorroRen.Environment.Paths;

namespace TorroRen.Library
{
	internal class LibraryManager : ILibaryManager, IDisposable
	{
		private static readonly ILogger _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// This is static, so all instances share one lock around the download service's
		/// FilesBeingMoved list.
		/// </summary>
		private static readonly object Mutex = new Object();

		private readonly object _lastPlayTimeMutex = new Object();
		private readonly Dictionary<Guid, DateTime> _lastPlayTimes = new Dictionary<Guid, DateTime>();

		private readonly object _playLogMutex = new Object();

		// Disk manifest. This contains a list of files that exist on the
		// disk in the media directory Maps URN to Hash	
		private Dictionary<string, IDiskFile> _manifestFiles = new Dictionary<string, IDiskFile>();
		// Design Manifest
		private readonly Dictionary<Guid, IDesignFile> _manifestDesigns = new Dictionary<Guid, IDesignFile>();

		// Maps zip, File Id and Hash
		private readonly Dictionary<Guid, IZipFile> _manifestZipFiles = new Dictionary<Guid, IZipFile>();

		// Maps ID to URN, hash
		private readonly Dictionary<Guid, IAdditionalFile> _manifestForwardAndStoreFiles = new Dictionary<Guid, IAdditionalFile>();

		/// <summary>
		/// This guards every manifest dictionary. Helpers that lock it again while it is held rely
		/// on Monitor being re-entrant.
		/// </summary>
		private readonly object _manifestMutex = new Object();

		// Programmatic Manifest
		private readonly Dictionary<string, string> _manifestProgrammaticDesigns = new Dictionary<string, string>();

		private string _defaultFileHash;

		private DateTime? _lastPlayLogUpload = null;

		private bool _disposed;

		#region Public Properties

		public bool HasDefaultFile
		{
			get { return !String.IsNullOrEmpty(DefaultFileURN); }
		}

		public string DefaultFileURN { get; private set; }

		#endregion

		private static IList<Guid> GetDesignIDs()
		{
			return ServiceManager.PlaylistService.GetDesignsIDs();
		}

		public void Initialise()
		{
			using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				_lastPlayLogUpload = DateTimeUtil.ToDateTime(dalc.Query<long>(
					"select value from CoreMetadata where Property = @Property",
					dalc.CreateInParameter("@Property", DbType.String, "LibraryManager.LastPlayLogUpload").AsEnumerable()));

			// This must run before FillFileManifest so the default file is on disk and gets
			// listed. It must also run before RefreshDesignManifest, which reads HasDefaultFile.
			UnpackDefaultMediaFile();

			// Populate the file manifest.
			FillFileManifest();

			// Load design manifest
			RefreshDesignManifest();

			// Load forward and store manifest
			RefreshForwardAndStoreFileManifest();

			// Load programmatic design manifest
			RefreshProgrammaticDesignManifest();

			// Load zip file manifest
			RefreshZipFileManifest();

			// Purge temp directory
			PurgeTempDirectory();

			// Hook into ready event
			ThreadPool.QueueUserWorkItem((ts) =>
			{
				// Refresh so the file manifest data is correct before downloading anything

				RefreshFileManifest();

			});

			// Hook into FilesDownloaded Event

			ServiceManager.DownloadService.OnFileDownloaded += (s, e) =>
			{
				// The file has to be moved into the media directory and registered before it can
				// be unzipped from there.
				ProcessDownloadedFile(e.File);

				if (ZipFile.IsAZipFileURN(e.File.Urn))
				{
					var zipFile = new ZipFile(e.File.FileID, e.File.Urn, Elnero.Playback.Client.Shared.IO.Provider.File, Elnero.Playback.Client.Shared.IO.Provider.Directory);
					ProcessUnzipping(zipFile);
				}
			};

			ServiceManager.DownloadService.OnFileGroupDownloaded += (s, e) =>
			{
				_logger.Debug("Group '" + e.Group.GroupID.ToString() + "' has been downloaded.");
				ProcessDownloadedFileGroup(e.Group);
			};

			ServiceManager.DownloadService.OnFileGroupDownloadFailed += (s, e) =>
			{
				// The failed group's temp folder is named by its group ID.
				PurgeDirectory(Path.Combine(Paths.TempDirectory, e.Group.GroupID.ToString()));
			};

			// Network Monitor
			ServiceManager.NetworkService.OnCheckedIn += (s, e) =>
			{
				// The media files are refreshed only after a check-in without error.
				if (!e.HasError)
				{
					RefreshMediaFiles();
				}
			};

			ServiceManager.Get<EmergencyMessageService>().OnEmergencyMessageCheckedIn += (s, e) =>
			{
				RefreshMediaFiles();
			};

			ServiceManager.ForwardAndStoreService.OnForwardAndStoreRefreshed += (s, a) =>
			{
				RefreshForwardAndStoreFileManifest();

				// The forward and store manifest is refreshed first so newly listed files are not
				// purged. Purging happens before downloads so freed URNs are requested again.
				PurgeMediaFiles();
				ProcessDownloads();
				PurgeDownloadQueue();
			};

			ServiceManager.PlaylistService.OnProgrammaticDesignsRefreshed += (s, e) =>
			{
				RefreshProgrammaticDesignManifest();

				ProcessProgrammaticDownloads();
			};

			ServiceManager.LibraryService.OnPlayLogUploaded = delegate(long played)
			{
				lock (_playLogMutex)
				{
					var playedDate = DateTimeUtil.FromTimeT(played);
					// With no upload recorded, the comparison is against DateTime.MinValue, so the
					// first reported upload is always stored. Older or equal reports are ignored,
					// so the marker only moves forward.
					if (playedDate > _lastPlayLogUpload.GetValueOrDefault())
					{
						_lastPlayLogUpload = playedDate;
						using (var dalc = ServiceManager.DatabaseService.CreateDalc())
						{
							dalc.Execute("insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )",
								new List<IDbDataParameter>
								{
									dalc.CreateInParameter("@Property", DbType.String, "LibraryManager.LastPlayLogUpload"),
									dalc.CreateInParameter("@Value", DbType.String, played)
								});
							// At most 1000 rows strictly older than the marker are removed per
							// upload, oldest first. The rest go on later uploads. Rows at exactly
							// the marker survive and are still returned by LoadPlayLogs, which
							// uses >=.
							dalc.Execute("delete from CorePlayLog where Played in (select Played from CorePlayLog where Played < @Played order by Played limit 1000)",
								new List<IDbDataParameter>
								{
									dalc.CreateInParameter("@Played", DbType.Int64, played)
								});
						}
					}
				}
			};
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#region Network Checking

		public bool IsDesignOnDisk(string urn)
		{
			lock (_manifestMutex)
			{
				if (!_manifestFiles.ContainsKey(urn))
					return false;

				var file = _manifestFiles[urn];

				// Additional design files maybe dependent on design file but have
				// different URNs. Design files are not mutually exclusive to each other
				// e.g. design B may reference media files for design A.
				// However additional files are mutually exclusive to the design.
				// In other words if the design file exists we most likely have
				// all additional files.

				var designFile = _manifestDesigns.Values.SingleOrDefault(x => x.URN == file.URN);
				var designingFolder = designFile?.ExternalAdditionalFilesFolderName;
				if (string.IsNullOrEmpty(designingFolder))
				{
					return true;
				}

				// A design with an external folder counts as present only when at least one
				// manifest file sits under "folder/".
				if (_manifestFiles.Values.Any(x => x.URN.StartsWith(designingFolder + "/")))
				{
					return true;
				}

				// We have copied the files across however none of it exists
				// Its possible this file functions as an additional file of different designs
				// in this case the additional file wont be downloaded

				_logger.DebugFormat("Additional file not found for design {0} - {1}", urn, designingFolder);
				return false;
			}
		}

		#endregion

		#region Play Log

		public void SavePlayLog(IPlayLog playLog)
		{
			if (playLog == null)
			{
				return;
			}

			// A play log with a booking must not also carry a takeover. Such a log is logged as an
			// error and not saved.
			if (playLog.BookingID.HasValue)
			{
				if (playLog.TakeOverID.HasValue)
				{
					_logger.Error("A booking's play log cannot be linked to a takeover");
					return;
				}
			}

			_logger.Debug("Saving playlog");

			// Record the last play time for the zone.
			LogLastPlaytime(playLog.ZoneID);

			try
			{
				// Serialise the play log data and post to the network service.
				lock (_playLogMutex)
				{
					using (var dalc = ServiceManager.DatabaseService.CreateDalc())
					{
						dalc.Update(PlayLogDataObject.UpdateSql, new[]
						{
							new PlayLogDataObject
							{
								PlayerID = ServiceManager.PlayerService.PlayerID,
								DesignID = playLog.DesignID,
								BookingID = playLog.BookingID,
								Played = DateTimeUtil.ToTimeT(playLog.Played),
								ZoneID = playLog.ZoneID,
								TakeOverID = playLog.TakeOverID
							}
						}, PlayLogDataObject.GenerateParameters, PlayLogDataObject.FillParameters);
					}
				}
				_logger.Debug("Done saving playlog");
			}
			catch (Exception ex)
			{
				_logger.Warn("Error writing playlog", ex);
			}
		}

		public IEnumerable<IPlayLog> LoadPlayLogs()
		{
			lock (_playLogMutex)
			{
				// Read all PlayLog records from the database.
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				{
					// The column order here must match PlayLogDataObject.Columns, because Read
					// picks values by the indexes cached from that array.
					return dalc.Query("select PlayerID, DesignID, BookingID, Played, ZoneID, TakeOverID from CorePlayLog where Played >= @Played", dalc.CreateInParameter("@Played", DbType.Int64, DateTimeUtil.ToTimeT(_lastPlayLogUpload ?? DateTime.MinValue)).AsEnumerable(), PlayLogDataObject.Read)
						.Select(pldo => (IPlayLog)new PlayLog(pldo.DesignID, DateTimeUtil.ToDateTime(pldo.Played), pldo.BookingID, pldo.ZoneID, pldo.TakeOverID))
						.OrderBy(pldo => pldo.Played);
				}
			}
		}

		public Dictionary<Guid, DateTime> GetLastPlayTimes()
		{
			// This returns a copy taken under _lastPlayTimeMutex, which LogLastPlaytime also
			// holds while changing the dictionary.
			lock (_lastPlayTimeMutex)
				return new Dictionary<Guid, DateTime>(_lastPlayTimes);
		}

		#endregion

		public void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			_disposed = true;
		}

		#region Private Manifest Methods

		private void RefreshFileManifest()
		{
			var newManifest = new Dictionary<string, string>();

			// Walk the media directory to build the manifest
			// Look at all files in the media drective excluding any location.xml files
			var fileList = GetFiles(Paths.MediaDirectory).Where(x => x != null && (x.IndexOf("location.xml", StringComparison.OrdinalIgnoreCase) == -1 &&
						x.IndexOf("attributes.xml", StringComparison.OrdinalIgnoreCase) == -1)).ToList();

			if (fileList.Any())
			{
				_logger.Info("Refreshing file manifest.");

				foreach (var file in fileList)
				{
					// Get file system uri
					var fileUri = new Uri(file);

					// Determine URN
					var urn = GetUrn(file);

					// Calculate hash
					string hash;
					using (var stream = File.OpenRead(fileUri))
						hash = CryptoUtil.Md5EncodeStream(stream);

					newManifest.Add(urn, hash);
				}
			}

			// Only the system can update our manifest and its hash, so lock it before the update
			lock (_manifestMutex)
			{
				// Update manifest

				foreach (var manifest in newManifest)
				{
					// Only URNs already in the manifest get their checksum updated. Files that
					// appeared on disk since FillFileManifest are hashed but not added here.
					if (_manifestFiles.ContainsKey(manifest.Key))
					{
						_manifestFiles[manifest.Key].Checksum = manifest.Value;
					}
				}

				// Check design manifest

				var foundFailedHashes = new List<IDiskFile>();
				foundFailedHashes.AddRange(GetFailedChecksumFiles(_manifestDesigns.Values.ToList()));

				var allZipFileContentsWithChecksums = new List<IDiskFile>();
				_manifestZipFiles.Values.ForEach(zipFile => allZipFileContentsWithChecksums.AddRange(zipFile.ZipFileContent));
				foundFailedHashes.AddRange(GetFailedChecksumFiles(allZipFileContentsWithChecksums));

				// Deleting both the file and its manifest entry makes ProcessDownloads treat the
				// file as missing and request it again.
				foundFailedHashes.ForEach(i =>
				{
					PurgeFile(LibraryService.DesignPath(i.URN));
					_manifestFiles.Remove(i.URN);
				});
			}

			// Restore any zip files that are missing something
			RestoreZipFilesOnDisk();
			ServiceManager.NetworkService.SetScheduledCheckIn(); //To ensure AV is refreshed after a media update
		}

		private List<IDiskFile> GetFailedChecksumFiles<T>(List<T> listToVerify) where T : IChecksumVerifiable
		{
			var filesToReDownload = new List<IDiskFile>();
			lock (_manifestMutex)
			{
				// This is called while _manifestMutex is already held. Monitor locks are
				// re-entrant, so taking it again on the same thread does not block.
				foreach (var fileOnDisk in _manifestFiles)
				{
					var matchingList = listToVerify.Where(d => d.URN == fileOnDisk.Value.URN).Select<T, IDiskFile>(d => new DiskFile { URN = d.URN, Checksum = d.Checksum }).ToList();
					// A disk file fails only if it has at least one expected entry and matches
					// none of them. The expected entries, not the disk entry, are returned for
					// deletion.
					if (matchingList.Count > 0 && matchingList.All(x => x.Checksum != fileOnDisk.Value.Checksum))
					{
						_logger.WarnFormat("Existing file failed hash check [{0}]. File will be deleted.", fileOnDisk.Value.URN);
						filesToReDownload.AddRange(matchingList);
					}
				}
			}
			return filesToReDownload;
		}

		private void LogLastPlaytime(Guid? zoneID)
		{
			if (zoneID.HasValue)
			{
				lock (_lastPlayTimeMutex)
				{
					if (_lastPlayTimes.ContainsKey(zoneID.Value))
					{
						_lastPlayTimes[zoneID.Value] = DateTime.Now;
					}
					else
					{
						_lastPlayTimes.Add(zoneID.Value, DateTime.Now);
					}
				}
			}
		}

		#endregion

		#region Public ILibaryManager Methods

		/// <summary>
		/// This is the main method used to call all refresh methods.
		/// </summary>
		public void RefreshMediaFiles()
		{
			// The design manifest is reloaded first so the purge and the download choice both work
			// from the current schedule.
			RefreshDesignManifest();

			PurgeMediaFiles();
			ProcessDownloads();
			PurgeDownloadQueue();
		}

		private void PurgeDownloadQueue()
		{
			var files = GetDesignIDs();
			ServiceManager.DownloadService.RemoveFromDownloadQueue(files);
		}

		private void RefreshDesignManifest()
		{
			lock (_manifestMutex)
			{
				// Pull all valid designs from the database (validity is based upon expiring-date). 
				List<DesignFileDataObject> designManifest;
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
					designManifest = dalc.Query(DesignFileDataObject.SelectSql, DesignFileDataObject.Read).ToList();

				_manifestDesigns.Clear();

				foreach (var design in designManifest)
				{
					// When the query returns a design ID twice, the first row wins.
					if (!_manifestDesigns.ContainsKey(design.DesignID))
					{
						_manifestDesigns.Add(design.DesignID, new DesignFile
						{
							DesignID = design.DesignID,
							URN = design.URN,
							Checksum = design.Checksum,
							DownloadPriority = (FileDownloadPriority)design.DownloadPriority,
							ExternalAdditionalFilesFolderName = design.ExternalAdditionalFilesFolderName
						});
					}
				}

				// add default file to the manifest
				if (HasDefaultFile)
				{
					// The design manifest was cleared above, so repeated refreshes do not collide.
					// Add still throws if a database design uses LibraryService.DefaultFileID.
					_manifestDesigns.Add(LibraryService.DefaultFileID, new DesignFile()
					{
						DesignID = LibraryService.DefaultFileID,
						URN = DefaultFileURN,
						Checksum = _defaultFileHash
					});
				}
			}
		}

		#endregion

		#region Private Manifest Methods

		// Reload the File Manifest - this is the list that contains a list of all files
		// on disk.
		private void FillFileManifest()
		{
			var manifest = new Dictionary<string, IDiskFile>();

			// Walk the directory to build the manifest
			var fileList = GetFiles(Paths.MediaDirectory).Where(x => x.IndexOf("location.xml", StringComparison.OrdinalIgnoreCase) == -1 &&
					x.IndexOf("attributes.xml", StringComparison.OrdinalIgnoreCase) == -1).ToList();

			if (fileList.Any())
			{
				_logger.Info("Building file manifest.");

				foreach (var file in fileList)
				{
					var diskFile = new DiskFile
					{
						URN = GetUrn(file),
						Checksum = String.Empty
					};

					manifest.Add(diskFile.URN, diskFile);
				}
			}

			// Only the system can update our manifest and its hash, so lock it before the update
			lock (_manifestMutex)
			{
				// Update manifest
				_manifestFiles.Clear();
				// The old dictionary is emptied before the reference is swapped, so any holder of
				// the old reference sees no files.
				_manifestFiles = manifest;
			}
		}
		#endregion

		#region Utility Methods

		private void UnpackDefaultMediaFile()
		{
			string filename;
			var defaultFilePath = ServiceManager.ConfigurationService.GetValue("TorroRen.Library", "LibraryManager.DefaultMediaItem");
			Stream source = null;
			Stream target = null;
			try
			{
				// A missing or absent configured file falls back to the embedded resource ending
				// in "Default.png". If no such resource exists, First throws, and DefaultFileURN
				// ends up null.
				if (String.IsNullOrEmpty(defaultFilePath) || !File.Exists(new Uri(defaultFilePath)))
				{
					// No default file defined. Use default SPLASH default. :)
					filename = "Default.png";
					var path = Assembly.GetExecutingAssembly().GetManifestResourceNames().First(n => n.EndsWith(filename));
					source = Assembly.GetExecutingAssembly().GetManifestResourceStream(path);
				}
				else
				{
					filename = Path.GetFileName(defaultFilePath);
					source = File.OpenRead(new Uri(defaultFilePath));
				}

				using (target = File.OpenWrite(LibraryService.DesignPath(filename), true))
					StreamAssist.Save(source, target, false);

				// The URN is only the file name, so the default file sits at the media root. It is
				// kept by PurgeMediaFiles because it is in the design manifest.
				DefaultFileURN = filename;

				using (var stream = File.OpenRead(LibraryService.DesignPath(filename)))
					_defaultFileHash = CryptoUtil.Md5EncodeStream(stream);
			}
			catch (Exception ex)
			{
				// Handle any/all errors downstream.
				_logger.Warn("Error unpacking default media file", ex);
				// This also clears a URN set before a hashing failure, so HasDefaultFile is true
				// only when both the copy and the hash succeeded.
				DefaultFileURN = null;
			}
			finally
			{
				if (source != null)
					source.Dispose();

				if (target != null)
					target.Dispose();
			}
		}
		/// <summary>
		/// Purge files that are no longer required.
		/// </summary>
		private void PurgeMediaFiles()
		{
			lock (_manifestMutex)
			{
				var filesPurged = 0;
				var directoriesPurged = 0;

				var filesList = _manifestFiles.Values.Select(x => x.URN).Except(_manifestDesigns.Values.Select(x => x.URN), ProjectionEqualityComparer<String>.Create(x => x))
					.Except(_manifestProgrammaticDesigns.Values, ProjectionEqualityComparer<String>.Create(x => x))
					.Where(x => x.IndexOf('/') == -1 && !x.Contains("autogenerated")).ToList();

				filesList.ForEach(ud =>
				{
					if (PurgeFile(LibraryService.DesignPath(ud)))
					{
						filesPurged++;
						_manifestFiles.Remove(ud);

						// Removing a registered zip also removes its extracted files, its folder
						// and its database rows.
						if (ZipFile.IsAZipFileURN(ud) && _manifestZipFiles.ContainsKey(ZipFile.GetZipFileGuidFromURN(ud)))
						{
							var purgedZipFileContents = PurgeZipFileContents(ud);
							filesPurged += purgedZipFileContents.Item1;
							directoriesPurged += purgedZipFileContents.Item2;

							var zipDALC = new ZipFileDALC();
							zipDALC.DeleteZipContentsFromDALC(purgedZipFileContents.Item3);
						}
					}
				});

				// Nested files and directories are purged only while the forward and store
				// manifest has entries.
				if (_manifestForwardAndStoreFiles.Count > 0)
				{
					filesPurged += PurgeForwardAndStoreFiles();
					directoriesPurged += PurgeForwardAndStoreDirectories();
				}

				if (filesPurged > 0)
					_logger.InfoFormat("Purged [{0}] unused files", filesPurged);

				if (directoriesPurged > 0)
					_logger.InfoFormat("Purged [{0}] unused directories", directoriesPurged);
			}
		}

		#endregion

		#region Download Utility

		/// <summary>
		/// The url of the storage container where the design's downloaded media items will be stored.
		/// </summary>
		private static string StorageUrl => ServiceManager.ConfigurationService
				.GetValue("Elnero.Splash.Player.AzureStorage", "DownloadService.StorageUrl", "")
				.TrimTrailingSlash();

		~LibraryManager()
		{
			Dispose(false);
		}

		/// <summary>
		/// Process download of missing manifest files.
		/// </summary>
		private void ProcessDownloads()
		{
			List<IDesignFile> filesToDownload = null;
			List<IAdditionalFile> mirroredFilesToDownload = null;

			lock (_manifestMutex)
			{
				// Choose files that appear in the design manifest
				if (_manifestDesigns.Any())
				{
					// Design files are chosen by URN absence only. Checksum mismatches are handled
					// by RefreshFileManifest deleting the file. When the disk is empty, All
					// returns true, so every design is chosen.
					filesToDownload = _manifestDesigns.Values.Where(x => _manifestFiles.Values.All(y => y.URN != x.URN)).ToList();
				}

				// Choose valid forward and store files that do not exist on disk
				if (_manifestForwardAndStoreFiles.Any())
				{
					// A forward and store file is downloaded again unless the disk copy matches
					// its URN and checksum and the file is flagged as downloaded.
					mirroredFilesToDownload = _manifestForwardAndStoreFiles.Values.Where(x => !_manifestFiles.Values.Any(y => y.URN == x.URN && y.Checksum == x.Checksum && x.IsDownloaded)).ToList();
				}
			}

			// Process single design file downloads
			if (filesToDownload != null)
			{
				foreach (var file in filesToDownload)
				{
					var targetUrl = LibraryService.DesignPath(file.URN);
					// A design whose source URL does not parse as absolute is skipped. It is
					// chosen again on the next refresh because it is still missing.
					if (Uri.TryCreate($"{StorageUrl}/{file.DesignID}", UriKind.Absolute, out Uri sourceUrl))
					{
						var download = new HttpFileDownload(file.DesignID, file.URN, targetUrl, file.DownloadPriority, FileType.Design, file.Checksum, false, sourceUrl);
						ServiceManager.DownloadService.DownloadFile(download);
					}
				}
			}

			// Process mirror file downloads
			if (mirroredFilesToDownload != null)
			{
				// Create mirror download items
				foreach (var localGrouping in mirroredFilesToDownload.GroupBy(x => new { x.FtpServer, x.FtpDirectory, x.LocalFolder, x.Protocol }))
				{
					var downloads = new List<FtpFileDownload>();

					foreach (var file in localGrouping)
					{
						var targetUrl = LibraryService.DesignPath(Path.Combine(localGrouping.Key.LocalFolder, file.FileName));
						var download = new FtpFileDownload(file.FileID, file.FileName, targetUrl, FileDownloadPriority.Media, FileType.Additional, file.FtpServer,
							file.FtpUsername, file.FtpPassword, file.FtpDirectory, file.LocalFolder, file.Protocol)
						{
							DoNotRetry = ServiceManager.NetworkService.IsBehindCloudExtender
						};
						downloads.Add(download);
					}

					ServiceManager.DownloadService.DownloadFiles(downloads);
				}
			}
		}

		private void ProcessProgrammaticDownloads()
		{
			List<KeyValuePair<string, string>> filesToDownload = null;

			lock (_manifestMutex)
			{
				// Choose files that appear in the design manifest
				if (_manifestProgrammaticDesigns.Any())
				{
					filesToDownload = _manifestProgrammaticDesigns.Where(x => _manifestFiles.Values.All(y => y.URN != x.Value)).ToList();
				}
			}

			// Process single design file downloads
			if (filesToDownload != null)
			{
				foreach (var file in filesToDownload)
				{
					string url = file.Value;
					var targetUrl = LibraryService.DesignPath(url);
					if (Uri.TryCreate(file.Key, UriKind.Absolute, out Uri sourceUrl))
					{
						// A new ID is generated on every request, so each programmatic download is
						// distinct even for the same URN.
						var download = new HttpFileDownload(Guid.NewGuid(), url, targetUrl, FileDownloadPriority.ProgrammaticLoop, FileType.Programmatic, sourceUrl);
						ServiceManager.DownloadService.DownloadFile(download);
					}
				}
			}
		}

		private void RestoreZipFilesOnDisk()
		{
			List<IZipFile> zipFileList;

			lock (_manifestMutex)
			{
				// The list is snapshotted under the lock, and unzipping runs outside it because it
				// takes the lock per file and does disk I/O.
				zipFileList = _manifestZipFiles.Values.ToList();
			}

			foreach (var zipFile in zipFileList)
			{
				if (zipFile.AreZipContentsMissingFromDisk())
				{
					PurgeZipFileContents(zipFile.URN);
					lock (_manifestMutex)
						_manifestZipFiles.Remove(zipFile.ZipID);
					ProcessUnzipping(zipFile);
				}
			}
		}
		#endregion

		#region Download Events
		private static IEnumerable<string> GetFiles(string directory)
		{
			var ret = new List<string>();

			ret.AddRange(Directory.GetFiles(directory).Select(df => df));

			foreach (var innerDirectory in Directory.GetDirectories(directory))
			{
				ret.AddRange(GetFiles(innerDirectory));
			}

			return ret;
		}

		/// <summary>
		/// The media directory is stripped in both slash styles, then leading separators. For
		/// example, with media directory "C:\Media", "C:\Media\abc\x.png" gives "abc/x.png".
		/// </summary>
		public static string GetUrn(string file)
		{
			// It doesn't matter what's in the Media directory when the change event is raised, we only care about what is below the design-id folder
			var targetUriStr = file;
			var trimString1 = Paths.MediaDirectory;
			var trimString2 = Paths.MediaDirectory.Replace("\\", "/");

			return targetUriStr
				.Replace(trimString1, string.Empty)
				.Replace(trimString2, string.Empty)
				.TrimStart('/', '\\')
				.Replace('\\', '/');
		}

		private void RefreshZipFileManifest()
		{
			var zipDALC = new ZipFileDALC();
			var zipContents = zipDALC.ReadZipContentsFromDALC();

			lock (_manifestMutex)
			{
				_manifestZipFiles.Clear();
				foreach (var zippedContent in zipContents)
				{
					if (_manifestZipFiles.ContainsKey(ZipFile.GetZipFileGuidFromURN(zippedContent.URN)))
					{
						_manifestZipFiles[ZipFile.GetZipFileGuidFromURN(zippedContent.URN)].ZipFileContent.Add(new DiskFile { URN = zippedContent.URN, Checksum = zippedContent.Checksum });
					}
					else
					{
						// If no zip on disk owns this content, the entry is dropped. The next
						// content row for the same zip tries the lookup again.
						var zipFile = GenerateZipFromZipContent(zippedContent);
						if (zipFile != null)
						{
							zipFile.ZipFileContent.Add(new DiskFile { URN = zippedContent.URN, Checksum = zippedContent.Checksum });
							_manifestZipFiles.Add(ZipFile.GetZipFileGuidFromURN(zippedContent.URN), zipFile);
						}
					}
				}

				// This runs under _manifestMutex. ProcessUnzipping takes the lock again on the
				// same thread, which Monitor allows.
				CheckForMissingZipFilesInCache();
			}
		}

		private void CheckForMissingZipFilesInCache()
		{
			var filesWithoutZipLinked = _manifestFiles.Keys.Where(fileOnDisk => ZipFile.IsAZipFileURN(fileOnDisk))
				.Where(fileOnDiskThatAreZips => _manifestZipFiles.Keys.All(registeredZipFile => registeredZipFile != ZipFile.GetZipFileGuidFromURN(fileOnDiskThatAreZips))).ToList();

			foreach (var zip in filesWithoutZipLinked)
			{
				var zipFileGuid = ZipFile.GetZipFileGuidFromURN(zip);
				// Zip URNs whose ID parses to Guid.Empty are skipped. Any other unregistered zip
				// gets its folder wiped and is extracted again.
				if (zipFileGuid != Guid.Empty)
				{
					_logger.Warn(
						$"Could not find any record of zip file {zip} in the cache.db. The zip will be re-extracted");

					var outputZipFolder = Path.Combine(Paths.MediaDirectory,
						ZipFile.GetZipFileGuidAsString(zip));

					PurgeDirectory(outputZipFolder);

					ProcessUnzipping(new ZipFile(zipFileGuid, zip, Elnero.Playback.Client.Shared.IO.Provider.File, Elnero.Playback.Client.Shared.IO.Provider.Directory));
				}
			}
		}

		private void ProcessUnzipping(IZipFile zipFile)
		{
			// Each extracted file is rehashed from disk, and its manifest entry is created or
			// updated with that hash.
			foreach (var contentAddedToZip in zipFile.Unzip(Paths.MediaDirectory))
			{
				var contentURN = GetUrn(contentAddedToZip);

				string hashOfNewlyExtractedFile;
				using (var stream = File.OpenRead(LibraryService.DesignPath(contentURN)))
					hashOfNewlyExtractedFile = CryptoUtil.Md5EncodeStream(stream);

				lock (_manifestMutex)
				{
					if (_manifestFiles.ContainsKey(contentURN))
					{
						_manifestFiles[contentURN].Checksum = hashOfNewlyExtractedFile;
						zipFile.ZipFileContent.Add(_manifestFiles[contentURN]);
					}
					else
					{
						var diskFile = new DiskFile { URN = contentURN, Checksum = hashOfNewlyExtractedFile };
						_manifestFiles.Add(contentURN, diskFile);
						zipFile.ZipFileContent.Add(diskFile);
					}
				}
			}

			lock (_manifestMutex)
			{
				// Add throws if this zip ID is already registered, so an existing entry has to be
				// removed before unzipping again.
				_manifestZipFiles.Add(zipFile.ZipID, zipFile);
			}
			var zipDALC = new ZipFileDALC();
			zipDALC.SaveZipContentsToDALC(zipFile);
		}

		// Initialisation includes checking for zip file content when none is registered in our manifest.
		// This helper method attempts to create a zip file associated with the given zippedContent
		private IZipFile GenerateZipFromZipContent(IDiskFile zippedContent)
		{
			var zipFileId = ZipFile.GetZipFileGuidFromURN(zippedContent.URN);
			try
			{
				lock (_manifestMutex)
				{
					// First throws InvalidOperationException when no manifest file owns the
					// content. That case is turned into a null result below.
					var zipFile = _manifestFiles.Values.First(x => ZipFile.DoesZipContentBelongToZipFile(x.URN, zippedContent.URN));
					return new ZipFile(zipFileId, zipFile.URN, Elnero.Playback.Client.Shared.IO.Provider.File, Elnero.Playback.Client.Shared.IO.Provider.Directory);
				}
			}
			catch (InvalidOperationException)
			{
				_logger.DebugFormat("Unable to find Zip File belonging to zipped content: {0}", zippedContent.URN);
				return null;
			}
			catch (ArgumentException e)
			{
				_logger.DebugFormat(e.Message);
				return null;
			}
		}

		public void RefreshForwardAndStoreFileManifest()
		{
			var forwardAndStoreFileManifest = ServiceManager.ForwardAndStoreService.GetForwardAndStoreFiles();

			lock (_manifestMutex)
			{
				_manifestForwardAndStoreFiles.Clear();

				foreach (var forwardAndStoreFile in forwardAndStoreFileManifest)
				{
					if (!_manifestForwardAndStoreFiles.ContainsKey(forwardAndStoreFile.FileID))
					{
						var data = new AdditionalFile
						{
							FileID = forwardAndStoreFile.FileID,
							FileName = forwardAndStoreFile.FileName,
							LocalFolder = forwardAndStoreFile.LocalFolder,
							FtpServer = forwardAndStoreFile.FtpServer,
							FtpUsername = forwardAndStoreFile.FtpUsername,
							FtpPassword = forwardAndStoreFile.FtpPassword,
							FtpDirectory = forwardAndStoreFile.FtpDirectory,
							Protocol = forwardAndStoreFile.Protocol,
							LastModifiedOnUtc = forwardAndStoreFile.LastModifiedOnUtc,
							Checksum = forwardAndStoreFile.Checksum,
							DurationInMs = forwardAndStoreFile.DurationInMs,
							Width = forwardAndStoreFile.Width,
							Height = forwardAndStoreFile.Height,
							GetFileInfo = forwardAndStoreFile.GetFileInfo,
							IsDownloaded = forwardAndStoreFile.IsDownloaded
						};

						_manifestForwardAndStoreFiles.Add(forwardAndStoreFile.FileID, data);
					}
				}
			}
		}

		/// <summary>
		///     Reloads the programmatic design manifest.
		/// </summary>
		private void RefreshProgrammaticDesignManifest()
		{
			var programmaticManifest = ServiceManager.PlaylistService.GetProgrammaticDesigns();

			lock (_manifestMutex)
			{
				_manifestProgrammaticDesigns.Clear();
				foreach (var programmaticDesign in programmaticManifest)
				{
					// ignore designs that have not been refreshed in more than a week
					if (programmaticDesign.LastUpdate > DateTime.Now.AddDays(-7) && !_manifestProgrammaticDesigns.ContainsKey(programmaticDesign.MediaUrl))
					{
						_manifestProgrammaticDesigns.Add(programmaticDesign.MediaUrl, programmaticDesign.FileUrn);
					}
				}
			}
		}

		private void ProcessDownloadedFile(FileDownload file)
		{
			ProcessDownloadedFiles(new List<FileDownload> { file });
		}

		private void ProcessDownloadedFileGroup(FileDownloadGroup group)
		{
			ProcessDownloadedFiles(group.Files);
		}

		private void ProcessDownloadedFiles(List<FileDownload> files)
		{
			var forwardAndStoreFiles = new List<IForwardAndStoreFile>();
			// Target paths are flagged in the shared FilesBeingMoved list, which is guarded by the
			// static Mutex, for the whole move. The finally block always unflags them.
			var filesInProgress = files.Select(x => x.TargetUri).ToList();

			try
			{
				// Tell the service not to delete these files because they are being downloaded straight into the media directory
				lock (Mutex)
					ServiceManager.DownloadService.FilesBeingMoved.AddRange(filesInProgress);

				foreach (var file in files)
				{
					// Special Case for Design, ForwardAndStore and Programmatic media files
					if (file.FileType == FileType.Design || file.FileType == FileType.Additional || file.FileType == FileType.Programmatic)
					{
						var getFileInfo = false;

						// File downloaded. Store it in the manifest.
						TryCopyFile(file);

						lock (_manifestMutex)
						{
							// for normal design files, default design files and programmatic files
							if (_manifestFiles.ContainsKey(file.Urn))
							{
								// update existing entry
								_manifestFiles[file.Urn].Checksum = file.Checksum;
							}
							else
							{
								// create new entry
								var diskFile = new DiskFile { URN = file.Urn, Checksum = file.Checksum };
								_manifestFiles.Add(diskFile.URN, diskFile);
							}

							// for forward and store files
							if (file.FileType == FileType.Additional && _manifestForwardAndStoreFiles.ContainsKey(file.FileID))
							{
								var forwardAndStoreFile = _manifestForwardAndStoreFiles[file.FileID];
								forwardAndStoreFile.IsDownloaded = true;
								forwardAndStoreFile.Checksum = file.Checksum;

								getFileInfo = forwardAndStoreFile.GetFileInfo;
							}
						}

						// only process forward and store files that are downloaded
						if (file.FileType == FileType.Additional)
						{
							var forwardAndStoreFile = new ForwardAndStoreFile
							{
								FileID = file.FileID,
								Checksum = file.Checksum
							};

							if (getFileInfo)
							{
								// Media probing runs outside _manifestMutex.
								UpdateFileInfo(file.TargetUri, forwardAndStoreFile);
							}

							forwardAndStoreFiles.Add(forwardAndStoreFile);
						}
					}
					else
					{
						// Other file types are not expected here
						System.Diagnostics.Debug.Fail("Unhandled Download Type");
					}
				}

				if (forwardAndStoreFiles.Any())
				{
					ServiceManager.ForwardAndStoreService.SetFilesAsDownloaded(forwardAndStoreFiles);
				}
			}
			finally
			{
				// Downloaded files that are yet to be moved to Media need to be flagged so they arn't deleted
				// by the service before they have been moved to media
				if (filesInProgress.Count > 0)
				{
					// Finished with the files
					lock (Mutex)
						ServiceManager.DownloadService.FilesBeingMoved.RemoveAll(filesInProgress.Contains);
				}
			}
		}

		//The max number of times to try a move for the file that's hit its timeout
		private const int MaxCopyAttemptsForFileInGroup = 30;

		private static void TryCopyFile(FileDownload file)
		{
			bool success = false;

			var currentAttempts = 0;
			while (!success && currentAttempts < MaxCopyAttemptsForFileInGroup)
			{
				try
				{
					// Create the target directory
					if (!Elnero.Playback.Client.Shared.IO.Directory.Exists(file.TargetUri.LocalPath))
						Elnero.Playback.Client.Shared.IO.Directory.Create(Path.GetDirectoryName(file.TargetUri.LocalPath));

					// If the downloaded file is already gone, nothing is copied and the attempt
					// still counts as success.
					if (Elnero.Playback.Client.Shared.IO.File.Exists(file.DownloadUri))
					{
						_logger.Debug($"Moving file from '{file.DownloadUri}' to '{file.TargetUri}'.");
						Elnero.Playback.Client.Shared.IO.File.Copy(file.DownloadUri, file.TargetUri, true);
						Elnero.Playback.Client.Shared.IO.File.Delete(file.DownloadUri);
					}

					success = true;

				}
				catch (Exception ex)
				{
					HandleFailedMove(file, currentAttempts, ex);
					currentAttempts++;
				}
			}
		}

		private static void HandleFailedMove(FileDownload file , int attempts , Exception e)
		{
			// This gives at most 30 tries. The first failure is logged. Failures 1 to 28 only
			// sleep. The thirtieth failure (attempts == 29) throws instead of sleeping, after
			// about 29 × 10 s = 290 s of waiting. The throw leaves ProcessDownloadedFiles, so the
			// rest of that group is skipped.
			if (attempts == 0)
			{
				_logger.Debug($"Failed moving file from '{file.DownloadUri}' to '{file.TargetUri}'. Will retry.", e);
			}
			else if (attempts == (MaxCopyAttemptsForFileInGroup - 1))
			{
				throw new Exception($"Failed moving file from '{file.DownloadUri}' to '{file.TargetUri}' after {MaxCopyAttemptsForFileInGroup} attempts.", e);
			}
			Thread.Sleep(10000); // 10 seconds
		}

		/// <summary>
		/// Purges files which exist in the temp directory.
		/// </summary>
		private void PurgeTempDirectory()
		{
			var files = System.IO.Directory.GetFiles(Paths.TempDirectory);

			for (int i = 0; i < files.Length; i++)
			{
				var file = files[i];
				// A temp file is kept only when its name equals a current design ID in
				// Guid.ToString() form, compared case-sensitively. All temp subdirectories are
				// removed.
				if (_manifestDesigns.All(x => x.Key.ToString() != Path.GetFileName(file)))
				{
					PurgeFile(new Uri(file));
				}
			}

			var directories = System.IO.Directory.GetDirectories(Paths.TempDirectory);
			foreach (var dir in directories)
			{
				PurgeDirectory(dir);
			}
		}

		/// <summary>
		/// This never throws. It returns true only when an existing file was deleted, and callers
		/// count and drop manifest entries only on true.
		/// </summary>
		private static bool PurgeFile(Uri path)
		{
			try
			{
				if (File.Exists(path))
				{
					_logger.DebugFormat("Purging file {0}", path.LocalPath);
					File.Delete(path);

					return true;
				}
			}
			catch (Exception ex)
			{
				_logger.Warn("Error deleting file", ex);
			}

			return false;
		}

		/// <summary>
		/// This never throws. It returns true only when an existing directory was deleted
		/// recursively.
		/// </summary>
		private static bool PurgeDirectory(string name)
		{
			try
			{
				if (Directory.Exists(name))
				{
					_logger.DebugFormat("Purging directory {0}", name);
					Directory.Delete(name, true);

					return true;
				}
			}
			catch (Exception ex)
			{
				_logger.Warn("Error deleting directory", ex);
			}

			return false;
		}

		private int PurgeForwardAndStoreFiles()
		{
			var filesPurged = 0;

			var zipURNs = new List<string>();

			lock (_manifestMutex)
			{
				foreach (var zip in _manifestZipFiles.Values)
				{
					zip.ZipFileContent.ForEach(file => zipURNs.Add(file.URN));
				}

				// Choose files that are removed from design and forward and store manifests
				var designAndFnsFilesList = _manifestFiles.Values.Select(x => x.URN).Except(_manifestForwardAndStoreFiles.Values.Select(x => x.URN), ProjectionEqualityComparer<String>.Create(x => x))
					.Except(zipURNs, StringComparer.OrdinalIgnoreCase).Where(x => x.IndexOf('/') > -1).ToList();

				designAndFnsFilesList.ForEach(ud =>
				{
					if (PurgeFile(LibraryService.DesignPath(ud)))
					{
						filesPurged++;
						// The manifest entry is dropped only when the file was actually deleted. A
						// failed delete is retried on the next purge.
						_manifestFiles.Remove(ud); //wait so we dont purge files we're delibritely downloading forever
					}
				});
			}

			return filesPurged;
		}

		private Tuple<int, int, IZipFile> PurgeZipFileContents(string zipURN)
		{
			var filesPurged = 0;
			var directoriesPurged = 0;

			var zipId = ZipFile.GetZipFileGuidAsString(zipURN);

			lock (_manifestMutex)
			{
				_logger.DebugFormat("Purging zip file contents for {0}", zipURN);
				// This throws KeyNotFoundException if the zip is not registered, so callers check
				// or take the ID from _manifestZipFiles.
				_manifestZipFiles[new Guid(zipId)].ZipFileContent.ForEach(file =>
				{
					if (PurgeFile(LibraryService.DesignPath(file.URN)))
					{
						filesPurged++;
						_manifestFiles.Remove(file.URN);
					}
				});

				// Delete the zips contents from the dALC because we may restore on the design folder after this.
				var zipFile = new ZipFile(_manifestZipFiles[new Guid(zipId)]);

				// Now try to delete the zip folder from Media folder.
				if (PurgeDirectory(Path.Combine(Paths.MediaDirectory, zipId)))
				{
					_logger.DebugFormat("Purging zip file directory for {0}", zipURN);
					// Only remove the zip file if we actually delete the folder so that files aren't orphaned in the design manifest unless they are gone.
					_manifestZipFiles.Remove(new Guid(zipId));
					directoriesPurged++;
				}

				return new Tuple<int, int, IZipFile>(filesPurged, directoriesPurged, zipFile);
			}
		}

		/// <summary>
		/// This loop cleans up local folders that are no longer in use by any forward and store manifest files.
		/// 
		/// It's insufficient to rely on per-file purge because a group of these files may be part of a playlist, hence we need
		/// to ensure all files are cleared, before clearing the folder.
		/// </summary>
		private int PurgeForwardAndStoreDirectories()
		{
			var directoriesPurged = 0;

			// We want to minimum number of directories possible. End nodes of the tree will
			// be a common and unique "localFolder" in forward and store manifest files.
			// All non-unique parents can be removed as we end with all leaves of the
			// original tree. e.g. "abc/def/ghi" and "abc/def/jkl" will only end
			// with "abc/def/ghi" and "abc/def/jkl" i.e. "abc/def" will be removed.
			var directoryRoot = new DirectoryInfo(Paths.MediaDirectory);
			var directoriesLookup = new Dictionary<string, string>();
			List<string> localFolders;
			var zipDirectories = new List<string>();
			lock (_manifestMutex)
			{
				// Create list of all local folder values in forward and store manifest
				localFolders = _manifestForwardAndStoreFiles.Values.Select(x => x.LocalFolder).Distinct().ToList();

				// Create list of all zip files that should be kept.
				foreach (var zipFile in _manifestZipFiles.Values)
				{
					zipDirectories.Add(Path.Combine(Paths.MediaDirectory, ZipFile.GetZipFileGuidAsString(zipFile.URN)));
				}
			}

			foreach (var localDir in localFolders)
			{
				if (!directoriesLookup.ContainsKey(localDir))
				{
					directoriesLookup.Add(localDir, localDir);

					// Remove the leave nodes working our way up to the root directory.
					var localFolderPath = new DirectoryInfo(Path.Combine(Paths.MediaDirectory, localDir));
					var parent = localFolderPath.Parent;

					// Each local folder and every ancestor up to the media root go into the
					// lookup. For example, "abc/def/ghi" adds "abc/def/ghi", "abc/def" and "abc".
					// The walk stops early once it reaches an ancestor that is already recorded.
					while (parent != null && parent.FullName != directoryRoot.FullName)
					{
						// format parent to URN
						var parentUrn = GetUrn(parent.FullName);

						if (!directoriesLookup.ContainsKey(parentUrn))
						{
							directoriesLookup.Add(parentUrn, parentUrn);
							parent = parent.Parent;
						}
						else
						{
							// prevent looping 
							parent = null;
						}
					}
				}
			}

			// Only top-level media directories are examined. A top-level folder survives if it is
			// a zip folder (matched case-insensitively) or if it is a local folder or an ancestor
			// of one. Everything else is deleted recursively.
			Directory.GetDirectories(Paths.MediaDirectory).Except(zipDirectories, StringComparer.OrdinalIgnoreCase)
					.Where(x => !directoriesLookup.ContainsKey(GetUrn(x))).ToList().ForEach(ud =>
				{
					if (PurgeDirectory(ud))
					{
						directoriesPurged++;
					}
				});
			
			return directoriesPurged;
		}

		public void CompareForwardAndStoreFiles(List<IForwardAndStoreFile> files)
		{
			lock (_manifestMutex)
			{
				// Get old files to delete
				var filesToDelete = new List<Guid>();
				foreach (var localFolder in files.GroupBy(x => x.LocalFolder))
				{
					// Deletions happen only within local folders present in the incoming list.
					// Folders absent from it keep their entries. For example, a manifest with
					// A{1,2} and B{3} and an input of A{2,4} deletes only 1.
					filesToDelete.AddRange(_manifestForwardAndStoreFiles.Where(x => x.Value.LocalFolder == localFolder.Key).Select(x => x.Key).Except(files.Where(x => x.LocalFolder == localFolder.Key).Select(x => x.FileID)).ToList());
				}

				// determine what's changed
				var filesToUpdate = files.Where(x => !_manifestForwardAndStoreFiles.Values.Any(y => y.FileID == x.FileID && y.URN == x.URN && y.Checksum == x.Checksum)).ToList();

				// update database
				ServiceManager.ForwardAndStoreService.SaveForwardAndStoreFiles(filesToDelete, filesToUpdate, files);

				// update memory manifest
				foreach (var file in filesToUpdate)
				{
					// FTP connection fields are not copied into these entries.
					var data = new AdditionalFile
					{
						FileID = file.FileID,
						FileName = file.FileName,
						LocalFolder = file.LocalFolder,
						LastModifiedOnUtc = file.LastModifiedOnUtc,
						Checksum = file.Checksum,
						DurationInMs = file.DurationInMs,
						Width = file.Width,
						Height = file.Height,
						GetFileInfo = file.GetFileInfo
					};

					if (_manifestForwardAndStoreFiles.ContainsKey(data.FileID))
					{
						_manifestForwardAndStoreFiles[data.FileID] = data;
					}
					else
					{
						_manifestForwardAndStoreFiles.Add(data.FileID, data);
					}
				}

				foreach (var file in filesToDelete)
				{
					_manifestForwardAndStoreFiles.Remove(file);
				}
			}
		}

		public IAdditionalFile GetLatestForwardAndStoreFile(string ftpServer, string ftpDirectory, string localFolder, string nameFilter, int? expirationDelayInMin)
		{
			Regex regex = null;

			if (!string.IsNullOrEmpty(nameFilter))
			{
				// A filter like "*.jpg" becomes "^.*\.jpg$". Only '*' acts as a wildcard, and
				// every other character is matched literally.
				regex = new Regex("^" + Regex.Escape(nameFilter).Replace("\\*", ".*") + "$");
			}

			IAdditionalFile latestFile = null;
			lock (_manifestMutex)
			{
				foreach (var file in _manifestForwardAndStoreFiles.Values)
				{
					if (file.LocalFolder == localFolder)
					{
						if (regex == null || regex.IsMatch(file.FileName))
						{
							var adjustedFilemtime = FtpListParser.AdjustTimestampToWithinLastYear(file.LastModifiedOnUtc);

							// Expiry is tested on the adjusted timestamp. The newest-file choice
							// below compares the raw LastModifiedOnUtc.
							if (!expirationDelayInMin.HasValue || (adjustedFilemtime.AddMinutes(expirationDelayInMin.Value) >= DateTime.UtcNow))
							{
								if (latestFile == null || file.LastModifiedOnUtc > latestFile.LastModifiedOnUtc)
								{
									latestFile = file;
								}
							}
						}
					}
				}
			}

			return latestFile;
		}

		private static void UpdateFileInfo(Uri targetUri, IForwardAndStoreFile forwardAndStoreFile)
		{
			var mediaInfoRunner = new MediaInfoRunner();
			var mediaInfo = mediaInfoRunner.GetFileDuration(targetUri.ToString());

			if (mediaInfo.DurationInMs > 0)
			{
				// Add a minimum of 5 seconds to account for lossy conversions such as currently experienced with mp3
				forwardAndStoreFile.DurationInMs = (int)(mediaInfo.DurationInMs >= 5000 ? mediaInfo.DurationInMs : forwardAndStoreFile.DurationInMs = 5000);
			}

			if (mediaInfo.Width > 0 && mediaInfo.Height > 0)
			{
				forwardAndStoreFile.Height = mediaInfo.Height;
				forwardAndStoreFile.Width = mediaInfo.Width;
			}
		}

		#endregion

		#region Play Log DataObject
		private class PlayLogDataObject : BaseDataObject
		{
			private const string TableName = "PlayLogDataObject";

			internal const string UpdateSql = @"insert or replace into CorePlayLog ( 
                                                    PlayerID, DesignID, BookingID, Played, ZoneID , TakeOverID ) values ( 
                                                    @PlayerID, @DesignID, @BookingID, @Played, @ZoneID, @TakeOverID )";

			private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();

			private static readonly string[] Columns =
			{
				"PlayerID",
				"DesignID",
				"BookingID",
				"Played",
				"ZoneID",
				"TakeOverID"
			};

			internal static readonly string SelectSql;
			#region Instance Properties

			internal Guid PlayerID { get; set; }

			internal Guid DesignID { get; set; }

			internal Guid? BookingID { get; set; }

			internal Guid? ZoneID { get; set; }

			internal Guid? TakeOverID { get; set; }

			internal long Played { get; set; }
			#endregion

			#region Static Generation

			internal static readonly Func<IDataRecord, PlayLogDataObject> Read
				= record =>
				{
					var row = new object[SelectColumnCache.Count];
					record.GetValues(row);
					return
						  new PlayLogDataObject
						  {
							  PlayerID = row.GetValue<Guid>(SelectColumnCache["PlayerID"]),
							  DesignID = row.GetValue<Guid>(SelectColumnCache["DesignID"]),
							  BookingID = row.GetValue<Guid?>(SelectColumnCache["BookingID"]),
							  Played = row.GetValue<long>(SelectColumnCache["Played"]),
							  ZoneID = row.GetValue<Guid?>(SelectColumnCache["ZoneID"]),
							  TakeOverID = row.GetValue<Guid?>(SelectColumnCache["TakeOverID"])
						  };
				};

			#endregion

			#region Static Initialiser

			static PlayLogDataObject()
			{
				BaseDataObject.PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
			}
			#endregion

			#region Methods

			public static readonly Func<PlayLogDataObject, IDalc, IEnumerable<IDbDataParameter>>
				GenerateParameters = (instance, dalc) =>
					new List<IDbDataParameter>
					{
						dalc.CreateInParameter("@PlayerID", DbType.Guid),
						dalc.CreateInParameter("@DesignID", DbType.Guid),
						dalc.CreateInParameter("@BookingID", DbType.Guid),
						dalc.CreateInParameter("@Played", DbType.Int64),
						dalc.CreateInParameter("@ZoneID", DbType.Guid),
						dalc.CreateInParameter("@TakeOverID", DbType.Guid)
					};

			public static readonly Action<PlayLogDataObject, IList<IDbDataParameter>> FillParameters
				= (instance, parameters) =>
				{
					parameters.First(p => p.ParameterName == "@PlayerID").Value = instance.PlayerID;
					parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
					parameters.First(p => p.ParameterName == "@BookingID").Value = instance.BookingID;
					parameters.First(p => p.ParameterName == "@Played").Value = instance.Played;
					parameters.First(p => p.ParameterName == "@ZoneID").Value = instance.ZoneID;
					parameters.First(p => p.ParameterName == "@TakeOverID").Value = instance.TakeOverID;
				};
			#endregion
		}
		#endregion

		#region Design File DataObject

		private class DesignFileDataObject : BaseDataObject
		{
			private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();

			private static readonly string[] Columns =
			{
				"DesignID",
				"URN",
				"Checksum",
				"DownloadPriority",
				"ExternalAdditionalFilesFolderName"
			};

			private const string TableName = "CoreDesigns";

			internal static readonly string SelectSql;
			#region Instance Properties

			internal Guid DesignID { get; private set; }

			internal string URN { get; private set; }

			internal string Checksum { get; private set; }

			internal int DownloadPriority { get; private set; }

			internal string ExternalAdditionalFilesFolderName { get; private set; }
			#endregion

			#region Static Generation

			internal static readonly Func<IDataRecord, DesignFileDataObject> Read
				= record =>
				{
					var row = new object[SelectColumnCache.Count];
					record.GetValues(row);
					return
						  new DesignFileDataObject
						  {
							  DesignID = row.GetValue<Guid>(SelectColumnCache["DesignID"]),
							  URN = row.GetValue<string>(SelectColumnCache["URN"]),
							  Checksum = row.GetValue<string>(SelectColumnCache["Checksum"]),
							  DownloadPriority = row.GetValue<int>(SelectColumnCache["DownloadPriority"]),
							  ExternalAdditionalFilesFolderName = row.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFolderName"]),
						  };
				};

			#endregion

			#region Static Initialiser

			static DesignFileDataObject()
			{
				BaseDataObject.PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);

				// Dont download files that should be played like a native file instead
				SelectSql += " where PlayExternalFileAsDesign = 0";
			}
			#endregion
		}
		#endregion
	}
}

/*
 * Keeps a store of file records mirrored from FTP folders in step with the designs that reference
 * them. SyncForwardAndStoreFiles picks the designs whose refresh time has come and groups them by
 * server and then by remote directory. It lists each directory once over a single shared FTP
 * connection, chooses which listed files each local folder needs, writes new or changed records
 * and deletes records no longer wanted. An in-memory map of last run times per design drives both
 * the due check and GetNextInterval, and the longest stored play duration is cached and refreshed
 * whenever records are saved.
 */
namespace Elnero.Playback.Client.Shared.ForwardAndStore
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.ServiceModel;
	using System.Text.RegularExpressions;

	using Communication;
	using Communication.Interfaces;
	using Communication.Ftp;

	using EventLog.Interface;
	using Interfaces;
	using Logging;

	/// <summary>
	/// Holds one FTP helper from the factory for its whole life, so servers are connected, listed
	/// and disconnected one after another through it.
	/// </summary>
	public class ForwardAndStoreManager : IForwardAndStoreManager
	{
		private const string DefaultFilePattern = "*";

		/// <summary>
		/// Zero means not yet known: the getter then asks the repository, so a cached value of zero
		/// is re-read on every access.
		/// </summary>
		private int _longestDesignDurationMs;

		public int LongestDesignDurationMs
		{
			get
			{
				if (_longestDesignDurationMs == 0)
				{
					_longestDesignDurationMs = _repository.GetLongestForwardAndPlayDuration();
				}

				return _longestDesignDurationMs;
			}

			private set
			{
				_longestDesignDurationMs = value;
			}
		}

		private readonly IForwardAndStoreRepository _repository;
		private readonly IFtpHelper _ftpHelper;
		private readonly ILogger _logger;

		private readonly IPlayerEventLogger _playerEventLogger;
		/// <summary>
		/// Local time of the last sync attempt per design ID; a design absent here counts as due at
		/// once. The map lives only in this instance, so a new manager treats every design as due.
		/// </summary>
		private readonly Dictionary<Guid, DateTime> _lastRunTimesPerDesign = new Dictionary<Guid, DateTime>();

		/// <summary>
		/// Guards the run-time update together with the refresh stamp, and the repository save in
		/// SaveForwardAndStoreFiles.
		/// </summary>
		private readonly object _saveLock = new object();

		private readonly bool _withExtraLogs;

		public ForwardAndStoreManager(IForwardAndStoreRepository repository, IFtpHelperFactory ftpHelperFactory, ILogger logger, IPlayerEventLogger playerEventLogger, bool withExtraLogses = false)
		{
			_logger = logger;
			_playerEventLogger = playerEventLogger;
			_repository = repository;
			_ftpHelper = ftpHelperFactory.GetFtpHelper();
			_withExtraLogs = withExtraLogses;
		}

		public void SyncForwardAndStoreFiles(List<Models.Design> designs, List<Models.ProgrammaticDesign> programmaticDesigns, TimeSpan defaultInterval)
		{
			try
			{
				var sourceInfoToRefresh = this.GetDesignsWithForwardAndStoreInfoDueToRefresh(designs, programmaticDesigns, defaultInterval);

				if (!sourceInfoToRefresh.Any())
				{
					_logger.Info("Found no F&S designs scheduled to update it's content");
					return;
				}

				// Designs sharing an FtpServerGroup key built from server, user, password and
				// protocol fall into one group, so that server is connected once per sync.
				var sourceFtpServerGrouped = sourceInfoToRefresh.GroupBy(x =>
					new Models.FtpServerGroup
					{
						ServerUrl = x.FtpServer,
						Username = x.FtpUsername,
						Password = x.FtpPassword,
						Protocol = x.Protocol
					});

				foreach (var server in sourceFtpServerGrouped)
				{
					SyncFilesFromFtpServer(server);
				}

				// Run times are stamped for every due design, including those whose server could
				// not be connected or whose listing failed to parse. Such a design then waits for
				// its next due time before another try.
				lock (_saveLock)
				{
					UpdateRunTimesPerDesign(sourceInfoToRefresh);
					UpdateLastRefreshUtcTime();
				}
			}
			catch (Exception ex)
			{
				// Any other failure, even from a single server, ends the whole sync here before
				// run times are stamped, so all due designs stay due and later servers are not
				// visited.
				_logger.Error("Error processing forward and store files.", ex);
			}
		}

		/// <summary>
		/// Stamps each design with the local DateTime.Now; a design listed twice just overwrites
		/// the same entry.
		/// </summary>
		private void UpdateRunTimesPerDesign(IEnumerable<Models.Design> sourceInfoToRefresh)
		{
			foreach (var server in sourceInfoToRefresh)
			{
				if (_lastRunTimesPerDesign.ContainsKey(server.DesignID))
				{
					_lastRunTimesPerDesign[server.DesignID] = DateTime.Now;
				}
				else
				{
					_lastRunTimesPerDesign.Add(server.DesignID, DateTime.Now);
				}
			}
		}

		/// <summary>
		/// Connects, syncs each remote directory of the group in turn, then disconnects in the
		/// finally block, even after a failed connect. A parsing failure is written to the player
		/// event log and skips the server's remaining directories; other exceptions pass to the
		/// caller.
		/// </summary>
		private void SyncFilesFromFtpServer(IGrouping<Models.FtpServerGroup, Models.Design> ftpServerInfo)
		{
			try
			{
				if (!TryConnectToFtpServer(ftpServerInfo.Key.ServerUrl, ftpServerInfo.Key.Username, ftpServerInfo.Key.Password, ftpServerInfo.Key.Protocol))
				{
					return;
				}

				// Designs of one server are split by remote directory so each directory is listed
				// once for all designs reading it.
				var groupByFolder = ftpServerInfo.GroupBy(x => x.FtpDirectory);


				foreach (var folder in groupByFolder)
				{
					SyncFilesFromFtpFolder(ftpServerInfo.Key, folder);
				}
			}
			catch (FtpParsingException parsingException)
			{
				_playerEventLogger.WriteApplicationError(parsingException, "Failed to parse the list from ftp server " + ftpServerInfo.Key.ServerUrl);
			}
			finally
			{
				_ftpHelper.Disconnect();
			}
		}

		private void SyncFilesFromFtpFolder(Models.FtpServerGroup ftpServerInfo, IGrouping<string, Models.Design> ftpFolderInfo)
		{
			// If any design reading this directory takes external additional files, the whole
			// directory is listed without pattern filtering, and Save then removes records by
			// absence rather than through the not-needed list.
			var getWholeFolder = ftpFolderInfo.Any(x => x.EnableExternalAdditionalFiles);
			var filePatterns = this.GetFilePatternRegexes(ftpFolderInfo);

			List<FtpFileResult> filesToDownloadFromServer;

			if (!TryListFilesFromFtpServer(ftpServerInfo, ftpFolderInfo.Key, getWholeFolder, filePatterns, out filesToDownloadFromServer))
			{
				return;
			}

			Dictionary<string, List<FtpFileResult>> filesToDownloadByLocalFolder;
			Dictionary<string, List<FtpFileResult>> filesNotNeededByLocalFolder;

			this.FilterMatchingFiles(ftpFolderInfo, filesToDownloadFromServer, filePatterns, out filesToDownloadByLocalFolder, out filesNotNeededByLocalFolder);

			// Existing records are keyed by file name and local folder; ToDictionary throws if the
			// repository returns two records with the same pair.
			var allAdditionalFiles = this._repository.GetForwardAndStoreFilesForFolder(ftpServerInfo.ServerUrl, ftpFolderInfo.Key);
			var additionalFilesDictionary = allAdditionalFiles.ToDictionary(x => new Tuple<string, string>(x.FileName, x.LocalFolder), x => x);

			var allFilesToUpdate = new List<Models.ForwardAndStoreFile>();
			foreach (var kvp in filesToDownloadByLocalFolder)
			{
				// Each local folder is matched against the existing records on its own, since
				// records are keyed by name and local folder.
				var filesToUpdate = this.ProcessLocalFolderFiles(ftpServerInfo, ftpFolderInfo, kvp.Key, kvp.Value, additionalFilesDictionary);
				allFilesToUpdate.AddRange(filesToUpdate);
			}

			Save(filesToDownloadByLocalFolder, getWholeFolder, allFilesToUpdate, filesNotNeededByLocalFolder, allAdditionalFiles, additionalFilesDictionary);
		}

		/// <summary>
		/// Deletes first, then saves the updated records without recomputing their downloaded flag
		/// and without clearing the store.
		/// </summary>
		private void Save(IDictionary<string, List<FtpFileResult>> filesToDownloadByLocalFolder, bool getWholeFolder, List<Models.ForwardAndStoreFile> forwardAndStoreFilesToUpdate, Dictionary<string, List<FtpFileResult>> filesNotNeededByLocalFolder, IEnumerable<Models.ForwardAndStoreFile> allAdditionalFiles, IDictionary<Tuple<string, string>, Models.ForwardAndStoreFile> additionalFilesDictionary)
		{
			List<Models.ForwardAndStoreFile> filesToRemove = new List<Models.ForwardAndStoreFile>();
			if (getWholeFolder)
			{
				// In whole-folder mode a stored record is removed when its local folder has a
				// download list and its name is absent from it; records of local folders missing
				// from the dictionary are kept. An empty list, as after a missing remote folder,
				// removes every record of that local folder.
				filesToRemove.AddRange(allAdditionalFiles.Where(x =>
				{
					List<FtpFileResult> files;
					return filesToDownloadByLocalFolder.TryGetValue(x.LocalFolder, out files) && files.All(y => x.FileName != y.Filename);
				}));
			}
			else
			{
				// Otherwise only files that matched a pattern but lost to the latest match are
				// removed, looked up by trimmed name and local folder.
				foreach (var kvp in filesNotNeededByLocalFolder)
				{
					foreach (var file in kvp.Value)
					{
						var key = file.Filename.Trim();
						Models.ForwardAndStoreFile fileToRemove;
						additionalFilesDictionary.TryGetValue(new Tuple<string, string>(key, kvp.Key), out fileToRemove);
						if (fileToRemove != null)
						{
							filesToRemove.Add(fileToRemove);
						}
					}
				}
			}

			if (filesToRemove.Any())
			{
				_repository.DeleteForwardAndStoreFiles(filesToRemove);
			}

			if (forwardAndStoreFilesToUpdate.Any())
			{
				this.SaveForwardAndStoreFiles(forwardAndStoreFilesToUpdate, false, false);
			}
		}

		/// <summary>
		/// Compares each listed file with its stored record and returns the records to insert or
		/// update. A record reached twice through names that trim to the same value is judged only
		/// once, through processedRecords.
		/// </summary>
		private IEnumerable<Models.ForwardAndStoreFile> ProcessLocalFolderFiles(Models.FtpServerGroup ftpServerInfo, IGrouping<string, Models.Design> ftpFolderInfo, string localFolderName, IEnumerable<FtpFileResult> files, IDictionary<Tuple<string, string>, Models.ForwardAndStoreFile> additionalFilesDictionary)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging]: ProcessLocalFolderFiles");
			}
			var somethingChanged = false;
			var processedRecords = new Dictionary<Guid, bool>();

			var filesToUpdate = new List<Models.ForwardAndStoreFile>();

			foreach (var file in files)
			{
				var filename = file.Filename.Trim();

				Models.ForwardAndStoreFile fileRecord;
				additionalFilesDictionary.TryGetValue(new Tuple<string, string>(filename, localFolderName), out fileRecord);

				if (fileRecord != null)
				{
					if (!processedRecords.ContainsKey(fileRecord.FileID))
					{
						// A file with no timestamp leaves its existing record unchanged.
						if (file.Timestamp.HasValue)
						{
							var foundTimeStamp = file.Timestamp.Value;
							var oldTimeStamp = fileRecord.LastModifiedOnUtc;
							if (foundTimeStamp != oldTimeStamp)
							{
								// A precise timestamp is compared against the old one with its
								// year replaced by the found year and its seconds set to zero, so
								// a difference in year alone is not a change.
								if (file.UsePreciseCheck)
								{
									var adjustedOldTimeStamp = new DateTime(foundTimeStamp.Year, oldTimeStamp.Month, oldTimeStamp.Day, oldTimeStamp.Hour, oldTimeStamp.Minute, 0);
									if (foundTimeStamp != adjustedOldTimeStamp)
									{
										// A change resets IsDownloaded so the file is fetched
										// again, and GetFileInfo follows whether the file was
										// chosen as the forward and play file.
										fileRecord.LastModifiedOnUtc = foundTimeStamp;
										fileRecord.IsDownloaded = false;
										fileRecord.GetFileInfo = file.IsForwardAndPlayFile;
										filesToUpdate.Add(fileRecord);
										somethingChanged = true;
									}
								}
								//This check is not exact, but the FTP host does not provide us with better precision. As a consequence, we need to manage attributes for files with timestamps going back more than 1 year.
								else if (foundTimeStamp.Month != oldTimeStamp.Month || foundTimeStamp.Day != oldTimeStamp.Day)
								{
									fileRecord.LastModifiedOnUtc = foundTimeStamp;
									fileRecord.IsDownloaded = false;
									fileRecord.GetFileInfo = file.IsForwardAndPlayFile;
									filesToUpdate.Add(fileRecord);
									somethingChanged = true;
								}
							}
						}

						processedRecords.Add(fileRecord.FileID, true);
					}
				}
				else
				{
					//The file was not previously listed as a forward and store file.
					//So let's create a record and insert it in the database.
					//Remember that, given how we select the most recent file, important files might
					//still not have been downloaded, but their lastModifiedOnUtc time will still be
					//updated anyway.

					if (file.Timestamp.HasValue)
					{
						// Only files with a timestamp get a new record; its checksum stays empty
						// and IsDownloaded false until a download sets them.
						var fileToAdd = new Models.ForwardAndStoreFile
						{
							FileID = Guid.NewGuid(),
							LocalFolder = localFolderName,
							FtpServer = ftpServerInfo.ServerUrl,
							FtpUsername = ftpServerInfo.Username,
							FtpPassword = ftpServerInfo.Password,
							FtpDirectory = ftpFolderInfo.Key,
							Protocol = ftpServerInfo.Protocol,
							FileName = filename,
							LastModifiedOnUtc = file.Timestamp.Value,
							Checksum = string.Empty, //Will be computed only for specific files when they will be downloaded.
							GetFileInfo = file.IsForwardAndPlayFile,
							IsDownloaded = false
						};
						filesToUpdate.Add(fileToAdd);
						somethingChanged = true;
					}
				}
			}

			if (somethingChanged)
			{
				this._logger.Info("Queuing update for files in folder " + localFolderName);
			}

			//we still need to store them, so that we know we processed them.
			//But we won't try to download them (IsDownloaded flags is false and timestamp is outdated)
			return filesToUpdate;
		}

		/// <summary>
		/// Splits the listed files per local folder of the designs in this directory, each local
		/// folder getting a download list and a not-needed list from FilterForLatestMatchingFiles.
		/// </summary>
		private void FilterMatchingFiles(IEnumerable<Models.Design> ftpFolderInfo, List<FtpFileResult> filesToDownloadFromServer, IDictionary<string, Regex> filePatterns, out Dictionary<string, List<FtpFileResult>> filesToDownloadByLocalFolder, out Dictionary<string, List<FtpFileResult>> filesNotNeededByLocalFolder)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging]: FilterMatchingFiles");
			}
			filesToDownloadByLocalFolder = new Dictionary<string, List<FtpFileResult>>();
			filesNotNeededByLocalFolder = new Dictionary<string, List<FtpFileResult>>();

			foreach (var designInFolder in ftpFolderInfo.GroupBy(x => x.LocalFolderName))
			{
				var filesToKeep = this.FilterForLatestMatchingFiles(designInFolder, filesToDownloadFromServer, filePatterns);

				filesToDownloadByLocalFolder.Add(designInFolder.Key, filesToKeep.Item1);
				filesNotNeededByLocalFolder.Add(designInFolder.Key, filesToKeep.Item2);
			}
		}

		private bool TryConnectToFtpServer(string server, string ftpUsername, string ftpPassword, Protocol protocol)
		{
			// The scheme check ignores case; a server given without the prefix gets it added.
			if (!server.ToLower().StartsWith("ftp://"))
			{
				server = "ftp://" + server;
			}

			try
			{
				// Connection failures are logged and reported as false, so the caller skips the
				// server while its finally block still disconnects.
				_ftpHelper.Connect(server, ftpUsername, ftpPassword, protocol);
			}
			catch (CommunicationException)
			{
				_logger.ErrorFormat("Cannot connect to FTP Server.");
				return false;
			}
			catch (Exception ex)
			{
				_logger.ErrorFormat("An error occurred while connecting to the FTP server. Message " + ex.Message + " Exception: " + ex.StackTrace);
				return false;
			}

			return true;
		}

		private bool TryListFilesFromFtpServer(Models.FtpServerGroup ftpServerInfo, string ftpDirectory, bool getWholeFolder, Dictionary<string, Regex> filePatterns, out List<FtpFileResult> filesToDownloadFromServer)
		{
			// Gives the directory exactly one leading and one trailing slash: "a/b/" and "/a/b"
			// both become "/a/b/", and an empty or "/" directory becomes "//".
			ftpDirectory = "/" + ftpDirectory.Trim('/') + "/";

			try
			{
				if (_withExtraLogs)
				{
					_logger.DebugFormat("[F&S Extra Logging]: Listing files of folder [{0}/{1}]", ftpServerInfo.ServerUrl, ftpDirectory);
				}
				// Whole-folder mode passes an empty regex list, otherwise the pattern regexes are
				// passed. The result is sorted by file name, and this order later decides which of
				// several equally recent candidates wins.
				filesToDownloadFromServer = _ftpHelper.GetFilesWithLastModifiedDateBulk(ftpDirectory, true, getWholeFolder ? new List<Regex> { } : filePatterns.Values.ToList()).OrderBy(f => f.Filename).ToList();

				if (_withExtraLogs)
				{
					foreach (var file in filesToDownloadFromServer)
					{
						_logger.DebugFormat("[F&S Extra Logging]: [{0}]", file.Path);
					}
				}

				if (_withExtraLogs)
				{
					_logger.DebugFormat("[F&S Extra Logging]: Done Listing files of folder [{0}/{1}]", ftpServerInfo.ServerUrl, ftpDirectory);
				}
			}
			catch (TargetNotFoundException)
			{
				// A missing target yields an empty list and success, so the folder is processed as
				// empty.
				return HandleTryListFilesFromFtpServer(out filesToDownloadFromServer);
			}
			catch (WebException webException)
			{
				//This can happen if the folder does not exist on the server. We should log it, but not consider it an error.
				var ftpResponse = webException.Response as FtpWebResponse;
				// An FTP 550 reply is handled like a missing folder; any other web error fails the
				// listing and the directory is skipped.
				if (ftpResponse != null && (int)ftpResponse.StatusCode == 550)
				{
					return HandleTryListFilesFromFtpServer(out filesToDownloadFromServer);
				}

				filesToDownloadFromServer = null;
				_logger.Error(string.Format("Listing files in folder \"{2}\" on FTP server \"{0}\" failed for user \"{1}\".", ftpServerInfo.ServerUrl, ftpServerInfo.Username, ftpDirectory), webException);
				return false;
			}
			catch (FtpParsingException ex)
			{
				filesToDownloadFromServer = null;
				_logger.Error(string.Format("Listing files in folder \"{2}\" on FTP server \"{0}\" failed for user \"{1}\".", ftpServerInfo.ServerUrl, ftpServerInfo.Username, ftpDirectory), ex);
				// Parsing errors are logged and rethrown so SyncFilesFromFtpServer can report them
				// and stop work on that server.
				throw;
			}
			catch (Exception ex)
			{
				filesToDownloadFromServer = null;
				_logger.Error(string.Format("Listing files in folder \"{2}\" on FTP server \"{0}\" failed for user \"{1}\".", ftpServerInfo.ServerUrl, ftpServerInfo.Username, ftpDirectory), ex);
				return false;
			}

			return true;
		}

		private static bool HandleTryListFilesFromFtpServer(out List<FtpFileResult> filesToDownloadFromServer)
		{
			//should not happen, but there's always a probability the folder doesn't exist
			filesToDownloadFromServer = new List<FtpFileResult>();
			return true;
		}

		/// <summary>
		/// Builds one anchored regex per distinct file name pattern among the designs that do not
		/// take external files; an empty pattern stands for "*".
		/// </summary>
		private Dictionary<string, Regex> GetFilePatternRegexes(IGrouping<string, Models.Design> sourceGroupedByFolder)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging]: GetFilePatternRegexes");
			}
			var filePatterns = new Dictionary<string, Regex>();

			foreach (var folder in sourceGroupedByFolder)
			{
				if (folder.EnableExternalAdditionalFiles)
				{
					continue;
				}

				var searchPattern = folder.FilesNamePattern;

				if (string.IsNullOrEmpty(searchPattern))
				{
					searchPattern = DefaultFilePattern;
				}

				if (!filePatterns.ContainsKey(searchPattern))
				{
					// first you escape ("*.*" becomes "\*\.\*") and then you place .* instead of all \* so *.* becomes .*\.*
					string regexFilter = "^" + Regex.Escape(searchPattern).Replace(@"\*", ".*") + "$";

					// For example "clip*.mp4" becomes ^clip.*\.mp4$ and "*" becomes ^.*$, matching
					// any name; only "*" acts as a wildcard, so a "?" stays literal after
					// escaping.
					filePatterns.Add(searchPattern, new Regex(regexFilter));
				}
			}

			return filePatterns;
		}

		/// <summary>
		/// When setIsDownloadedFlag is set, each incoming file keeps IsDownloaded only if a stored
		/// record with the same ID has the same checksum and was already downloaded; a new ID or a
		/// changed checksum gives false.
		/// </summary>
		public void SaveForwardAndStoreFiles(List<Models.ForwardAndStoreFile> newFiles, bool setIsDownloadedFlag, bool mustClearRecords)
		{
			if (setIsDownloadedFlag)
			{
				var oldFiles = _repository.GetForwardAndStoreFiles();
				var oldFilesDictionary = oldFiles.ToDictionary(x => x.FileID, x => x);

				foreach (var newFile in newFiles)
				{
					newFile.IsDownloaded = CalculateIsDownloadedFlag(oldFilesDictionary, newFile.FileID, newFile.Checksum);
				}
			}

			// The cached longest duration first comes from the incoming files alone; it stays so
			// when mustClearRecords is true and is otherwise re-read from the repository after the
			// save.
			this.CalculateLongestDesignDurationMs(newFiles);

			lock (this._saveLock)
			{
				this._repository.SaveForwardAndStoreFiles(newFiles, mustClearRecords);
				if (!mustClearRecords)
				{
					// Only these files were written: the longest is taken over all stored ones.
					LongestDesignDurationMs = _repository.GetLongestForwardAndPlayDuration();
				}
			}
		}

		/// <summary>
		/// Applies deletes and updates in one repository call; the cached longest duration is set
		/// from allFiles alone, outside the lock and without re-reading the repository.
		/// </summary>
		public void SaveForwardAndStoreFiles(List<Guid> filesToDelete, List<Models.ForwardAndStoreFile> filesToUpdate, List<Models.ForwardAndStoreFile> allFiles)
		{
			this.CalculateLongestDesignDurationMs(allFiles);

			this._repository.SaveForwardAndStoreFiles(filesToDelete, filesToUpdate);
		}

		/// <summary>
		/// Collects the designs to sync: regular designs that take external files or play an
		/// external file as a design, plus one synthetic design per programmatic design whose
		/// F&amp;S attributes are all filled in.
		/// </summary>
		private static IEnumerable<Models.Design> GetDesignsWithForwardAndStoreInfo(IEnumerable<Models.Design> designs, IEnumerable<Models.ProgrammaticDesign> programmaticDesigns)
		{
			var designList = designs.Where(x => x.EnableExternalAdditionalFiles || x.PlayExternalFileAsDesign).ToList();

			foreach (var programmaticDesign in programmaticDesigns.Where(x => x.Extensions != null))
			{
				if (programmaticDesign.Extensions?.ForwardAndStoreAttributes == null)
				{
					continue;
				}
				var ftpServerUrl = programmaticDesign.Extensions.ForwardAndStoreAttributes.FtpServerUrl;
				var ftpFolder = programmaticDesign.Extensions.ForwardAndStoreAttributes.FtpFolder;
				var ftpUsername = programmaticDesign.Extensions.ForwardAndStoreAttributes.FtpUsername;
				var ftpPassword = programmaticDesign.Extensions.ForwardAndStoreAttributes.FtpPassword;
				var localFolder = programmaticDesign.Extensions.ForwardAndStoreAttributes.LocalFolder;

				if (string.IsNullOrEmpty(ftpServerUrl) || string.IsNullOrEmpty(ftpFolder) || string.IsNullOrEmpty(ftpUsername) || string.IsNullOrEmpty(ftpPassword) || string.IsNullOrEmpty(localFolder))
				{
					continue;
				}

				// The design ID comes from the file name of FileUrn without its extension; a name
				// that is not a GUID makes the Guid constructor throw out of this method.
				var designUrn = Path.GetFileNameWithoutExtension(programmaticDesign.FileUrn);

				if (string.IsNullOrEmpty(designUrn))
				{
					continue;
				}

				// Synthetic designs have no expiration or refresh rate, so after their first run
				// they come due only through the default interval.
				var ftpInfo = new Models.Design
				{
					DesignID = new Guid(designUrn),
					FtpServer = ftpServerUrl,
					FtpDirectory = ftpFolder,
					FtpUsername = ftpUsername,
					FtpPassword = ftpPassword,
					Protocol = Protocol.FtpWithPort21,
					LocalFolderName = localFolder,
					ExpirationDelayInMin = null,
					RefreshRateInMin = null,
					EnableExternalAdditionalFiles = true, //By forcing this to true, we manage playback of any additional file, even non-declared ones.
					FilesNamePattern = null,
					PlayExternalFileAsDesign = false
				};

				designList.Add(ftpInfo);
			}

			return designList;
		}

		/// <summary>
		/// A design never run is always due. Otherwise it is due when it takes external files and
		/// its last run is at least defaultInterval old, or when it plays an external file as a
		/// design, has a refresh rate and that many minutes have passed. For example, with a 15
		/// minute rate, a design of the second kind last run 20 minutes ago is due and one run 10
		/// minutes ago is not.
		/// </summary>
		public List<Models.Design> GetDesignsWithForwardAndStoreInfoDueToRefresh(List<Models.Design> designs, List<Models.ProgrammaticDesign> programmaticDesigns, TimeSpan defaultInterval)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging]: GetDesignsWithForwardAndStoreInfoDueToRefresh");
			}
			var allDesigns = GetDesignsWithForwardAndStoreInfo(designs, programmaticDesigns);
			var sourceInfoDueToRefresh = new List<Models.Design>();
			foreach (var design in allDesigns)
			{
				if (_lastRunTimesPerDesign.ContainsKey(design.DesignID))
				{
					if ((design.EnableExternalAdditionalFiles && _lastRunTimesPerDesign[design.DesignID] + defaultInterval <= DateTime.Now) == false)
					{
						if (design.PlayExternalFileAsDesign == false)
						{
							continue;
						}
						if (design.RefreshRateInMin == null)
						{
							continue;
						}
						if (_lastRunTimesPerDesign[design.DesignID].AddMinutes((double)design.RefreshRateInMin) > DateTime.Now)
						{
							continue;
						}
					}
				}

				if (_withExtraLogs)
				{
					_logger.DebugFormat("[F&S Extra Logging]: Adding design [{0}] to refresh list. Will connect to [{1}] folder [{2}]", design.DesignID, design.FtpServer, design.FtpDirectory);
				}
				sourceInfoDueToRefresh.Add(design);
			}

			return sourceInfoDueToRefresh;
		}

		public void PurgeOrphanedRecords(List<Models.Design> designs, List<Models.ProgrammaticDesign> programmaticDesigns, TimeSpan defaultInterval)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging] PurgeOrphanedRecords");
			}
			var designsWithForwardAndStoreInfo = GetDesignsWithForwardAndStoreInfo(designs, programmaticDesigns);

			this.PurgeOrphanedRecords(designsWithForwardAndStoreInfo);
		}

		/// <summary>
		/// Deletes the stored records of each server and directory pair that no remaining design
		/// references; pairs are matched by exact, case-sensitive string comparison.
		/// </summary>
		private void PurgeOrphanedRecords(IEnumerable<Models.Design> designsWithForwardAndStoreInfo)
		{
			var neededFtpFolders = designsWithForwardAndStoreInfo.Select(x => new { x.FtpServer, x.FtpDirectory }).GroupBy(x => x).Select(x => x.Key).ToList();

			foreach (var ftpFolderInfo in this._repository.GetForwardAndStoreFilesFtpFolders().Where(x => !neededFtpFolders.Any(y => x.FtpServer == y.FtpServer && x.FtpDirectory == y.FtpDirectory)).ToList())
			{
				_repository.DeleteForwardAndStoreFiles(ftpFolderInfo.FtpServer, ftpFolderInfo.FtpDirectory);
			}
		}

		/// <summary>
		/// returns a Tuple containing a list of entries to download, another containing the remaining ones.
		/// </summary>
		private Tuple<List<FtpFileResult>, List<FtpFileResult>> FilterForLatestMatchingFiles(IGrouping<string, Models.Design> sourceGroupedByFolder, List<FtpFileResult> filesToDownloadFromServer, IDictionary<string, Regex> filePatterns)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging]: FilterForLatestMatchingFiles");
			}
			// If any design for this local folder takes external files, either every listed file
			// is downloaded or only those whose timestamp, moved into the last year, plus the
			// largest expiration delay is not before now; with a delay, files without a timestamp
			// are dropped. Nothing is marked not needed in this case.
			if (sourceGroupedByFolder.Any(x => x.EnableExternalAdditionalFiles))
			{
				var leastLimitingExpirationDelay = GetLeastLimitingExpirationDelay(sourceGroupedByFolder);

				if (leastLimitingExpirationDelay == null)
				{
					return new Tuple<List<FtpFileResult>, List<FtpFileResult>>(filesToDownloadFromServer, new List<FtpFileResult>());
				}

				return new Tuple<List<FtpFileResult>, List<FtpFileResult>>(filesToDownloadFromServer.Where(x => x.Timestamp.HasValue && Elnero.Playback.Client.Shared.Communication.Ftp.FtpListParser.AdjustTimestampToWithinLastYear(x.Timestamp.Value).AddMinutes(leastLimitingExpirationDelay.Value) >= DateTime.UtcNow).ToList(), new List<FtpFileResult>());
			}

			// Otherwise each pattern yields one latest file to download, and its other matches
			// form the not-needed list; Distinct merges files reached through more than one
			// pattern.
			var filesToDownloadFromServerGroupedByPattern = GetForwardAndPlayFiles(sourceGroupedByFolder, filesToDownloadFromServer, filePatterns);

			var processedFiles =
				filesToDownloadFromServerGroupedByPattern.Values.Select(x => x.Item1).Distinct().ToList();

			var unprocessedFiles =
				filesToDownloadFromServerGroupedByPattern.Values.SelectMany(x => x.Item2).Distinct().ToList();

			return new Tuple<List<FtpFileResult>, List<FtpFileResult>>(processedFiles, unprocessedFiles);
		}

		/// <summary>
		/// For each distinct pattern, the first design using it decides the expiration, and later
		/// designs with the same pattern are skipped.
		/// </summary>
		private Dictionary<string, Tuple<FtpFileResult, List<FtpFileResult>>> GetForwardAndPlayFiles(IEnumerable<Models.Design> sourceGroupedByFolder, List<FtpFileResult> filesToDownloadFromServer, IDictionary<string, Regex> filePatterns)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat("[F&S Extra Logging]: GetForwardAndPlayFiles");
			}

			var filesToDownloadFromServerGroupedByPattern = new Dictionary<string, Tuple<FtpFileResult, List<FtpFileResult>>>();

			foreach (var design in sourceGroupedByFolder)
			{
				if (design.EnableExternalAdditionalFiles)
				{
					continue;
				}

				var filesToDownloadKey = string.IsNullOrEmpty(design.FilesNamePattern) ? DefaultFilePattern : design.FilesNamePattern;

				if (filesToDownloadFromServerGroupedByPattern.ContainsKey(filesToDownloadKey))
				{
					continue;
				}

				var fileRegex = filePatterns[filesToDownloadKey];
				// Expiration minutes become whole days plus one: 2000 minutes gives 2000 / 1440 +
				// 1 = 2 days, and 60 minutes gives 1 day. This wider window decides which files
				// are worth a precise timestamp request.
				var maximumDaysSinceLastMonitoringIteration = design.ExpirationDelayInMin == null ? default(int?) : design.ExpirationDelayInMin / (24 * 60) + 1;

				int maximumDaysSinceLastMonitoringIterationAsInt = maximumDaysSinceLastMonitoringIteration.GetValueOrDefault();

				var latestFileCandidates = new List<FtpFileResult>();
				var unprocessedFiles = new List<FtpFileResult>();

				//Go through each matching file on the server, and only keep the most recent ones, while keeping track of the rest as well.
				if (_withExtraLogs)
				{
					_logger.DebugFormat("[F&S Extra Logging]: filesToDownloadFromServer");
				}
				foreach (var file in filesToDownloadFromServer)
				{
					if (fileRegex != null && !fileRegex.IsMatch(file.Filename))
					{
						continue;
					}
					var processedFileTimestamp = Elnero.Playback.Client.Shared.Communication.Ftp.FtpListParser.AdjustTimestampToWithinLastYear(file.Timestamp ?? DateTime.MinValue);
					// A listing timestamp that is not precise is replaced by the server's
					// modification time, at one extra request per file, when the design has an
					// expiration and the file falls inside that day window.
					if (design.ExpirationDelayInMin != null && file.UsePreciseCheck == false && processedFileTimestamp.AddDays(maximumDaysSinceLastMonitoringIterationAsInt) >= DateTime.UtcNow)
					{
						var preciseFileTimeStamp = _ftpHelper.GetFileLastModifiedDateTime(file.Path);

						if (preciseFileTimeStamp != null)
						{
							file.Timestamp = preciseFileTimeStamp;
							file.UsePreciseCheck = true;

							processedFileTimestamp = Elnero.Playback.Client.Shared.Communication.Ftp.FtpListParser.AdjustTimestampToWithinLastYear(preciseFileTimeStamp.Value);
						}
					}

					// The first candidate must not be expired unless the design has no expiration;
					// every matching file, candidate or not, is also added to the not-needed list.
					if (!latestFileCandidates.Any())
					{
						if ((design.ExpirationDelayInMin != null && processedFileTimestamp.AddMinutes(design.ExpirationDelayInMin.Value) >= DateTime.UtcNow) || design.ExpirationDelayInMin == null)
						{
							latestFileCandidates.Add(file);
						}
					}
					else if (file.Timestamp != null)
					{
						var latestSoFarTimeStamp = Elnero.Playback.Client.Shared.Communication.Ftp.FtpListParser.AdjustTimestampToWithinLastYear(latestFileCandidates.Max(x => x.Timestamp ?? DateTime.MinValue));
						// Files without a timestamp are never compared once a candidate exists.
						// With precise times on both sides only a strictly newer file replaces the
						// candidates; otherwise dates are compared, a newer date replaces them and
						// an equal date adds the file as another candidate.
						if (file.UsePreciseCheck && latestFileCandidates.All(x => x.UsePreciseCheck))
						{
							if (processedFileTimestamp > latestSoFarTimeStamp)
							{
								latestFileCandidates.Clear();
								latestFileCandidates.Add(file);
							}
						}
						//We are only interested in the most recent (based on date) file that matches the pattern.
						else if (processedFileTimestamp.Date > latestSoFarTimeStamp.Date)
						{
							latestFileCandidates.Clear();
							latestFileCandidates.Add(file);
						}
						else if (processedFileTimestamp.Date == latestSoFarTimeStamp.Date)
						{
							latestFileCandidates.Add(file);
						}
					}

					unprocessedFiles.Add(file);
				}

				//...except the last one, which we want to download
				if (_withExtraLogs)
				{
					_logger.DebugFormat($"[F&S Extra Logging]: latestFileCandidates.Any():{latestFileCandidates.Any()}");
				}
				if (!latestFileCandidates.Any())
				{
					continue;
				}

				FtpFileResult latestFile = null;

				// Candidates are resolved by asking the server for exact times; the first
				// candidate in name order wins ties because the comparison is strict, and a
				// candidate whose time cannot be fetched keeps its listing time.
				foreach (var newCandidate in latestFileCandidates)
				{
					if (!newCandidate.UsePreciseCheck)
					{
						//force the high performance check to replace the latest files with accurate server side timestamps for comparison
						var preciseFileTimeStamp = _ftpHelper.GetFileLastModifiedDateTime(newCandidate.Path);

						if (preciseFileTimeStamp != null)
						{
							newCandidate.Timestamp = preciseFileTimeStamp;
						}
					}

					if (latestFile == null || newCandidate.Timestamp > latestFile.Timestamp)
					{
						latestFile = newCandidate;
					}
				}

				if (latestFile != null)
				{
					// The winner is flagged precise and as the forward and play file, which
					// ProcessLocalFolderFiles copies into GetFileInfo.
					latestFile.UsePreciseCheck = true;
					latestFile.IsForwardAndPlayFile = true;
				}

				// Removing the winner leaves only the losing matches as not needed.
				if (unprocessedFiles.Contains(latestFile))
				{
					unprocessedFiles.Remove(latestFile);
				}

				filesToDownloadFromServerGroupedByPattern.Add(filesToDownloadKey, new Tuple<FtpFileResult, List<FtpFileResult>>(latestFile, unprocessedFiles));
			}

			return filesToDownloadFromServerGroupedByPattern;
		}

		/// <summary>
		/// Returns null if any design has no expiration or the input is empty, otherwise the
		/// largest delay. For example, delays 30 and 60 give 60, while 30, then a design with none,
		/// then 60 give null: once null is chosen the flag blocks further assignments, and
		/// comparing a number with null is false.
		/// </summary>
		private static int? GetLeastLimitingExpirationDelay(IEnumerable<Models.Design> sourceGroupedByFolder)
		{
			bool expirationIsValid = false;
			int? leastLimitingExpirationDelay = default(int?);
			foreach (var source in sourceGroupedByFolder)
			{
				if (source.ExpirationDelayInMin == null && expirationIsValid == false)
				{
					leastLimitingExpirationDelay = default(int?);
					expirationIsValid = true;
					continue;
				}

				if (source.ExpirationDelayInMin != null)
				{
					if (source.ExpirationDelayInMin > leastLimitingExpirationDelay || (leastLimitingExpirationDelay == null && expirationIsValid == false))
					{
						leastLimitingExpirationDelay = source.ExpirationDelayInMin.Value;
					}
				}
			}

			return leastLimitingExpirationDelay;
		}

		/// <summary>
		/// Starts at defaultInterval and shortens it for designs with a refresh rate: a never-run
		/// design caps it at its rate, an overdue one sets 10 seconds, and one due later caps it at
		/// the time left. For example, a 5 minute rate with the last run 3 minutes ago gives 2
		/// minutes.
		/// </summary>
		public TimeSpan GetNextInterval(List<Models.Design> designs, TimeSpan defaultInterval)
		{
			var nextInterval = defaultInterval;

			try
			{
				foreach (var design in designs)
				{
					if (design.RefreshRateInMin != null)
					{
						var refreshRateInSeconds = design.RefreshRateInMin.Value * 60;

						var newInterval = new TimeSpan(0, 0, refreshRateInSeconds);
						if (_lastRunTimesPerDesign.ContainsKey(design.DesignID))
						{
							if (_lastRunTimesPerDesign[design.DesignID].AddSeconds(refreshRateInSeconds) < DateTime.Now)
							{
								nextInterval = new TimeSpan(0, 0, 10);
							}
							else if (_lastRunTimesPerDesign[design.DesignID].AddSeconds(refreshRateInSeconds) - DateTime.Now < nextInterval)
							{
								nextInterval = _lastRunTimesPerDesign[design.DesignID].AddSeconds(refreshRateInSeconds).Subtract(DateTime.Now);
							}
						}
						else
						{
							if (newInterval < nextInterval)
							{
								nextInterval = newInterval;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				_logger.Warn("Error determining next F&S refresh interval. Using default value");
			}

			//adding noise
			double noise = new Random().NextDouble();
			// The result is scaled by a random factor from 0.85 up to just under 1.15, so 120
			// seconds becomes roughly 102 to 138 seconds; Convert.ToInt32 rounds to a whole
			// second.
			noise = noise * 15 / 100.0;

			if (new Random().Next() % 2 == 0)
				noise = -noise;

			double newIntervalInSeconds = nextInterval.TotalSeconds * noise + nextInterval.TotalSeconds;

			return new TimeSpan(0, 0, Convert.ToInt32(newIntervalInSeconds));
		}

		/// <summary>
		/// An empty list gives zero, which the getter treats as unknown and refills from the
		/// repository on its next read.
		/// </summary>
		private void CalculateLongestDesignDurationMs(IEnumerable<Models.ForwardAndStoreFile> files)
		{
			var maxDurationMs = 0;
			var longestDesignFile = files.OrderByDescending(x => x.DurationInMs).FirstOrDefault();
			if (longestDesignFile != null)
			{
				maxDurationMs = longestDesignFile.DurationInMs;
			}
			LongestDesignDurationMs = maxDurationMs;
		}

		/// <summary>
		/// A missing record means the file was never downloaded under this ID, so the flag is
		/// false.
		/// </summary>
		private bool CalculateIsDownloadedFlag(IDictionary<Guid, Models.ForwardAndStoreFile> existingFileDictionary, Guid fileID, string newChecksum)
		{
			if (existingFileDictionary.ContainsKey(fileID))
			{
				var existingRecord = existingFileDictionary[fileID];

				return existingRecord.Checksum == newChecksum && existingRecord.IsDownloaded;
			}

			return false;
		}

		public DateTime? GetLastRefreshUtcTime()
		{
			return this._repository.GetLastRefreshUtcTime();
		}

		/// <summary>
		/// Called under the save lock right after the run times are stamped, so both reflect the
		/// same sync.
		/// </summary>
		private void UpdateLastRefreshUtcTime()
		{
			this._repository.UpdateLastRefreshUtcTime();
		}

		public void SetFilesAsDownloaded(List<Models.ForwardAndStoreFile> files)
		{
			this._repository.SetFilesAsDownloaded(files);
		}

		public List<Models.ForwardAndStoreFile> GetForwardAndStoreFiles()
		{
			return this._repository.GetForwardAndStoreFiles();
		}

		public List<Models.ForwardAndStoreFile> GetForwardAndStoreFilesForPlayer(Guid playerID)
		{
			return this._repository.GetForwardAndStoreFilesForPlayer(playerID);
		}

		public List<Models.ForwardAndStoreFile> GetForwardAndStoreFilesForFolder(string ftpServer, string ftpFolder)
		{
			return this._repository.GetForwardAndStoreFilesForFolder(ftpServer, ftpFolder);
		}
	}
}

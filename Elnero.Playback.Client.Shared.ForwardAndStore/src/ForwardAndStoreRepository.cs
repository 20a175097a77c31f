/*
 * Persists the forward-and-store file list and a last-refresh timestamp in a SQLite database. It
 * turns ForwardAndStoreFile models into ForwardAndStoreFileDataObject rows on save, and turns rows
 * back into models on read. Every method opens its own SqliteDalc on the configured database file
 * and disposes it before returning, so no connection or transaction outlives a call and the class
 * keeps only its constructor arguments. The two SaveForwardAndStoreFiles overloads group their
 * deletes and updates in one transaction that is rolled back and rethrown on any failure. The
 * other deletes and SetFilesAsDownloaded run without an explicit transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.ForwardAndStore.DataObjects;
using Elnero.Playback.Client.Shared.ForwardAndStore.Interfaces;
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Shared.Helpers;
using Hyena;

namespace Elnero.Playback.Client.Shared.ForwardAndStore
{
    public class ForwardAndStoreRepository : IForwardAndStoreRepository
    {
        /// <summary>
        /// Path handed to every SqliteDalc this repository creates; nothing else is shared between
        /// calls.
        /// </summary>
        private readonly string _databaseFileName;
        private readonly ILogger _logger;
		/// <summary>
		/// When true, some read and delete methods write an extra debug entry on entry; it changes
		/// no data access.
		/// </summary>
		private readonly bool _withExtraLogs;

        public ForwardAndStoreRepository(string databaseFileName, ILogger logger, bool withExtraLogs = false)
        {
            _databaseFileName = databaseFileName;
            _logger = logger;
			_withExtraLogs = withExtraLogs;
        }

        /// <summary>
        /// Deletes rows by FileID, one statement per file, with no explicit transaction, so rows
        /// already deleted before a failing statement are not rolled back here. An empty list opens
        /// and closes the database without executing anything, and all other fields of each file
        /// are ignored.
        /// </summary>
        public void DeleteForwardAndStoreFiles(List<ForwardAndStoreFile> files)
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                foreach (var file in files)
                {
                    dalc.Execute("delete from CoreForwardAndStoreFiles where FileID = @FileID",
                        dalc.CreateInParameter("@FileID", DbType.Guid, file.FileID)
                            .AsEnumerable());
                }
            }
        }

		/// <summary>
		/// Removes every row whose FTPServer and FTPDirectory both equal the arguments, so a whole
		/// remote folder goes at once; a pair with no rows deletes nothing.
		/// </summary>
		public void DeleteForwardAndStoreFiles(string ftpServer, string ftpDirectory)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat ("[F&S Extra Logging]: DeleteForwardAndStoreFiles");
			}
			using (var dalc = new SqliteDalc(_databaseFileName))
			{
				var parameters = new List<IDbDataParameter>
				{
					dalc.CreateInParameter("@FTPServer", DbType.String, ftpServer),
					dalc.CreateInParameter("@FTPDirectory", DbType.String, ftpDirectory),
				};
				dalc.Execute("delete from CoreForwardAndStoreFiles where FTPServer = @FTPServer and FTPDirectory = @FTPDirectory", parameters);
			}
		}


		public List<ForwardAndStoreFile> GetForwardAndStoreFilesForFolder(string ftpServer, string ftpFolder)
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat ("[F&S Extra Logging]: DeleteForwardAndStoreFiles");
			}
			using (var dalc = new SqliteDalc(_databaseFileName))
			{
				var parameters = new List<IDbDataParameter>
				{
					dalc.CreateInParameter("@FTPServer", DbType.String, ftpServer),
					dalc.CreateInParameter("@FTPDirectory", DbType.String, ftpFolder),
				};
				// Every stored column is copied back into the model, and Protocol, stored as its
				// enum name text, is parsed through EnumHelper.Parse with Protocol.Tftp passed as
				// the default. A field added to ForwardAndStoreFile must be added here, in the
				// other two read mappings and in both save mappings.
				return dalc.Query<ForwardAndStoreFileDataObject>(ForwardAndStoreFileDataObject.SelectSqlForFTPFolder, parameters, ForwardAndStoreFileDataObject.Read)
					.Select(d => new ForwardAndStoreFile
					{
						FileID = d.FileID,
						FtpServer = d.FtpServer,
						FtpUsername = d.FtpUsername,
						FtpPassword = d.FtpPassword,
						FtpDirectory = d.FtpDirectory,
						FileName = d.FileName,
						Checksum = d.Checksum,
						LocalFolder = d.LocalFolder,
						Protocol = EnumHelper.Parse(d.Protocol, true, Protocol.Tftp),
						LastModifiedOnUtc = d.LastModifiedOnUtc,
						DurationInMs = d.DurationInMs,
						Height = d.Height,
					    Width = d.Width,
						GetFileInfo = d.GetFileInfo,
						IsDownloaded = d.IsDownloaded,
					})
				    .ToList();;
			}
		}

        /// <summary>
        /// Writes the whole list in one transaction, optionally wiping the table first so the list
        /// becomes the complete stored set. With mustClearRecords true and an empty list the table
        /// ends up empty; with false, rows absent from the list are kept.
        /// </summary>
        public void SaveForwardAndStoreFiles(List<ForwardAndStoreFile> files, bool mustClearRecords)
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                // The transaction is started before the try so the catch can always roll it back;
                // any failure undoes both the wipe and the partial updates before the exception is
                // rethrown.
                var transaction = dalc.StartTransaction();
                try
                {
                    var sw = new Stopwatch();
                    // Timing starts before the clear, so the logged figure covers the clear, the
                    // updates and the commit.
                    sw.Start();
                    if (mustClearRecords)
                    {
                        // Runs on the same transaction as the updates below, so a failed update
                        // rolls the wipe back too and cannot leave the table empty.
                        using (var cmd = dalc.CreateCommand("delete from CoreForwardAndStoreFiles",
                                                           CommandType.Text,
														   transaction))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Each model is flattened to a data object, with Protocol turned into its name
                    // text, and UpdateSql is applied using parameters built by
                    // GenerateUpdateParameters and filled by FillUpdateParameters.
                    dalc.Update(transaction,
                        ForwardAndStoreFileDataObject.UpdateSql,
                        files.Select(d => new ForwardAndStoreFileDataObject
                                              {
                                                  FileID = d.FileID,
                                                  FtpServer = d.FtpServer,
												  FtpUsername = d.FtpUsername,
												  FtpPassword = d.FtpPassword,
												FtpDirectory = d.FtpDirectory,
                                                  Protocol = d.Protocol.ToString(),
                                                  LocalFolder = d.LocalFolder,
                                                  FileName = d.FileName,
                                                  Checksum = d.Checksum,
                                                  LastModifiedOnUtc = d.LastModifiedOnUtc,
												  DurationInMs = d.DurationInMs,
												  Width = d.Width,
												  Height = d.Height,
												  GetFileInfo = d.GetFileInfo,
												  IsDownloaded  = d.IsDownloaded
                                              }),
						ForwardAndStoreFileDataObject.GenerateUpdateParameters,
						ForwardAndStoreFileDataObject.FillUpdateParameters);

                    dalc.CommitTransaction(transaction);
					sw.Stop();
					// Logged only after a successful commit; a failure skips it.
					_logger.DebugFormat("Updated forward and store content in [{0}]ms.", sw.ElapsedMilliseconds);
                }
                catch
                {
                    dalc.RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// Applies a delta in one transaction, running the deletes by FileID before the updates. If
        /// both lists are empty, an empty transaction is still committed. A null list makes Any
        /// throw, which rolls back and rethrows.
        /// </summary>
        public void SaveForwardAndStoreFiles(List<Guid> filesToDelete, List<ForwardAndStoreFile> filesToUpdate)
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                var transaction = dalc.StartTransaction();
                try
                {
                    var sw = new Stopwatch();
					if (filesToDelete.Any())
					{
						sw.Start();
						foreach (var fileId in filesToDelete)
						{
							var parameters = new List<IDbDataParameter>
							{
								dalc.CreateInParameter("@FileID", DbType.Guid, fileId),
							};
							// Each delete is bound to the shared transaction, so it only takes
							// effect if the later updates and the commit succeed.
							using (var cmd = dalc.CreateCommand("delete from CoreForwardAndStoreFiles where FileID = @FileID", CommandType.Text, transaction,
								parameters))
							{
								cmd.ExecuteNonQuery();
							}
						}
						sw.Stop();
						_logger.DebugFormat("Deleting forward and store content in [{0}]ms.", sw.ElapsedMilliseconds);
						// Reset clears the delete time so the update phase below reports its own
						// duration rather than a running total.
						sw.Reset();
					}

					if (filesToUpdate.Any())
					{
						sw.Start();
						dalc.Update(transaction,
							ForwardAndStoreFileDataObject.UpdateSql,
							filesToUpdate.Select(d => new ForwardAndStoreFileDataObject
							{
								FileID = d.FileID,
								FtpServer = d.FtpServer,
								FtpUsername = d.FtpUsername,
								FtpPassword = d.FtpPassword,
								FtpDirectory = d.FtpDirectory,
								Protocol = d.Protocol.ToString(),
								LocalFolder = d.LocalFolder,
								FileName = d.FileName,
								Checksum = d.Checksum,
								LastModifiedOnUtc = d.LastModifiedOnUtc,
								DurationInMs = d.DurationInMs,
								Height = d.Height,
								Width = d.Width,
								GetFileInfo = d.GetFileInfo,
								IsDownloaded = d.IsDownloaded
							}),
							ForwardAndStoreFileDataObject.GenerateUpdateParameters,
							ForwardAndStoreFileDataObject.FillUpdateParameters);
						sw.Stop();
						_logger.DebugFormat("Updating forward and store content in [{0}]ms.", sw.ElapsedMilliseconds);
					}

					// Commit comes after both phases; the timing logs above are written before it,
					// so they do not confirm that the data was committed.
					dalc.CommitTransaction(transaction);
                }
                catch
                {
                    dalc.RollbackTransaction(transaction);
                    throw;
                }
            }
        }

		/// <summary>
		/// Lists the server and directory pairs read by ReadDistinctFolders from
		/// SelectSqlDistinctFolders; the Select is only an identity step before ToList.
		/// </summary>
		public List<FtpDirectoryInfo> GetForwardAndStoreFilesFtpFolders()
		{
			if (_withExtraLogs)
			{
				_logger.DebugFormat ("[F&S Extra Logging] GetForwardAndStoreFilesFtpFolders");
			}
			using (var dalc = new SqliteDalc(_databaseFileName))
            {
                return dalc.Query(ForwardAndStoreFileDataObject.SelectSqlDistinctFolders, 
					ForwardAndStoreFileDataObject.ReadDistinctFolders)
                    .Select(d => d)
                    .ToList();
            }
		}

        /// <summary>
        /// Loads every stored file with the same field mapping as the folder query, including the
        /// Tftp default for Protocol.
        /// </summary>
        public List<ForwardAndStoreFile> GetForwardAndStoreFiles()
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                return dalc.Query(ForwardAndStoreFileDataObject.SelectSql, ForwardAndStoreFileDataObject.Read)
                    .Select(d => new ForwardAndStoreFile
                                            {
                                                FileID = d.FileID,
                                                FtpServer = d.FtpServer,
                                                FtpUsername = d.FtpUsername,
                                                FtpPassword = d.FtpPassword,
                                                FtpDirectory = d.FtpDirectory,
                                                Protocol = EnumHelper.Parse(d.Protocol, true, Protocol.Tftp),
												FileName = d.FileName,
												Checksum = d.Checksum,
											 	LocalFolder = d.LocalFolder,
                                                LastModifiedOnUtc = d.LastModifiedOnUtc,
												DurationInMs = d.DurationInMs,
												Height = d.Height,
												Width = d.Width,
												GetFileInfo = d.GetFileInfo,
												IsDownloaded = d.IsDownloaded
                                            })
                    .ToList();;
            }
        }

        /// <summary>
        /// Reads the metadata row written by UpdateLastRefreshUtcTime under the same Property key.
        /// </summary>
        public DateTime? GetLastRefreshUtcTime()
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                var value = dalc.Query<DateTime>("select value from CoreMetadata where Property = @Property",
                    dalc.CreateInParameter("@Property", DbType.String, "ForwardAndStoreManager.LastForwardAndStoreRefreshUtcTime")
                            .AsEnumerable());
                // A result equal to default(DateTime) is reported as null, so callers can tell an
                // unset timestamp from a real one.
                return value == default(DateTime) ? null : (DateTime?)value;
            }
        }

        public void UpdateLastRefreshUtcTime()
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                // insert or replace lets repeated calls overwrite the row for this Property, when
                // Property is a unique key, instead of failing on the conflict. The value is the
                // current UTC time converted by DateTimeUtil.ToTimeT and bound as a string.
                dalc.Execute("insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )", 
                    new List<IDbDataParameter>
                    {
                        dalc.CreateInParameter("@Property", DbType.String, "ForwardAndStoreManager.LastForwardAndStoreRefreshUtcTime"),
                        dalc.CreateInParameter("@Value", DbType.String, DateTimeUtil.ToTimeT(DateTime.UtcNow))
                    });
            }
        }

		/// <summary>
		/// Marks the given files as downloaded in one Update call without an explicit transaction,
		/// also saving the Checksum, Width, Height and DurationInMs carried on each model.
		/// </summary>
		public void SetFilesAsDownloaded(List<ForwardAndStoreFile> files)
		{
			using (var dalc = new SqliteDalc(_databaseFileName))
			{
				// Only FileID, those four values and IsDownloaded, forced to true, are set; every
				// other field keeps its default, so the dedicated SQL and parameter builders must
				// not write other columns or they would blank them.
				dalc.Update(ForwardAndStoreFileDataObject.UpdateSqlSetFilesAsDownloaded,
					files.Select(d => new ForwardAndStoreFileDataObject
										{
											FileID = d.FileID,
											Checksum = d.Checksum,
											Width = d.Width, 
											Height = d.Height,
											DurationInMs = d.DurationInMs,
											IsDownloaded = true
										}),
										ForwardAndStoreFileDataObject.GenerateUpdateParametersForSetFilesAsDownloaded,
										  ForwardAndStoreFileDataObject.FillUpdateParametersForSetFilesAsDownloaded);
			}
		}

        /// <summary>
        /// Returns the files that SelectSqlForPlayer links to the given player ID; an ID with no
        /// matching rows yields an empty list.
        /// </summary>
        public List<ForwardAndStoreFile> GetForwardAndStoreFilesForPlayer(Guid playerID)
        {
            using (var dalc = new SqliteDalc(_databaseFileName))
            {
                var parameters = new List<IDbDataParameter>
									 {
										 dalc.CreateInParameter("@PlayerID", DbType.Guid, playerID)
									 };
                return dalc.Query(ForwardAndStoreFileDataObject.SelectSqlForPlayer, parameters, ForwardAndStoreFileDataObject.Read)
                    .Select(d => new ForwardAndStoreFile
                                     {
                                         FileID = d.FileID,
                                         FtpServer = d.FtpServer,
                                         FtpUsername = d.FtpUsername,
                                         FtpPassword = d.FtpPassword,
                                         FtpDirectory = d.FtpDirectory,
                                         Protocol = EnumHelper.Parse(d.Protocol, true, Protocol.Tftp),
                                         FileName = d.FileName,
                                         Checksum = d.Checksum,
                                         LocalFolder = d.LocalFolder,
                                         LastModifiedOnUtc = d.LastModifiedOnUtc,
										 GetFileInfo = d.GetFileInfo,
										 DurationInMs = d.DurationInMs,
										 Height = d.Height,
										 Width = d.Width,
										 IsDownloaded = d.IsDownloaded
                                     })
                    .ToList();
            }
        }

		/// <summary>
		/// Returns the value that ReadMaxDuration reads from SelectSqlForMaxDurationInMs, or 0
		/// through FirstOrDefault when the query yields no rows.
		/// </summary>
		public int GetLongestForwardAndPlayDuration()
		{
			using (var dalc = new SqliteDalc(_databaseFileName))
			{
				return dalc.Query(ForwardAndStoreFileDataObject.SelectSqlForMaxDurationInMs, 
					new List<IDbDataParameter>(),
					ForwardAndStoreFileDataObject.ReadMaxDuration).Select(d => d)
					.FirstOrDefault();
			}
		}
	}
}

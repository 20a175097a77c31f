/*
 * Maps rows of the CoreForwardAndStoreFiles table to and from ForwardAndStoreFileDataObject
 * instances. A static constructor fills SelectColumnCache and SelectSql from Columns and TableName
 * before the type is first used. The Read delegate then finds each property's value at the column
 * position stored in that cache. Writes take two steps: a Generate delegate creates typed
 * parameters without values, and the matching Fill delegate copies one instance's values into them
 * by name. Further query strings and reader delegates cover distinct folders, per-folder and
 * per-player file lists, and the longest stored duration.
 */
using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Data;
   using System.Linq;
   using Elnero.Playback.Client.Shared;
   using Elnero.Playback.Client.Shared.DataAccess;
   using Elnero.Playback.Client.Shared.Extensions;
   using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
   using Elnero.Playback.Client.Shared.Logging;
   using Hyena;

namespace Elnero.Playback.Client.Shared.ForwardAndStore.DataObjects
{

    internal class ForwardAndStoreFileDataObject : BaseDataObject
    {
        /// <summary>
        /// Static and shared by every use of the type, and filled once by the static constructor;
        /// it maps a column name to the position Read takes that column's value from, and its Count
        /// sets the size of Read's value buffer.
        /// </summary>
        private static readonly Dictionary<string, Int32> SelectColumnCache = new Dictionary<string, Int32>();

        #region SQL

        private const string TableName = "CoreForwardAndStoreFiles";

        /// <summary>
        /// These names both build SelectSql and serve, spelled the same way, as the keys Read looks
        /// up in SelectColumnCache, so renaming or removing one means changing Read's lookups too,
        /// or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private static readonly String[] Columns = new String[] { "FileID", "FTPServer", "FTPUsername", "FTPPassword", "FTPDirectory", "FileName", "LocalFolder", "Checksum", "LastModifiedOnUtc", "DurationInMs", "Width", "Height", "GetFileInfo", "IsDownloaded", "Protocol" };

        /// <summary>
        /// Being readonly, this can only be assigned in the static constructor, which is why it is
        /// handed to PopulateSelectCache by ref.
        /// </summary>
        public static readonly String SelectSql;

        /// <summary>
        /// Returns only the server and directory columns, at positions 0 and 1, which is the layout
        /// ReadDistinctFolders reads.
        /// </summary>
        public static String SelectSqlDistinctFolders = "select distinct FTPServer, FTPDirectory from CoreForwardAndStoreFiles"; //NOTE: this deviates from the pattern of SelectSql

        /// <summary>
        /// Lists the same fifteen columns in the same order as Columns, so Read can map its rows;
        /// any edit to the list must keep those positions in step with the cache.
        /// </summary>
        public static String SelectSqlForFTPFolder = @"select FileID, FTPServer, FTPUsername, FTPPassword, FTPDirectory, FileName, LocalFolder, Checksum, LastModifiedOnUtc, DurationInMs, Width, Height, GetFileInfo, IsDownloaded, Protocol
                                                        from CoreForwardAndStoreFiles where FTPServer = @FTPServer and FTPDirectory = @FTPDirectory"; //NOTE: this deviates from the pattern of SelectSql

        /// <summary>
        /// Its single result column is what ReadMaxDuration reads.
        /// </summary>
        public static String SelectSqlForMaxDurationInMs = "select Max(DurationInMs) from CoreForwardAndStoreFiles where DurationInMs"; //NOTE: this deviates from the pattern of SelectSql

        /// <summary>
        /// Joins files to designs whose external FTP server and directory match, then to the
        /// designs of the given player; distinct removes repeats when several of that player's
        /// designs point at one folder. The column order again matches Columns so Read can map the
        /// rows.
        /// </summary>
        public static String SelectSqlForPlayer = @"select distinct CoreForwardAndStoreFiles.FileID, CoreForwardAndStoreFiles.FTPServer, CoreForwardAndStoreFiles.FTPUsername, CoreForwardAndStoreFiles.FTPPassword, CoreForwardAndStoreFiles.FTPDirectory, 
                                                        CoreForwardAndStoreFiles.FileName, CoreForwardAndStoreFiles.LocalFolder, CoreForwardAndStoreFiles.Checksum, CoreForwardAndStoreFiles.LastModifiedOnUtc, CoreForwardAndStoreFiles.DurationInMs, 
                                                        CoreForwardAndStoreFiles.Width, CoreForwardAndStoreFiles.Height, CoreForwardAndStoreFiles.GetFileInfo, CoreForwardAndStoreFiles.IsDownloaded, CoreForwardAndStoreFiles.Protocol
                                                    from CoreForwardAndStoreFiles 
                                                        inner join CoreDesigns on CoreDesigns.ExternalAdditionalFilesFTPServer = CoreForwardAndStoreFiles.FTPServer and CoreDesigns.ExternalAdditionalFilesFTPDirectory = CoreForwardAndStoreFiles.FTPDirectory 
                                                        inner join CorePlayerDesigns on CorePlayerDesigns.DesignID = CoreDesigns.DesignID where CorePlayerDesigns.PlayerID = @PlayerID"; //NOTE: this deviates from the pattern of SelectSql

        /// <summary>
        /// In SQLite, insert or replace removes any existing row that clashes on a unique
        /// constraint and inserts the new one, so saving an object already stored overwrites all
        /// fifteen columns instead of failing. Every parameter named here must exist, which
        /// GenerateUpdateParameters provides.
        /// </summary>
        public static String UpdateSql = @"insert or replace into CoreForwardAndStoreFiles (
                                                FileID, FTPServer, FTPUsername, FTPPassword, FTPDirectory, FileName, LocalFolder, Checksum, LastModifiedOnUtc, DurationInMs, Width, Height, GetFileInfo, IsDownloaded, Protocol ) values ( 
                                                @FileID, @FTPServer, @FTPUsername, @FTPPassword, @FTPDirectory, @FileName, @LocalFolder, @Checksum, @LastModifiedOnUtc, @DurationInMs, @Width, @Height, @GetFileInfo, @IsDownloaded, @Protocol )";

        /// <summary>
        /// Changes only the checksum, size, duration and downloaded flag of the row with the given
        /// FileID; connection and location columns stay as stored, and nothing changes if no row
        /// has that ID.
        /// </summary>
        public static String UpdateSqlSetFilesAsDownloaded = "update CoreForwardAndStoreFiles set Checksum = @Checksum, Width = @Width, Height = @Height, DurationInMs = @DurationInMs, IsDownloaded = @IsDownloaded where FileID = @FileID"; //NOTE: this deviates from the pattern of SelectSql

        #endregion

        /// <summary>
        /// Expects each column at the position SelectColumnCache records, as in SelectSql and the
        /// two hand-written file queries that share its column order.
        /// </summary>
        public readonly static Func<IDataRecord, ForwardAndStoreFileDataObject> Read = record =>
                    {
                            // GetValues copies as many values as fit, the smaller of the array
                            // length and the record's field count, so the buffer receives exactly
                            // the cached number of columns.
                            Object[] fields = new object[SelectColumnCache.Count];
                            record.GetValues(fields);

                            return new ForwardAndStoreFileDataObject()
                            {
                        FileID = fields.GetValue<Guid>(SelectColumnCache["FileID"]),
                        FtpServer = fields.GetValue<String>(SelectColumnCache["FTPServer"]),
                        FtpUsername = fields.GetValue<String>(SelectColumnCache["FTPUsername"]),
                        FtpPassword = fields.GetValue<String>(SelectColumnCache["FTPPassword"]),
                        FtpDirectory = fields.GetValue<String>(SelectColumnCache["FTPDirectory"]),
                        LocalFolder = fields.GetValue<String>(SelectColumnCache["LocalFolder"]),
                        FileName = fields.GetValue<String>(SelectColumnCache["FileName"]),
                        Checksum = fields.GetValue<String>(SelectColumnCache["Checksum"]),
                        LastModifiedOnUtc = fields.GetValue<DateTime>(SelectColumnCache["LastModifiedOnUtc"]),
                        DurationInMs = fields.GetValue<Int32>(SelectColumnCache["DurationInMs"]),
                        Width = fields.GetValue<Int32>(SelectColumnCache["Width"]),
                        Height = fields.GetValue<Int32>(SelectColumnCache["Height"]),
                        GetFileInfo = fields.GetValue<Boolean>(SelectColumnCache["GetFileInfo"]),
                        IsDownloaded = fields.GetValue<Boolean>(SelectColumnCache["IsDownloaded"]),
                        Protocol = fields.GetValue<String>(SelectColumnCache["Protocol"])
                            };
                        };

        public readonly static Func<IDataRecord, Int32> ReadMaxDuration = record =>
                    {
                        // Max over no matching rows yields NULL, which becomes 0; an empty table
                        // therefore gives 0 instead of GetInt32 failing on a null value.
                        return record.IsDBNull(0) ? 0 : record.GetInt32(0);
                        };

        public readonly static Func<IDataRecord, FtpDirectoryInfo> ReadDistinctFolders = record =>
        {
            return new FtpDirectoryInfo()
            {
                FtpServer = record.GetString(0),
                FtpDirectory = record.GetString(1)
            };
        };

        /// <summary>
        /// Builds the fifteen typed parameters UpdateSql names, without values, so a caller can
        /// create the list once and refill it with FillUpdateParameters for each object it saves.
        /// </summary>
        public readonly static Func<ForwardAndStoreFileDataObject, IDalc, IList<IDbDataParameter>> GenerateUpdateParameters = (instance, dalc) =>
                    {
                        var parameters = new List<IDbDataParameter>();
                        parameters.Add(dalc.CreateInParameter("@FileID", DbType.Guid));
                        parameters.Add(dalc.CreateInParameter("@FTPServer", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@FTPUsername", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@FTPPassword", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@FTPDirectory", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@FileName", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@LocalFolder", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@Checksum", DbType.String));
                        parameters.Add(dalc.CreateInParameter("@LastModifiedOnUtc", DbType.DateTime));
                        parameters.Add(dalc.CreateInParameter("@DurationInMs", DbType.Int32));
                        parameters.Add(dalc.CreateInParameter("@Width", DbType.Int32));
                        parameters.Add(dalc.CreateInParameter("@Height", DbType.Int32));
                        parameters.Add(dalc.CreateInParameter("@GetFileInfo", DbType.Boolean));
                        parameters.Add(dalc.CreateInParameter("@IsDownloaded", DbType.Boolean));
                        parameters.Add(dalc.CreateInParameter("@Protocol", DbType.String));
            return parameters;
        };

        /// <summary>
        /// Builds the six parameters UpdateSqlSetFilesAsDownloaded names; pair it with
        /// FillUpdateParametersForSetFilesAsDownloaded, not with the full fill.
        /// </summary>
        public readonly static Func<ForwardAndStoreFileDataObject, IDalc, IList<IDbDataParameter>> GenerateUpdateParametersForSetFilesAsDownloaded = (instance, dalc) =>
        {
            var parameters = new List<IDbDataParameter>();
            parameters.Add(dalc.CreateInParameter("@FileID", DbType.Guid));
            parameters.Add(dalc.CreateInParameter("@Checksum", DbType.String));
            parameters.Add(dalc.CreateInParameter("@DurationInMs", DbType.Int32));
            parameters.Add(dalc.CreateInParameter("@Width", DbType.Int32));
            parameters.Add(dalc.CreateInParameter("@Height", DbType.Int32));
            parameters.Add(dalc.CreateInParameter("@IsDownloaded", DbType.Boolean));
            return parameters;
        };
        
        /// <summary>
        /// Finds each parameter by exact name and sets its value; First throws
        /// InvalidOperationException when a name is absent, so the list must come from
        /// GenerateUpdateParameters. Each call runs fifteen linear searches over the fifteen
        /// parameters.
        /// </summary>
        public readonly static Action<ForwardAndStoreFileDataObject, IList<IDbDataParameter>> FillUpdateParameters = (instance, parameters) =>
                    {
                        parameters.First(p => p.ParameterName == "@FileID").Value = instance.FileID;
                        parameters.First(p => p.ParameterName == "@FTPServer").Value = instance.FtpServer;
                        parameters.First(p => p.ParameterName == "@FTPUsername").Value = instance.FtpUsername;
                        parameters.First(p => p.ParameterName == "@FTPPassword").Value = instance.FtpPassword;
                        parameters.First(p => p.ParameterName == "@FTPDirectory").Value = instance.FtpDirectory;
                        parameters.First(p => p.ParameterName == "@FileName").Value = instance.FileName;
                        parameters.First(p => p.ParameterName == "@LocalFolder").Value = instance.LocalFolder;
                        parameters.First(p => p.ParameterName == "@Checksum").Value = instance.Checksum;
                        parameters.First(p => p.ParameterName == "@LastModifiedOnUtc").Value = instance.LastModifiedOnUtc;
                        parameters.First(p => p.ParameterName == "@DurationInMs").Value = instance.DurationInMs;
                        parameters.First(p => p.ParameterName == "@Width").Value = instance.Width;
                        parameters.First(p => p.ParameterName == "@Height").Value = instance.Height;
                        parameters.First(p => p.ParameterName == "@GetFileInfo").Value = instance.GetFileInfo;
                        parameters.First(p => p.ParameterName == "@IsDownloaded").Value = instance.IsDownloaded;
                        parameters.First(p => p.ParameterName == "@Protocol").Value = instance.Protocol;
                        return;
                    };

        /// <summary>
        /// Needs a list from GenerateUpdateParametersForSetFilesAsDownloaded; a list missing any of
        /// these six names makes First throw.
        /// </summary>
        public readonly static Action<ForwardAndStoreFileDataObject, IList<IDbDataParameter>> FillUpdateParametersForSetFilesAsDownloaded = (instance, parameters) =>
        {
            parameters.First(p => p.ParameterName == "@FileID").Value = instance.FileID;
            parameters.First(p => p.ParameterName == "@Checksum").Value = instance.Checksum;
            parameters.First(p => p.ParameterName == "@DurationInMs").Value = instance.DurationInMs;
            parameters.First(p => p.ParameterName == "@Width").Value = instance.Width;
            parameters.First(p => p.ParameterName == "@Height").Value = instance.Height;
            parameters.First(p => p.ParameterName == "@IsDownloaded").Value = instance.IsDownloaded;
            return;
        };

        public Guid FileID { get; set; }

        public String FtpServer { get; set; }

        public String FtpUsername { get; set; }

        public String FtpPassword { get; set; }

        public String FtpDirectory { get; set; }

        public String FileName { get; set; }

        public String LocalFolder { get; set; }

        public String Protocol { get; set; }

        public String Checksum { get; set; }

        public DateTime LastModifiedOnUtc { get; set; }

        /// <summary>
        /// The value SelectSqlForMaxDurationInMs aggregates; written both by the full save and by
        /// the downloaded update.
        /// </summary>
        public Int32 DurationInMs { get; set; }

        public Int32 Width { get; set; }

        public Int32 Height { get; set; }

        public Boolean GetFileInfo { get; set; }

        public Boolean IsDownloaded { get; set; }
        
        /// <summary>
        /// Runs once, before any instance is made or any static member is used, so
        /// SelectColumnCache and SelectSql are filled before Read or any caller needs them.
        /// </summary>
        static ForwardAndStoreFileDataObject()
        {
            PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
        }
    }
}

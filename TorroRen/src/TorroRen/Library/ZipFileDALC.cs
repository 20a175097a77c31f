/*
 * Stores and loads the files that came out of zip packages in the CoreZipFileContent table, one
 * row per content file keyed by the owning zip's GUID. Each method creates its own data access
 * object from the service manager and disposes it before returning. The nested data object holds
 * the SQL text and the delegates that turn rows into objects and objects into command parameters.
 * Its static constructor builds the select statement and the column-position cache that Read
 * depends on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.ServiceStack;
using Elnero.Playback.Client.Shared.Extensions;

namespace TorroRen.Library
{
    public class ZipFileDALC : IZipFileDALC
    {
        private readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #region Database Integration

        /// <summary>
        /// Reads every row for all zips and drops FileID, so the returned files cannot be grouped
        /// back by zip.
        /// </summary>
        public List<IDiskFile> ReadZipContentsFromDALC()
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                var zipFileContentData = dalc.Query(ZipFileContentDataObject.SelectSql, reader => ZipFileContentDataObject.Read(reader)).ToList();
                var zipContents = new List<IDiskFile>();
                zipFileContentData.ConvertAll(diskFileData => new DiskFile()
                {
                    URN = diskFileData.URN,
                    Checksum = diskFileData.Checksum,
                }).ForEach(diskFile => zipContents.Add(diskFile));
                return zipContents;
            }
        }

        /// <summary>
        /// All rows are written in one transaction. On any exception the transaction is rolled back
        /// and the error is logged but not rethrown, so callers are not told that the save failed.
        /// </summary>
        public void SaveZipContentsToDALC(IZipFile zipFile)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                var transaction = dalc.StartTransaction();
                try
                {
                    // The Select is lazy, so rows are built as Update enumerates them inside the
                    // transaction. FileID comes from ZipID here, while delete derives it from the
                    // URN, so saved rows are deleted only when ZipID equals the URN's GUID.
                    IEnumerable<ZipFileContentDataObject> zipContents = zipFile.ZipFileContent.Select(
                        zipContent => new ZipFileContentDataObject()
                                          {
                                              FileID = zipFile.ZipID,
                                              URN = zipContent.URN,
                                              Checksum = zipContent.Checksum
                                          });
                    // "insert or replace" means a row that clashes with an existing row under the
                    // table's constraints replaces it instead of failing the batch.
                    dalc.Update(transaction, ZipFileContentDataObject.UpdateSql,
                                zipContents,
                                ZipFileContentDataObject.GenerateUpdateParameters,
                                ZipFileContentDataObject.FillUpdateParameters);

                    dalc.CommitTransaction(transaction);
                    _logger.Debug("Saved Zip file contents to cache.db");
                }
                catch (Exception ex)
                {
                    dalc.RollbackTransaction(transaction);
                    _logger.Error("Error saving Zip file contents to cache.db: " + ex);
                }
            }
        }

        public void DeleteZipContentsFromDALC(IZipFile zipFile)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // The key is parsed from the URN, so a URN whose name is not a GUID deletes the
                // rows stored under Guid.Empty.
                var parameters = new List<IDbDataParameter> { dalc.CreateInParameter("@FileID", DbType.Guid, ZipFile.GetZipFileGuidFromURN(zipFile.URN)) };
                dalc.Execute(ZipFileContentDataObject.DeleteZipContents, parameters);
            }
        }

        #endregion

        // DataObject to store ZipContents
        public class ZipFileContentDataObject : BaseDataObject
        {
            private const string TableName = "CoreZipFileContent";

            /// <summary>
            /// Maps each column name to its position in the select result. It is filled in the
            /// static constructor, before any row can be read.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();

            private static readonly string[] Columns = new[] { "FileID", "URN", "Checksum" };

            internal static readonly string SelectSql;

            internal static readonly string UpdateSql =
                @"insert or replace into CoreZipFileContent (
                                          FileID, URN, Checksum ) values ( 
                                           @FileID, @URN, @Checksum )";

            internal static readonly string DeleteZipContents = @"delete from CoreZipFileContent where FileID=@FileID";

            /// <summary>
            /// Copies the whole record into an array sized by the cache and picks values by cached
            /// position, so the query must return columns in the order the cache recorded.
            /// </summary>
            public static readonly Func<IDataRecord, ZipFileContentDataObject> Read = record =>
                {
                    var values = new object[SelectColumnCache.Count];
                    record.GetValues(values);
                    return new ZipFileContentDataObject()
                    {
                        FileID = values.GetValue<Guid>(SelectColumnCache["FileID"]),
                        URN = values.GetValue<string>(SelectColumnCache["URN"]),
                        Checksum = values.GetValue<string>(SelectColumnCache["Checksum"]),
                    };
                };

            /// <summary>
            /// Creates the three named parameters without values; FillUpdateParameters then sets
            /// them for each row by name, so the names in both delegates must match.
            /// </summary>
            internal static readonly Func<ZipFileContentDataObject, IDalc, IList<IDbDataParameter>> GenerateUpdateParameters =
                delegate(ZipFileContentDataObject instance, IDalc dalc)
                {
                    return new List<IDbDataParameter>
                               {
                                   dalc.CreateInParameter("@FileID", DbType.Guid),
                                   dalc.CreateInParameter("@URN", DbType.String),
                                   dalc.CreateInParameter("@Checksum", DbType.String),
                               };
                };

            /// <summary>
            /// First throws if a parameter with the expected name is missing from the list.
            /// </summary>
            public static readonly Action<ZipFileContentDataObject, IList<IDbDataParameter>> FillUpdateParameters =
                delegate(ZipFileContentDataObject instance, IList<IDbDataParameter> parameters)
                {
                    ((IDataParameter)parameters.First(p => p.ParameterName == "@FileID")).Value = instance.FileID;
                    ((IDataParameter)parameters.First(p => p.ParameterName == "@URN")).Value = instance.URN;
                    ((IDataParameter)parameters.First(p => p.ParameterName == "@Checksum")).Value = instance.Checksum;
                };


            internal string Checksum;

            internal Guid FileID;

            internal string URN;

            /// <summary>
            /// Runs once, before the type is first used, building SelectSql and filling
            /// SelectColumnCache from Columns and the table name.
            /// </summary>
            static ZipFileContentDataObject()
            {
                BaseDataObject.PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
            }
        }
    }
}

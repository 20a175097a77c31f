/*
 * Stores the player's ad server settings in a local database table and reads them back. Load maps
 * every row of the AdServerConfigurations table into an AdServerConfiguration model. Save replaces
 * the whole table with a supplied list inside one transaction. Both take the same lock object, so
 * a load and a save made through the same manager instance never interleave. The private data
 * object holds the SQL text, the row reader and the parameter builders that move fields between
 * models and rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using TorroRen;
using TorroRen.ServiceStack;

namespace Player.Core.Services.AdServerConfigurations
{
    public class AdServerConfigurationManager : IAdServerConfigurationManager
    {
        /// <summary>
        /// Shared by Load and Save to serialize access within one manager instance; a separate
        /// instance has its own lock and is not serialized against this one.
        /// </summary>
        private readonly object _mutex = new object();

        public IEnumerable<AdServerConfiguration> Load()
        {
            lock (_mutex)
            {
                // Each row is read through AdServerConfigurationDataObject.Read and copied field
                // by field into a new model, so the column names used in Read must match those
                // selected in SelectSql.
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                    return dalc.Query(AdServerConfigurationDataObject.SelectSql, AdServerConfigurationDataObject.Read).Select(ad => new AdServerConfiguration()
                        {
                            Name = ad.Name,
                            ApiKey = ad.ApiKey,                          
                            AdRequestUrl = ad.AdRequestUrl,
                            CreativePreCachingUrl = ad.CreativePreCachingUrl,
                            Priority = ad.Priority
                        });
            }
        }

        public void Save(IList<AdServerConfiguration> adServerConfigurations)
        {
            lock (_mutex)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    // Commit happens only after ReplaceAdServerConfigurations returns; any
                    // exception leads to a rollback and is rethrown to the caller unchanged.
                    var txn = dalc.StartTransaction();
                    try
                    {
                        ReplaceAdServerConfigurations(adServerConfigurations, dalc, txn);
                        dalc.CommitTransaction(txn);
                    }
                    catch
                    {
                        dalc.RollbackTransaction(txn);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every existing row, then inserts one row per supplied configuration. With an
        /// empty list only the delete runs, so saving an empty list leaves the table empty.
        /// </summary>
        private static void ReplaceAdServerConfigurations(IList<AdServerConfiguration> adServerConfigurations, IDalc dalc, IDbTransaction txn)
        {
            dalc.Execute("delete from AdServerConfigurations");

            if(adServerConfigurations.Any())
            {
                dalc.Update(txn, AdServerConfigurationDataObject.UpdateSql, 
                    adServerConfigurations.Select(server => new AdServerConfigurationDataObject()
                        {
                            Name = server.Name,
                            AdRequestUrl = server.AdRequestUrl,
                            CreativePreCachingUrl = server.CreativePreCachingUrl,
                            ApiKey = server.ApiKey,
                            Priority = server.Priority
                        }), 
                    AdServerConfigurationDataObject.GenerateParameters, 
                    AdServerConfigurationDataObject.FillParameters);
            }
        }

        private class AdServerConfigurationDataObject : BaseDataObject
        {
#pragma warning disable 169
            // ReSharper disable InconsistentNaming
            internal const string TableName = "AdServerConfigurations";
            // ReSharper restore InconsistentNaming
#pragma warning restore 169

            public string Name { get; set; }

            public string AdRequestUrl { get; set; }

            public string CreativePreCachingUrl { get; set; }

            public string ApiKey { get; set; }

            public int Priority { get; set; }

            /// <summary>
            /// Read fetches each column by name rather than by position, so reordering columns here
            /// is harmless, but renaming one needs the same change in Read.
            /// </summary>
            internal static readonly string SelectSql = "select " +
                                                        "Name, " +
                                                        "AdRequestUrl, " +
                                                        "CreativePreCachingUrl, " +
                                                        "ApiKey, " +
                                                        "Priority " +
                                                        "from AdServerConfigurations";
            
            /// <summary>
            /// The @ parameter names must match those created by GenerateParameters and looked up
            /// by FillParameters; Name is bracket-quoted as an identifier.
            /// </summary>
            internal static readonly string UpdateSql = 
                                        @"insert or replace into AdServerConfigurations (
                                                                    [Name], AdRequestUrl, CreativePreCachingUrl, ApiKey, Priority
                                                                    ) values (
                                                                    @Name, @AdRequestUrl, @CreativePreCachingUrl, @ApiKey, @Priority )";

            internal static readonly Func<IDataRecord, AdServerConfigurationDataObject> Read = record => new AdServerConfigurationDataObject
            {
                Name = record.GetValue<string>("Name"),
                AdRequestUrl = record.GetValue<string>("AdRequestUrl"),
                CreativePreCachingUrl = record.GetValue<string>("CreativePreCachingUrl"),
                ApiKey = record.GetValue<string>("ApiKey"),
                Priority = record.GetValue<int>("Priority")

            };

            /// <summary>
            /// Builds the five input parameters with their database types; the instance argument is
            /// never read, so the same set is produced for every object.
            /// </summary>
            public static readonly Func<AdServerConfigurationDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>
            {
                dalc.CreateInParameter("@Name", DbType.String),
                dalc.CreateInParameter("@AdRequestUrl", DbType.String),
                dalc.CreateInParameter("@CreativePreCachingUrl", DbType.String),
                dalc.CreateInParameter("@ApiKey", DbType.String),
                dalc.CreateInParameter("@Priority", DbType.Int32),
            };

            /// <summary>
            /// Copies one object's fields into parameters found by name. First throws
            /// InvalidOperationException when a name is missing from the list, so the names here,
            /// in GenerateParameters and in UpdateSql must stay in step.
            /// </summary>
            public static readonly Action<AdServerConfigurationDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@Name").Value = instance.Name;
                parameters.First(p => p.ParameterName == "@AdRequestUrl").Value = instance.AdRequestUrl;
                parameters.First(p => p.ParameterName == "@CreativePreCachingUrl").Value = instance.CreativePreCachingUrl;
                parameters.First(p => p.ParameterName == "@ApiKey").Value = instance.ApiKey;
                parameters.First(p => p.ParameterName == "@Priority").Value = instance.Priority;
            };
        }
    }
}

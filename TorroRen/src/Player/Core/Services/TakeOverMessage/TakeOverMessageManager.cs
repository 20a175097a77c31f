/*
 * Stores take-over messages for the player and reads them back. Save takes a TakeOverResponse and,
 * under one lock and after starting one transaction, empties both take-over tables and deletes the
 * design, dynamic content, design condition and schedule item rows matched by this class's
 * provider key. It then writes the response's scheduled and event take-overs, plus their designs
 * and related rows, through the playlist-side managers. The static Load, LoadOverridingTOsByTime
 * and LoadEvent delegates read the tables back, filter rows in memory, attach each row's designs
 * by bundle and zone size, and drop any take-over whose bundle yields no designs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Agatha.Common;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Shared.Helpers;
using Hyena;
using TorroRen.Common;
using TorroRen.Library;
using TorroRen.Playlist;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using Player.Core.Services.DesignCondition;
using Player.Core.Services.DynamicContent;
using Player.Core.Services.DesignScheduleItem;
using Player.Core.Services.TakeOverMessage.Interfaces;
using Player.Core.Services.TakeOverMessage.Models;

namespace Player.Core.Services.TakeOverMessage
{
    /// <summary>
    /// Mixes one instance method (Save, serialized by SyncRoot) with static read delegates that
    /// take no lock and need no instance, so reads can run while another thread is in Save.
    /// </summary>
    public class TakeOverMessageManager : ITakeOverMessageManager
    {
        /// <summary>
        /// Fixed key written as the LockedBy value in every delete filter in Save and passed to
        /// each nested manager's Save, so all of them work against the same key value.
        /// </summary>
        private readonly Guid _providerKey = new Guid("527350B0-9A00-4E4C-BB92-1BA86B988BB0");

        /// <summary>
        /// Row shape of the scheduled take-over table, with the SQL text and delegates that move
        /// rows between the database and this object.
        /// </summary>
        private class TakeOverScheduledMessageDataObject
        {
            public const string TableName = "CoreTakeOverScheduled";

            #region DB fields
            /// <summary>
            /// Stored as a Guid column and copied straight from the response; it is the identifier
            /// the read delegates expose as TakeOverMessageID.
            /// </summary>
            internal Guid TakeOverID { get; set; }
            internal Guid ZoneID { get; set; }
            /// <summary>
            /// Only rows with this flag set are returned by LoadOverridingTOsByTime; Load ignores
            /// it and returns both kinds.
            /// </summary>
            internal bool IsOverrideLoop { get; set; }
            /// <summary>
            /// Kept as a raw long, exactly as received in the response; it becomes a DateTime only
            /// in the read delegates, through TimeTExtensions.ToDateTime.
            /// </summary>
            internal long StartUTC { get; set; }
            internal long EndUTC { get; set; }
            internal Guid BundleID { get; set; }
            internal int SpotLength { get; set; }
            #endregion

            #region Data Access Methods

            /// <summary>
            /// Has no WHERE clause, so every read delegate fetches the whole table and does its
            /// filtering in memory after the query.
            /// </summary>
            internal static string SelectSql = string.Format(@"select TakeOverID, ZoneID, IsOverrideLoop, StartUTC, EndUTC, BundleID, SpotLength from {0}", TableName);
            /// <summary>
            /// Uses insert or replace, so a row that hits a unique constraint replaces the stored
            /// row instead of failing. Save empties the table first, so such clashes can only come
            /// from duplicates within one response.
            /// </summary>
            internal static string UpdateSql = string.Format(@"insert or replace into {0} (
                                                                    TakeOverID, ZoneID, IsOverrideLoop, StartUTC, EndUTC, BundleID, SpotLength ) values (
                                                                    @TakeOverID, @ZoneID, @IsOverrideLoop, @StartUTC, @EndUTC, @BundleID, @SpotLength )", TableName);

            /// <summary>
            /// Column names here must match those listed in SelectSql; a name missing from the
            /// query result cannot be read.
            /// </summary>
            internal static Func<IDataRecord, TakeOverScheduledMessageDataObject> Read = record => new TakeOverScheduledMessageDataObject
            {
                TakeOverID = record.GetValue<Guid>("TakeOverID"),
                ZoneID = record.GetValue<Guid>("ZoneID"),
                IsOverrideLoop = record.GetValue<bool>("IsOverrideLoop"),
                StartUTC = record.GetValue<long>("StartUTC"),
                EndUTC = record.GetValue<long>("EndUTC"),
                BundleID = record.GetValue<Guid>("BundleID"),
                SpotLength = record.GetValue<int>("SpotLength")
            };

            /// <summary>
            /// Builds the seven parameters with their names and DbTypes but no values; Save hands
            /// this and FillParameters to dalc.Update together with the rows to write.
            /// </summary>
            public static Func<TakeOverScheduledMessageDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                (instance, dalc) => new List<IDbDataParameter> 
                {
                    dalc.CreateInParameter("@TakeOverID", DbType.Guid),
                    dalc.CreateInParameter("@ZoneID", DbType.Guid),
                    dalc.CreateInParameter("@IsOverrideLoop", DbType.Boolean),
                    dalc.CreateInParameter("@StartUTC", DbType.Int64),
                    dalc.CreateInParameter("@EndUTC", DbType.Int64),
                    dalc.CreateInParameter("@BundleID", DbType.Guid),
                    dalc.CreateInParameter("@SpotLength", DbType.Int32)
                };

            /// <summary>
            /// Sets each value by looking up the parameter by name, so the order of the list does
            /// not matter. Each name must equal one made by GenerateParameters exactly, or First
            /// throws InvalidOperationException.
            /// </summary>
            public static Action<TakeOverScheduledMessageDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                {
                    parameters.First(p => p.ParameterName == "@TakeOverID").Value = instance.TakeOverID;
                    parameters.First(p => p.ParameterName == "@ZoneID").Value = instance.ZoneID;
                    parameters.First(p => p.ParameterName == "@IsOverrideLoop").Value = instance.IsOverrideLoop;
                    parameters.First(p => p.ParameterName == "@StartUTC").Value = instance.StartUTC;
                    parameters.First(p => p.ParameterName == "@EndUTC").Value = instance.EndUTC;
                    parameters.First(p => p.ParameterName == "@BundleID").Value = instance.BundleID;
                    parameters.First(p => p.ParameterName == "@SpotLength").Value = instance.SpotLength;
                };
            #endregion
        }

        /// <summary>
        /// Row shape of the event take-over table. Unlike the scheduled row it has no override
        /// flag, but it carries a trigger code and a duration.
        /// </summary>
        private class TakeOverEventMessageDataObject
        {
            public const string TableName = "CoreTakeOverEvent";

            #region DB fields
            internal Guid TakeOverID { get; set; }
            internal Guid ZoneID { get; set; }
            internal long StartUTC { get; set; }
            internal long EndUTC { get; set; }
            internal Guid BundleID { get; set; }
            internal int SpotLength { get; set; }
            /// <summary>
            /// LoadEvent matches on this value with string.Equals, which is ordinal and
            /// case-sensitive: "Start" does not match "start".
            /// </summary>
            internal string TriggerCode { get; set; }
            internal int Duration { get; set; }
            #endregion

            #region Data Access Methods

            /// <summary>
            /// Like the scheduled select, it reads every row; LoadEvent filters by trigger code
            /// afterwards.
            /// </summary>
            internal static string SelectSql = string.Format(@"select TakeOverID, ZoneID, StartUTC, EndUTC, BundleID, SpotLength, TriggerCode, Duration from {0}", TableName);
            /// <summary>
            /// Same insert or replace behaviour as the scheduled table; within one Save a clashing
            /// duplicate in the batch overwrites the earlier one.
            /// </summary>
            internal static string UpdateSql = string.Format(@"insert or replace into {0} (
                                                                    TakeOverID, ZoneID, StartUTC, EndUTC, BundleID, SpotLength, TriggerCode, Duration ) values (
                                                                    @TakeOverID, @ZoneID, @StartUTC, @EndUTC, @BundleID, @SpotLength, @TriggerCode, @Duration )", TableName);

            /// <summary>
            /// Reads TriggerCode as a string column; the other fields mirror the scheduled reader,
            /// without IsOverrideLoop.
            /// </summary>
            internal static Func<IDataRecord, TakeOverEventMessageDataObject> Read = record => new TakeOverEventMessageDataObject
            {
                TakeOverID = record.GetValue<Guid>("TakeOverID"),
                ZoneID = record.GetValue<Guid>("ZoneID"),
                StartUTC = record.GetValue<long>("StartUTC"),
                EndUTC = record.GetValue<long>("EndUTC"),
                BundleID = record.GetValue<Guid>("BundleID"),
                SpotLength = record.GetValue<int>("SpotLength"),
                TriggerCode = record.GetValue<string>("TriggerCode"),
                Duration = record.GetValue<int>("Duration")
            };

            /// <summary>
            /// Eight parameters, one per column in UpdateSql; adding a column means updating
            /// UpdateSql, this list, FillParameters, SelectSql and Read together.
            /// </summary>
            public static Func<TakeOverEventMessageDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                (instance, dalc) => new List<IDbDataParameter> 
                {
                    dalc.CreateInParameter("@TakeOverID", DbType.Guid),
                    dalc.CreateInParameter("@ZoneID", DbType.Guid),
                    dalc.CreateInParameter("@StartUTC", DbType.Int64),
                    dalc.CreateInParameter("@EndUTC", DbType.Int64),
                    dalc.CreateInParameter("@BundleID", DbType.Guid),
                    dalc.CreateInParameter("@SpotLength", DbType.Int32),
                    dalc.CreateInParameter("@TriggerCode", DbType.String),
                    dalc.CreateInParameter("@Duration", DbType.Int32)
                };

            /// <summary>
            /// Same name-based lookup as the scheduled FillParameters; a parameter name mistyped
            /// here or in GenerateParameters surfaces as an exception during Save.
            /// </summary>
            public static Action<TakeOverEventMessageDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                {
                    parameters.First(p => p.ParameterName == "@TakeOverID").Value = instance.TakeOverID;
                    parameters.First(p => p.ParameterName == "@ZoneID").Value = instance.ZoneID;
                    parameters.First(p => p.ParameterName == "@StartUTC").Value = instance.StartUTC;
                    parameters.First(p => p.ParameterName == "@EndUTC").Value = instance.EndUTC;
                    parameters.First(p => p.ParameterName == "@BundleID").Value = instance.BundleID;
                    parameters.First(p => p.ParameterName == "@SpotLength").Value = instance.SpotLength;
                    parameters.First(p => p.ParameterName == "@TriggerCode").Value = instance.TriggerCode;
                    parameters.First(p => p.ParameterName == "@Duration").Value = instance.Duration;
                };
            #endregion
        }

        /// <summary>
        /// Serializes calls to Save on one instance; two managers would each have their own lock.
        /// </summary>
        protected readonly object SyncRoot = new object();


        /// <summary>
        /// Returns the scheduled take-overs for one zone. The zone filter runs in memory on the
        /// full query result. Each match gets its designs from PlaylistManager.LoadDesignsByBundle
        /// using the given zone size, and messages left with an empty design list are dropped. The
        /// Select and Where are deferred, so the design lookups run when the result is enumerated
        /// and run again on each further enumeration.
        /// </summary>
        internal static Func<IDalc, Guid, Size, IEnumerable<Models.TakeOverMessage>> Load =
            (dalc, zoneId, zoneSize) =>
            dalc.Query<TakeOverScheduledMessageDataObject>(TakeOverScheduledMessageDataObject.SelectSql, TakeOverScheduledMessageDataObject.Read)
                    .Where(em => em.ZoneID == zoneId)
                    .Select(
                        em => new Models.TakeOverMessage
                          {
                              TakeOverMessageID = em.TakeOverID,
                              ZoneID = em.ZoneID,
                              IsOverrideLoop = em.IsOverrideLoop,
                              StartUTC = TorroRen.TimeTExtensions.ToDateTime(em.StartUTC),
                              EndUTC = TorroRen.TimeTExtensions.ToDateTime(em.EndUTC),
                              BundleID = em.BundleID,
                              SpotLength = em.SpotLength,
                              Designs = PlaylistManager.LoadDesignsByBundle(dalc, em.BundleID, zoneSize).ToList()
                          }
                    ).Where(x => x.Designs.Any());

        /// <summary>
        /// Returns override-loop take-overs from every zone whose stored EndUTC is strictly greater
        /// than utcTime; StartUTC is not checked, so take-overs that have not started yet are
        /// included. utcTime is compared with the raw stored long, so it must use the same unit:
        /// for utcTime 1000, a row ending at 1000 is left out and one ending at 1001 is kept.
        /// </summary>
        internal static Func<IDalc, long, Size, IEnumerable<Models.TakeOverMessage>> LoadOverridingTOsByTime =
            (dalc, utcTime, zoneSize) =>
            dalc.Query<TakeOverScheduledMessageDataObject>(TakeOverScheduledMessageDataObject.SelectSql, TakeOverScheduledMessageDataObject.Read)
                    .Where(em => em.EndUTC > utcTime && em.IsOverrideLoop)
                    .Select(
                        em => new Models.TakeOverMessage
                          {
                              TakeOverMessageID = em.TakeOverID,
                              ZoneID = em.ZoneID,
                              IsOverrideLoop = em.IsOverrideLoop,
                              StartUTC = TorroRen.TimeTExtensions.ToDateTime(em.StartUTC),
                              EndUTC = TorroRen.TimeTExtensions.ToDateTime(em.EndUTC),
                              BundleID = em.BundleID,
                              SpotLength = em.SpotLength,
                              Designs = PlaylistManager.LoadDesignsByBundle(dalc, em.BundleID, zoneSize).ToList()
                          }
                    ).Where(x => x.Designs.Any());

        /// <summary>
        /// Returns event take-overs whose trigger code equals the given one, across all zones and
        /// with no time filter; as in the other loaders, entries whose bundle yields no designs are
        /// removed.
        /// </summary>
        internal static Func<IDalc, string, Size, IEnumerable<Models.TakeOverEventMessage>> LoadEvent =
            (dalc, triggerCode, zoneSize) =>
            dalc.Query<TakeOverEventMessageDataObject>(TakeOverEventMessageDataObject.SelectSql, TakeOverEventMessageDataObject.Read)
                    .Where(eventTakeover => eventTakeover.TriggerCode.Equals(triggerCode))
                    .Select(
                        eventTakeover => new Models.TakeOverEventMessage
                            {
                                TakeOverEventMessageID = eventTakeover.TakeOverID,
                                ZoneID = eventTakeover.ZoneID,
                                StartUTC = TorroRen.TimeTExtensions.ToDateTime(eventTakeover.StartUTC),
                                EndUTC = TorroRen.TimeTExtensions.ToDateTime(eventTakeover.EndUTC),
                                BundleID = eventTakeover.BundleID,
                                SpotLength = eventTakeover.SpotLength,
                                TriggerCode = eventTakeover.TriggerCode,
                                Duration = eventTakeover.Duration,
                                Designs = PlaylistManager.LoadDesignsByBundle(dalc, eventTakeover.BundleID, zoneSize).ToList()
                            }
                    ).Where(x => x.Designs.Any());

        /// <summary>
        /// Replaces all stored take-over data with the contents of response. Because the tables are
        /// emptied before anything is written, a response with no scheduled and no event messages
        /// clears all take-overs.
        /// </summary>
        public void Save(TakeOverResponse response)
        {
            // Keeps two concurrent Save calls on this instance from interleaving their deletes and
            // inserts.
            lock (SyncRoot)
            {
                // The dalc is disposed when the block ends, whether the commit succeeds or an
                // exception escapes.
                using (IDalc dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    // Declared outside the try so the catch block can pass it to
                    // RollbackTransaction.
                    IDbTransaction transaction = null;
                    try
                    {
                        // Everything after this line is meant to commit or roll back as one unit;
                        // the catch below rolls back on any exception.
                        transaction = dalc.StartTransaction();

                        // Deletes every row in both take-over tables with no filter, so take-overs
                        // from earlier responses do not survive.
                        dalc.Execute(string.Format("delete from {0}", TakeOverScheduledMessageDataObject.TableName));
                        dalc.Execute(string.Format("delete from {0}", TakeOverEventMessageDataObject.TableName));
                        // These four deletes remove only rows marked Locked and carrying this
                        // class's provider key as LockedBy; rows with another LockedBy value, or
                        // not locked, are kept.
                        dalc.Execute("delete from CoreDesigns where Locked = @Locked and LockedBy = @LockedBy",
                                     new List<IDbDataParameter>
                                         {
                                             dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                                             dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                                         });
                        dalc.Execute("delete from CoreDynamicContent where Locked = @Locked and LockedBy = @LockedBy",
                                     new List<IDbDataParameter>
                                         {
                                             dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                                             dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                                         });
                        dalc.Execute("delete from CoreDesignCondition where Locked = @Locked and LockedBy = @LockedBy",
                                     new List<IDbDataParameter>
                                         {
                                             dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                                             dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                                         });
                        dalc.Execute("delete from CoreDesignScheduleItem where Locked = @Locked and LockedBy = @LockedBy",
                                     new List<IDbDataParameter>
                                         {
                                             dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                                             dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                                         });

                        // A null list and an empty list are treated the same, so either one means
                        // there is nothing of that kind to write.
                        var isScheduledTakeOverMessages = response.TakeOverMessages != null && response.TakeOverMessages.Any();
                        var isEventTakeOverMessages = response.TakeOverEventMessages != null && response.TakeOverEventMessages.Any();

                        // When both lists are empty, nothing is written; the deletes above still
                        // take effect at commit.
                        if (isScheduledTakeOverMessages || isEventTakeOverMessages)
                        {
                            if (isScheduledTakeOverMessages)
                            {
                                // Copies each response entry into a row object. StartUTC and
                                // EndUTC go in as the response's raw values with no conversion.
                                dalc.Update(transaction, TakeOverScheduledMessageDataObject.UpdateSql, response.TakeOverMessages.Select(
                                    em => new TakeOverScheduledMessageDataObject
                                             {
                                                 TakeOverID = em.TakeOverID,
                                                 ZoneID = em.ZoneID,
                                                 IsOverrideLoop = em.IsOverrideLoop,
                                                 StartUTC = em.StartUTC,
                                                 EndUTC = em.EndUTC,
                                                 BundleID = em.BundleID,
                                                 SpotLength = em.SpotLength
                                             }
                                    ), TakeOverScheduledMessageDataObject.GenerateParameters, TakeOverScheduledMessageDataObject.FillParameters);
                            }
                            if (isEventTakeOverMessages)
                            {
                                dalc.Update(transaction, TakeOverEventMessageDataObject.UpdateSql, response.TakeOverEventMessages.Select(
                                    em => new TakeOverEventMessageDataObject
                                    {
                                        TakeOverID = em.TakeOverID,
                                        ZoneID = em.ZoneID,
                                        StartUTC = em.StartUTC,
                                        EndUTC = em.EndUTC,
                                        BundleID = em.BundleID,
                                        SpotLength = em.SpotLength,
                                        TriggerCode = em.TriggerCode,
                                        Duration = em.Duration
                                    }
                                    ), TakeOverEventMessageDataObject.GenerateParameters, TakeOverEventMessageDataObject.FillParameters);
                            }

                            // Runs when either kind of take-over is present, and stores the
                            // response's designs through PlaylistManager under the same provider
                            // key. Saturation is always set to 1. Stretch and MediaType are plain
                            // casts, so the numeric values of the response's enums must line up
                            // with the local ones. The protocol string goes through
                            // EnumHelper.Parse with Protocol.Ftp as the default argument, and
                            // MustRespectAspectRatio comes from the bundle-level
                            // BundleFilterDesignsByAspectRatio flag.
                            PlaylistManager.Save(dalc, transaction, response.Designs.Select(
                                        d => new TorroRen.Playlist.Models.Design
                                                 {
                                                     DesignID = d.DesignID,
                                                     BundleID = d.BundleID,
                                                     BundleOrder = d.BundleOrder,
                                                     DurationMs = d.DurationMs,
                                                     URN = d.URN,
                                                     Checksum = d.Checksum,
                                                     PlayToEnd = d.PlayToEnd,
                                                     Volume = d.Volume,
                                                     Stretch = (Stretch)d.Stretch,
                                                     Width = d.Width,
                                                     Height = d.Height,
                                                     ValidFromUtc = d.ValidFromUtc,
                                                     ValidUntilUtc = d.ValidUntilUtc,
                                                     Saturation = 1,
                                                     DoNotPlay = d.DoNotPlay,
                                                     ContentTypeID = d.ContentTypeID,
                                                     DesignGroup = d.DesignGroup,
                                                     EnableExternalAdditionalFiles = d.EnableExternalAdditionalFiles,
                                                     ExternalAdditionalFilesFolderName = d.ExternalAdditionalFilesFolderName,
                                                     ExternalAdditionalFilesFTPDirectory = d.ExternalAdditionalFilesFTPDirectory,
                                                     ExternalAdditionalFilesFTPServer = d.ExternalAdditionalFilesFTPServer,
                                                     ExternalAdditionalFilesFTPUsername = d.ExternalAdditionalFilesFTPUsername,
                                                     ExternalAdditionalFilesFTPPassword = d.ExternalAdditionalFilesFTPPassword,
                                                     ForceFullScreen = d.ForceFullScreen,
                                                     MediaType = (MediaType) d.SplashPlayerMediaType,
                                                     PlayExternalFileAsDesign = d.PlayExternalFileAsDesign,
                                                     ExternalAdditionalFilesRefreshRateInMin = d.ExternalAdditionalFilesRefreshRateInMin,
                                                     ExternalAdditionalFileAsDesignNamePattern = d.ExternalAdditionalFileAsDesignNamePattern,
                                                     ExternalAdditionalFilesExpirationDelayInMin = d.ExternalAdditionalFilesExpirationDelayInMin,
                                                     Attributes = d.Attributes,
                                                     ExternalAdditionalFilesProtocol = EnumHelper.Parse<Elnero.Playback.Client.Shared.Communication.Protocol>(d.ExternalAdditionalFilesProtocol, true, Elnero.Playback.Client.Shared.Communication.Protocol.Ftp),
                                                     MustRespectAspectRatio = d.BundleFilterDesignsByAspectRatio
                                                 }
                                    ), _providerKey);

                            // Design conditions are copied field by field into playlist models and
                            // materialized with ToList before being handed over with the provider
                            // key.
                            DesignConditionManager.Save(dalc, transaction, 
                                    response.DesignConditions.Select(dc => new TorroRen.Playlist.Models.DesignCondition
                                        {
                                            DesignConditionID = dc.DesignConditionID,
                                            DesignID = dc.DesignID,
                                            Link = dc.Link, 
                                            Properties = dc.Properties, 
                                            DesignConditionOperatorID = dc.DesignConditionOperatorID,
                                            Value = dc.Value, 
                                            DynamicContentTypeID = dc.DynamicContentTypeID,
                                            IsLogicalOperatorAnd = dc.IsLogicalOperatorAnd
                                        }
                            ).ToList(), _providerKey);

                            // Dynamic content items keep their layout, colour and font values
                            // unchanged; the list is materialized and saved with the same provider
                            // key.
                            DynamicContentManager.Save(dalc, transaction, response.DynamicContent.Select(
                                    dc => new TorroRen.Playlist.Models.DynamicContent
                                    {
                                        DynamicContentID = dc.DynamicContentID, 
                                        DesignID = dc.DesignID, 
                                        DynamicContentTypeID = dc.DynamicContentTypeID,
                                        Link = dc.Link, 
                                        Properties = dc.Properties, 
                                        X = dc.X, 
                                        Y = dc.Y, 
                                        Width = dc.Width,
                                        Height = dc.Height, 
                                        BgColor = dc.BgColor, 
                                        FgColor = dc.FgColor, 
                                        BgFilled = dc.BgFilled,
                                        IsDynamicallyResized = dc.IsDynamicallyResized, 
                                        FontFamily = dc.FontFamily, 
                                        FontSize = dc.FontSize,
                                        Bold = dc.Bold, 
                                        Italic = dc.Italic, 
                                        HztlAlign = dc.HztlAlign,
                                        VertAlign = dc.VertAlign
                                    }
                            ).ToList(), _providerKey);

                            // Schedule items carry a start in seconds, a duration in minutes and a
                            // day of the week, copied as given from the response.
                            DesignScheduleItemManager.Save(dalc, transaction, response.DesignScheduleItems.Select(
                                    dc => new TorroRen.Playlist.Models.DesignScheduleItem
                                    {
                                        DesignScheduleItemID =  dc.DesignScheduleItemID,
                                        DesignID = dc.DesignID, 
                                        StartTimeInSeconds = dc.StartTimeInSeconds, 
                                        DurationInMinutes = dc.DurationInMinutes,
                                        DayOfTheWeek = dc.DayOfTheWeek
                                    }
                            ).ToList(), _providerKey);

                        }
                        // Commits after the deletes and any inserts have all run without throwing.
                        dalc.CommitTransaction(transaction);
                    }
                    catch
                    {
                        // Rolls back, then rethrows with throw; so the caller sees the original
                        // exception and its stack trace.
                        dalc.RollbackTransaction(transaction);
                        throw;
                    }

                }
            }
        }

    }
}

/*
 * Persists the emergency messages received from the server and reads them back per zone for
 * playback. Save swaps the whole stored set in one transaction: it clears the emergency message
 * table and every design, condition, dynamic content and schedule row tagged with this manager's
 * provider key. It then writes the new messages and hands their designs and related rows to the
 * playlist, design condition, dynamic content and design schedule item managers under the same
 * key. Load rebuilds messages for one zone and keeps only those with playable designs. Separately,
 * a check-in timestamp is kept in CoreMetadata, written on each service check-in event and read
 * back under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Shared.Helpers;
using Hyena;
using TorroRen.Common;
using TorroRen.ServiceStack;
using TorroRen.Playlist;
using Player.Core.Services.DesignCondition;
using Player.Core.Services.DynamicContent;
using Player.Core.Services.EmergencyMessage.Interfaces;
using TorroRen.Playlist.Interfaces;
using Player.Core.Services.DesignScheduleItem;

namespace Player.Core.Services.EmergencyMessage {

    public class EmergencyMessageManager : IEmergencyMessageManager {

        #region Private Fields

        /// <summary>
        /// Tags every row this manager writes into the shared design tables as Locked and LockedBy
        /// this key, so Save can later delete exactly those rows without touching content owned by
        /// other providers.
        /// </summary>
        private readonly Guid _providerKey = new Guid("4F438D25-7EB4-42EC-A651-003DADAEA887");

        /// <summary>
        /// Serializes Save so two responses cannot interleave their delete-then-insert sequences
        /// and leave a mix of both sets stored.
        /// </summary>
        protected readonly object SyncRoot = new object();

        /// <summary>
        /// Shared by the check-in event handler and GetLastEmergencyMessageCheckInUtcTime so a read
        /// never overlaps a write of the timestamp row.
        /// </summary>
        private readonly object _lastCheckInMutex = new object();

        #endregion // Private Fields

        #region Constructors

        /// <summary>
        /// Subscribes to the emergency message service once per instance; each check-in event
        /// stores the current time as a time_t value under a fixed CoreMetadata property. Because
        /// the statement is "insert or replace", a repeated check-in writes the same property again
        /// rather than requiring a separate update path.
        /// </summary>
        public EmergencyMessageManager() {
            ServiceManager.Get<EmergencyMessageService>().OnEmergencyMessageCheckedIn += (s, e) => {
                lock(_lastCheckInMutex) {
                    using(var dalc = ServiceManager.DatabaseService.CreateDalc()) {
                        dalc.Execute( "insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )", new List<IDbDataParameter> {
                            dalc.CreateInParameter("@Property", DbType.String, "EmergencyMessageManager.LastEmergencyMessageCheckInUtcTime"),
                            dalc.CreateInParameter("@Value", DbType.String, DateTimeUtil.ToTimeT(DateTime.Now))
                        });
                    }
                }
            };
        }

        #endregion // Constructors

        #region Public Methods

        /// <summary>
        /// Reads back the timestamp stored by the check-in handler, using the same property name,
        /// which must stay identical in both places. A default DateTime result is treated as "no
        /// check-in recorded yet" and returned as null instead of a year-one date.
        /// </summary>
        public DateTime? GetLastEmergencyMessageCheckInUtcTime() {
            lock(_lastCheckInMutex) {
                using(var dalc = ServiceManager.DatabaseService.CreateDalc()) {
                    var value = dalc.Query<DateTime>( "select value from CoreMetadata where Property = @Property", dalc.CreateInParameter("@Property", DbType.String, "EmergencyMessageManager.LastEmergencyMessageCheckInUtcTime").AsEnumerable() );
                    // The stored value is converted with ToUniversalTime before returning; callers
                    // receive either null or this converted time.
                    return value != default(DateTime) ? value.ToUniversalTime() : (DateTime?)null;
                }
            }
        }

        /// <summary>
        /// Replaces the stored emergency set with the contents of the response. If the response has
        /// a null or empty message list, the method still clears the table and removes all
        /// provider-keyed design rows, then commits, leaving no emergency content at all. For
        /// example, a response with zero messages and five designs stores nothing, because the
        /// designs are only written inside the non-empty branch.
        /// </summary>
        public void Save( EmergencyMessageResponse response ) {
            lock( SyncRoot ) {
                using( var dalc = ServiceManager.DatabaseService.CreateDalc() ) {
                    // Declared outside the try so the catch block can pass it to
                    // RollbackTransaction; if StartTransaction itself throws, the rollback
                    // receives null.
                    IDbTransaction transaction = null;

                    try {
                        transaction = dalc.StartTransaction();

                        // Every previous message is removed unconditionally, so the table
                        // afterwards holds only what this response supplies.
                        dalc.Execute(transaction, "delete from CoreEmergencyMessage");

                        //clean designs for messages zone as they could have been updated, correct version will be down later
                        dalc.Execute("delete from CoreDesigns where Locked = @Locked and LockedBy = @LockedBy", new List<IDbDataParameter> {
                            dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                            dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                        });

                        // Dynamic content, design conditions and schedule items tagged with the
                        // provider key are cleared the same way as designs, so stale children of
                        // removed designs do not remain attached.
                        dalc.Execute("delete from CoreDynamicContent where Locked = @Locked and LockedBy = @LockedBy", new List<IDbDataParameter> {
                            dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                            dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                        });

                        dalc.Execute( "delete from CoreDesignCondition where Locked = @Locked and LockedBy = @LockedBy", new List<IDbDataParameter> {
                            dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                            dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                        });

                        dalc.Execute( "delete from CoreDesignScheduleItem where Locked = @Locked and LockedBy = @LockedBy", new List<IDbDataParameter> {
                            dalc.CreateInParameter("@Locked", DbType.Boolean, true),
                            dalc.CreateInParameter("@LockedBy", DbType.Guid, _providerKey)
                        });

                        // Designs, conditions, dynamic content and schedule items are only written
                        // when at least one message exists; the response's other collections are
                        // then enumerated without their own null checks.
                        if( response.EmergencyMessages != null && response.EmergencyMessages.Any() ) {
                            // Writes the messages through the generic update helper, which takes
                            // the insert statement plus the data object's parameter factory and
                            // filler; the timestamp fields are passed through as the long values
                            // the response already carries.
                            dalc.Update<EmergencyMessageDataObject>( transaction,
                                EmergencyMessageDataObject.UpdateSql,
                                response.EmergencyMessages.Select(em => new EmergencyMessageDataObject {
                                    EmergencyMessageID = em.EmergencyMessageID,
                                    ZoneID = em.ZoneID,
                                    OverrideLoop = em.OverrideLoop,
                                    OverrideLoopStartUTC = em.OverrideLoopStartUTC,
                                    OverrideLoopEndUTC = em.OverrideLoopEndUTC,
                                    AppendLoop = em.AppendLoop,
                                    AppendLoopStartUTC = em.AppendLoopStartUTC,
                                    AppendLoopEndUTC = em.AppendLoopEndUTC,
                                    BundleID = em.BundleID,
                                    SpotLength = em.SpotLength,
                                    Saturation = em.Saturation
                                }),
                                EmergencyMessageDataObject.GenerateParameters,
                                EmergencyMessageDataObject.FillParameters );
                            // Designs are mapped to the playlist model and saved under the
                            // provider key. Saturation is fixed at 1 for every emergency design
                            // rather than copied from the response, and the bundle's aspect-ratio
                            // filter flag becomes MustRespectAspectRatio.
                            PlaylistManager.Save( dalc, transaction, response.Designs.Select( d => new TorroRen.Playlist.Models.Design {
                                DesignID = d.DesignID,
                                BundleID = d.BundleID,
                                BundleOrder = d.BundleOrder,
                                URN = d.URN,
                                DurationMs = d.DurationMs,
                                Checksum = d.Checksum,
                                PlayToEnd = d.PlayToEnd,
                                Volume = d.Volume,
                                Stretch = (Elnero.Playback.Client.Shared.Enumerations.Stretch)d.Stretch,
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
                                ExternalAdditionalFilesRefreshRateInMin = d.ExternalAdditionalFilesRefreshRateInMin,
                                ExternalAdditionalFileAsDesignNamePattern = d.ExternalAdditionalFileAsDesignNamePattern,
                                ExternalAdditionalFilesExpirationDelayInMin = d.ExternalAdditionalFilesExpirationDelayInMin,
                                ExternalAdditionalFilesProtocol = EnumHelper.Parse<Elnero.Playback.Client.Shared.Communication.Protocol>( d.ExternalAdditionalFilesProtocol,
                                    true, Elnero.Playback.Client.Shared.Communication.Protocol.EmbeddedResource ),
                                PlayExternalFileAsDesign = d.PlayExternalFileAsDesign,
                                MediaType = (TorroRen.Library.MediaType)d.SplashPlayerMediaType,
                                DisableTransitions = d.DisableTransitions,
                                IsPriority = d.IsPriority,
                                DownloadPriority = (Elnero.Playback.Client.Shared.Download.Enumerations.FileDownloadPriority)d.DownloadPriority,
                                ForceFullScreen = d.ForceFullScreen,
                                Attributes = d.Attributes,
                                MustRespectAspectRatio = d.BundleFilterDesignsByAspectRatio
                            }), _providerKey );
                            // Conditions, dynamic content and schedule items are materialized with
                            // ToList before being passed on, and each is saved with the same
                            // provider key so the next Save's deletes find them.
                            DesignConditionManager.Save( dalc, transaction, response.DesignConditions.Select( dc => new TorroRen.Playlist.Models.DesignCondition {
                                DesignConditionID = dc.DesignConditionID,
                                DesignID = dc.DesignID,
                                Link = dc.Link,
                                Properties = dc.Properties,
                                DesignConditionOperatorID = dc.DesignConditionOperatorID,
                                Value = dc.Value,
                                DynamicContentTypeID = dc.DynamicContentTypeID,
                                IsLogicalOperatorAnd = dc.IsLogicalOperatorAnd
                            } ).ToList(), _providerKey );
                            DynamicContentManager.Save( dalc, transaction, response.DynamicContent.Select( dc => new TorroRen.Playlist.Models.DynamicContent {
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
                            } ).ToList(), _providerKey);
                            DesignScheduleItemManager.Save( dalc, transaction, response.DesignScheduleItems.Select( dsi => new TorroRen.Playlist.Models.DesignScheduleItem {
                                DesignScheduleItemID = dsi.DesignScheduleItemID,
                                DesignID = dsi.DesignID,
                                StartTimeInSeconds = dsi.StartTimeInSeconds,
                                DurationInMinutes = dsi.DurationInMinutes,
                                DayOfTheWeek = dsi.DayOfTheWeek
                            } ).ToList(), _providerKey );
                        }

                        // Commit happens only after every manager has saved; any exception before
                        // this point skips it.
                        dalc.CommitTransaction( transaction );
                    } catch {
                        // Any failure rolls back the transaction and rethrows the original
                        // exception, so the caller still sees the error.
                        dalc.RollbackTransaction( transaction );
                        throw;
                    }
                }
            }
        }

        #endregion // Public Methods

        #region Internal Methods

        /// <summary>
        /// Builds the messages for one zone from the stored rows. The Where and Select are deferred
        /// LINQ, so each message's design lookup runs as the result is enumerated, and the caller
        /// must enumerate while the passed dalc is still usable. Stored time_t columns are
        /// converted back to DateTime, designs are loaded by bundle for the given zone size, and
        /// messages left with no designs are dropped. For example, three stored rows, two for this
        /// zone, one of whose bundles yields no designs for the zone size, produce one message.
        /// </summary>
        internal static Func<IDalc, Guid, Size, IEnumerable<Models.EmergencyMessage>> Load = (IDalc dalc, Guid zoneId, Size zoneSize) => dalc
            .Query( EmergencyMessageDataObject.SelectSql, EmergencyMessageDataObject.Read )
            .Where(em => em.ZoneID.Equals(zoneId))
            .Select(em => new Models.EmergencyMessage {
                EmergencyMessageID = em.EmergencyMessageID,
                ZoneID = em.ZoneID,
                OverrideLoop = em.OverrideLoop,
                OverrideLoopStartUTC = TorroRen.TimeTExtensions.ToDateTime(em.OverrideLoopStartUTC),
                OverrideLoopEndUTC = TorroRen.TimeTExtensions.ToDateTime(em.OverrideLoopEndUTC),
                AppendLoop = em.AppendLoop,
                AppendLoopStartUTC = TorroRen.TimeTExtensions.ToDateTime(em.AppendLoopStartUTC),
                AppendLoopEndUTC = TorroRen.TimeTExtensions.ToDateTime(em.AppendLoopEndUTC),
                BundleID = em.BundleID,
                SpotLength = em.SpotLength,
                Saturation = em.Saturation,
                Designs = PlaylistManager.LoadDesignsByBundle(dalc, em.BundleID, zoneSize).ToList()
            }).Where(x => x.Designs.Any());

        #endregion // Internal Methods

        /// <summary>
        /// Row shape of CoreEmergencyMessage together with its SQL and the delegates that map
        /// between rows, objects and command parameters; column names, parameter names and SQL
        /// placeholders must all match for a round trip to work.
        /// </summary>
        private class EmergencyMessageDataObject {

            public const string TableName = "CoreEmergencyMessage";

            internal Guid EmergencyMessageID { get; set; }

            internal Guid ZoneID { get; set; }

            internal bool OverrideLoop { get; set; }

            /// <summary>
            /// The four loop window fields hold time_t integers, matching the Int64 parameters on
            /// write and the ToDateTime conversion in Load.
            /// </summary>
            internal long OverrideLoopStartUTC { get; set; }

            internal long OverrideLoopEndUTC { get; set; }

            internal bool AppendLoop { get; set; }

            internal long AppendLoopStartUTC { get; set; }

            internal long AppendLoopEndUTC { get; set; }

            internal Guid BundleID { get; set; }

            internal int SpotLength { get; set; }

            internal float Saturation { get; set; }

            internal static readonly string SelectSql =
                "select EmergencyMessageID, ZoneID, OverrideLoop, OverrideLoopStartUTC, OverrideLoopEndUTC, AppendLoop, AppendLoopStartUTC, AppendLoopEndUTC, BundleID, SpotLength, Saturation from CoreEmergencyMessage";

            /// <summary>
            /// Uses "insert or replace", so a message whose key already exists overwrites its row
            /// instead of failing the batch.
            /// </summary>
            internal static readonly string UpdateSql =
                @"insert or replace into CoreEmergencyMessage (
                EmergencyMessageID, ZoneID, OverrideLoop, OverrideLoopStartUTC, OverrideLoopEndUTC, AppendLoop, AppendLoopStartUTC, AppendLoopEndUTC, BundleID, SpotLength, Saturation ) values (
                @EmergencyMessageID, @ZoneID, @OverrideLoop, @OverrideLoopStartUTC, @OverrideLoopEndUTC, @AppendLoop, @AppendLoopStartUTC, @AppendLoopEndUTC, @BundleID, @SpotLength, @Saturation )";

            /// <summary>
            /// Maps one result row by column name, so it depends on SelectSql naming every column
            /// listed here.
            /// </summary>
            internal static readonly Func<IDataRecord, EmergencyMessageDataObject> Read = (record) => new EmergencyMessageDataObject {
                EmergencyMessageID = record.GetValue<Guid>( "EmergencyMessageID" ),
                ZoneID = record.GetValue<Guid>( "ZoneID" ),
                OverrideLoop = record.GetValue<bool>( "OverrideLoop" ),
                OverrideLoopStartUTC = record.GetValue<long>("OverrideLoopStartUTC"),
                OverrideLoopEndUTC = record.GetValue<long>("OverrideLoopEndUTC"),
                AppendLoop = record.GetValue<bool>("AppendLoop"),
                AppendLoopStartUTC = record.GetValue<long>("AppendLoopStartUTC"),
                AppendLoopEndUTC = record.GetValue<long>("AppendLoopEndUTC"),
                BundleID = record.GetValue<Guid>( "BundleID" ),
                SpotLength = record.GetValue<int>( "SpotLength" ),
                Saturation = record.GetValue<float>("Saturation")
            };

            /// <summary>
            /// Creates the eleven typed parameters without values; the instance argument is not
            /// read, so the same shape can be produced before any row is filled.
            /// </summary>
            public static readonly Func<EmergencyMessageDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                ( instance, dalc ) => new List<IDbDataParameter> {
                    dalc.CreateInParameter( "@EmergencyMessageID", DbType.Guid ),
                    dalc.CreateInParameter( "@ZoneID", DbType.Guid ),
                    dalc.CreateInParameter( "@OverrideLoop", DbType.Boolean ),
                    dalc.CreateInParameter( "@OverrideLoopStartUTC", DbType.Int64 ),
                    dalc.CreateInParameter( "@OverrideLoopEndUTC", DbType.Int64 ),
                    dalc.CreateInParameter( "@AppendLoop", DbType.Boolean ),
                    dalc.CreateInParameter( "@AppendLoopStartUTC", DbType.Int64 ),
                    dalc.CreateInParameter( "@AppendLoopEndUTC", DbType.Int64 ),
                    dalc.CreateInParameter( "@BundleID", DbType.Guid ),
                    dalc.CreateInParameter( "@SpotLength", DbType.Int32 ),
                    dalc.CreateInParameter( "@Saturation", DbType.Double )
                };

            /// <summary>
            /// Assigns one object's values into the parameter list by name lookup. First throws if
            /// a name is missing, so a parameter renamed in GenerateParameters or UpdateSql without
            /// updating this filler fails at save time rather than writing a wrong column.
            /// </summary>
            public static readonly Action<EmergencyMessageDataObject, IList<IDbDataParameter>> FillParameters =
                ( instance, parameters ) => {
                    parameters.First( p => p.ParameterName == "@EmergencyMessageID" ).Value = instance.EmergencyMessageID;
                    parameters.First( p => p.ParameterName == "@ZoneID" ).Value = instance.ZoneID;
                    parameters.First( p => p.ParameterName == "@OverrideLoop" ).Value = instance.OverrideLoop;
                    parameters.First(p => p.ParameterName == "@OverrideLoopStartUTC").Value = instance.OverrideLoopStartUTC;
                    parameters.First(p => p.ParameterName == "@OverrideLoopEndUTC").Value = instance.OverrideLoopEndUTC;
                    parameters.First(p => p.ParameterName == "@AppendLoop").Value = instance.AppendLoop;
                    parameters.First(p => p.ParameterName == "@AppendLoopStartUTC").Value = instance.AppendLoopStartUTC;
                    parameters.First(p => p.ParameterName == "@AppendLoopEndUTC").Value = instance.AppendLoopEndUTC;
                    parameters.First( p => p.ParameterName == "@BundleID" ).Value = instance.BundleID;
                    parameters.First( p => p.ParameterName == "@SpotLength" ).Value = instance.SpotLength;
                    // Saturation is stored from a float into a parameter created as DbType.Double.
                    parameters.First(p => p.ParameterName == "@Saturation").Value = instance.Saturation;
                };
        }
    }
}

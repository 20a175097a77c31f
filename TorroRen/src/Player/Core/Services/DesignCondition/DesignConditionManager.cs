/*
 * Stores and reads design-condition rows in the CoreDesignCondition table. The instance Save
 * replaces every unlocked row inside a transaction it opens itself. The static Save writes rows
 * marked Locked, with a provider key, into a transaction owned by the caller. Load maps each
 * stored row to a playlist DesignCondition model. A nested data object holds the column set, the
 * SQL texts and the delegates that create and fill command parameters, so both Save paths run the
 * same insert-or-replace statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;

namespace Player.Core.Services.DesignCondition
{
    public class DesignConditionManager
    {
        /// <summary>
        /// Serializes calls to the instance Save on one manager, so two saves on the same instance
        /// cannot interleave their delete and insert steps. The static Save takes no lock.
        /// </summary>
        protected readonly object SyncRoot = new object();

        /// <summary>
        /// Replaces the unlocked contents of the table with the given list. Rows written here carry
        /// Locked false and a NULL LockedBy, so the next call deletes them again. Locked rows from
        /// the static Save survive. An empty list leaves only those locked rows.
        /// </summary>
        internal void Save( List<TorroRen.Common.DesignCondition> designConditions )
        {
            lock ( SyncRoot )
            {
                using ( var dalc = ServiceManager.DatabaseService.CreateDalc() )
                {
                    // Declared outside the try so the catch block can pass it to
                    // RollbackTransaction.
                    System.Data.IDbTransaction txn = null;

                    try
                    {
                        var sw = new System.Diagnostics.Stopwatch();

                        sw.Start();

                        txn = dalc.StartTransaction();

                        // Removes only rows whose Locked column is false, which keeps rows stamped
                        // by the static Save.
                        dalc.Execute( @"delete from CoreDesignCondition where Locked = @Locked",
                                      new System.Collections.Generic.List<System.Data.IDbDataParameter>
                                      {
                                          dalc.CreateInParameter( "@Locked", System.Data.DbType.Boolean, false ),
                                      } );

                        // With an empty list the update is skipped, but the delete still runs and
                        // is committed.
                        if ( designConditions.Any() )
                        {
                            // Each condition becomes a data object from the parameterless
                            // constructor, so Locked is false and FillParameters writes DBNull for
                            // LockedBy.
                            dalc.Update( txn, DesignConditionDataObject.UpdateSql,
                                         designConditions.Select( dc => new DesignConditionDataObject
                                         {
                                             DesignConditionID = dc.DesignConditionID,
                                             DesignID = dc.DesignID,
                                             Link = dc.Link,
                                             Properties = dc.Properties,
                                             DesignConditionOperatorID = dc.DesignConditionOperatorID,
                                             Value = dc.Value,
                                             DynamicContentTypeID = dc.DynamicContentTypeID,
                                             IsLogicalOperatorAnd = dc.IsLogicalOperatorAnd,
                                         } ),
                                         DesignConditionDataObject.GenerateParameters,
                                         DesignConditionDataObject.FillParameters );
                        }

                        dalc.CommitTransaction( txn );

                        sw.Stop();

                        _logger.DebugFormat( "Saved zone loop spots in [{0}]ms.", sw.ElapsedMilliseconds );

                        sw.Reset();
                    }
                    catch
                    {
                        // Any failure in the delete, update or commit rolls back, then rethrows
                        // with a bare throw so the original stack trace is kept.
                        dalc.RollbackTransaction( txn );
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Writes conditions through a connection and transaction owned by the caller, who must
        /// commit or roll back. Every row is stamped Locked true with providerKey as LockedBy.
        /// Nothing is deleted first, so the insert-or-replace either adds rows or replaces
        /// conflicting ones. An empty list returns before the database is touched.
        /// </summary>
        internal static void Save( IDalc dalc,
                                   System.Data.IDbTransaction txn,
                                   System.Collections.Generic.IList<TorroRen.Playlist.Models.DesignCondition> designConditions,
                                   System.Guid providerKey )
        {
            if ( designConditions.Any() == false )
            {
                return;
            }

            dalc.Update( txn, DesignConditionDataObject.UpdateSql,
                         designConditions.Select( dc => new DesignConditionDataObject( providerKey )
                         {
                             DesignConditionID = dc.DesignConditionID,
                             DesignID = dc.DesignID,
                             Link = dc.Link,
                             Properties = dc.Properties,
                             DesignConditionOperatorID = dc.DesignConditionOperatorID,
                             Value = dc.Value,
                             DynamicContentTypeID = dc.DynamicContentTypeID,
                             IsLogicalOperatorAnd = dc.IsLogicalOperatorAnd,
                         } ),
                         DesignConditionDataObject.GenerateParameters,
                         DesignConditionDataObject.FillParameters );
        }

        /// <summary>
        /// The logger is named after the declaring type, which reflection finds when the type is
        /// initialized.
        /// </summary>
        static readonly ILogger _logger = LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod()
                                                                                .DeclaringType );

        /// <summary>
        /// Projects every row read by SelectSql into a playlist DesignCondition and exposes it as
        /// IDesignCondition. The select and cast run as the result is enumerated. Read does not
        /// take Locked or LockedBy, so the models carry no lock information.
        /// </summary>
        internal static readonly Func< IDalc, IEnumerable< IDesignCondition > > Load = dalc => ( from dc in dalc.Query( DesignConditionDataObject.SelectSql, DesignConditionDataObject.Read )
                                                                                               select new TorroRen.Playlist.Models.DesignCondition
                                                                                               {
                                                                                                   DesignConditionID = dc.DesignConditionID,
                                                                                                   DesignConditionOperatorID = dc.DesignConditionOperatorID,
                                                                                                   DesignID = dc.DesignID,
                                                                                                   DynamicContentTypeID = dc.DynamicContentTypeID,
                                                                                                   Link = dc.Link,
                                                                                                   Properties = dc.Properties,
                                                                                                   Value = dc.Value,
                                                                                                   IsLogicalOperatorAnd = dc.IsLogicalOperatorAnd
                                                                                               } ).Cast< IDesignCondition >();

        /// <summary>
        /// One CoreDesignCondition row, used both to bind insert parameters and to receive query
        /// results.
        /// </summary>
        class DesignConditionDataObject : BaseDataObject
        {
            internal Guid DesignConditionID { get; set; }

            internal Guid DesignID { get; set; }

            internal string Link { get; set; }

            internal string Properties { get; set; }

            internal Guid DesignConditionOperatorID { get; set; }

            internal string Value { get; set; }

            internal Guid DynamicContentTypeID { get; set; }

            internal bool IsLogicalOperatorAnd { get; set; }

            public const string TableName = "CoreDesignCondition";

            /// <summary>
            /// Get-only auto-property, assignable only in a constructor. It is false for objects
            /// from the parameterless constructor and from Read.
            /// </summary>
            bool Locked { get; }

            Guid LockedBy { get; }

            /// <summary>
            /// Used by Read and the instance Save; these objects leave Locked false and LockedBy
            /// empty.
            /// </summary>
            public DesignConditionDataObject()
            {
            }

            /// <summary>
            /// Used by the static Save to mark a row as held by the given provider key.
            /// </summary>
            public DesignConditionDataObject( Guid providerKey )
            {
                Locked = true;
                LockedBy = providerKey;
            }

            internal static readonly string SelectSql = "select DesignConditionID, DesignID, Link, Properties, DesignConditionOperatorID, Value, DynamicContentTypeID, IsLogicalOperatorAnd, Locked, LockedBy from CoreDesignCondition";

            /// <summary>
            /// SQLite insert-or-replace: when a new row conflicts with an existing one on a unique
            /// or primary key constraint, the old row is removed and the new one inserted, instead
            /// of the statement failing.
            /// </summary>
            internal static readonly string UpdateSql = @"insert or replace into CoreDesignCondition (
                                                           DesignConditionID, DesignID, Link, Properties, DesignConditionOperatorID, Value, DynamicContentTypeID, IsLogicalOperatorAnd, Locked, LockedBy ) values (
                                                           @DesignConditionID, @DesignID, @Link, @Properties, @DesignConditionOperatorID, @Value, @DynamicContentTypeID, @IsLogicalOperatorAnd, @Locked, @LockedBy )";

            /// <summary>
            /// Reads columns by name; a renamed column in SelectSql would have to be renamed here
            /// as well.
            /// </summary>
            internal static readonly Func< System.Data.IDataRecord, DesignConditionDataObject > Read = record => new DesignConditionDataObject
            {
                DesignConditionID = record.GetValue<Guid>( "DesignConditionID" ),
                DesignID = record.GetValue<Guid>( "DesignID" ),
                Link = record.GetValue<string>( "Link" ),
                Properties = record.GetValue<string>( "Properties" ),
                DesignConditionOperatorID = record.GetValue<Guid>( "DesignConditionOperatorID" ),
                Value = record.GetValue<string>( "Value" ),
                DynamicContentTypeID = record.GetValue<Guid>( "DynamicContentTypeID" ),
                IsLogicalOperatorAnd = record.GetValue<bool>( "IsLogicalOperatorAnd" )
            };

            /// <summary>
            /// Creates the ten parameters with names and types but no values; the instance argument
            /// is not used. Each name must match a placeholder in UpdateSql and a lookup in
            /// FillParameters.
            /// </summary>
            public static readonly Func< DesignConditionDataObject, IDalc, IEnumerable< System.Data.IDbDataParameter > > GenerateParameters = ( instance, dalc ) => new List< System.Data.IDbDataParameter >
            {
                dalc.CreateInParameter( "@DesignConditionID", System.Data.DbType.Guid ),
                dalc.CreateInParameter( "@DesignID", System.Data.DbType.Guid ),
                dalc.CreateInParameter( "@Link", System.Data.DbType.String ),
                dalc.CreateInParameter( "@Properties", System.Data.DbType.String ),
                dalc.CreateInParameter( "@DesignConditionOperatorID", System.Data.DbType.Guid ),
                dalc.CreateInParameter( "@Value", System.Data.DbType.String ),
                dalc.CreateInParameter( "@DynamicContentTypeID", System.Data.DbType.Guid ),
                dalc.CreateInParameter( "@IsLogicalOperatorAnd", System.Data.DbType.Boolean ),
                dalc.CreateInParameter( "@Locked", System.Data.DbType.Boolean ),
                dalc.CreateInParameter( "@LockedBy", System.Data.DbType.Guid )
            };

            /// <summary>
            /// Sets each value by finding its parameter by name. First throws
            /// InvalidOperationException if GenerateParameters did not create that name, so the two
            /// lists must stay in step.
            /// </summary>
            public static readonly Action< DesignConditionDataObject, IList< System.Data.IDbDataParameter > > FillParameters = ( instance, parameters ) =>
                                                                                                                               {
                                                                                                                                   parameters.First( p => p.ParameterName == "@DesignConditionID" ).Value = instance.DesignConditionID;
                                                                                                                                   parameters.First( p => p.ParameterName == "@DesignID" ).Value = instance.DesignID;
                                                                                                                                   parameters.First( p => p.ParameterName == "@Link" ).Value = instance.Link;
                                                                                                                                   parameters.First( p => p.ParameterName == "@Properties" ).Value = instance.Properties;
                                                                                                                                   parameters.First( p => p.ParameterName == "@DesignConditionOperatorID" ).Value = instance.DesignConditionOperatorID;
                                                                                                                                   parameters.First( p => p.ParameterName == "@Value" ).Value = instance.Value;
                                                                                                                                   parameters.First( p => p.ParameterName == "@DynamicContentTypeID" ).Value = instance.DynamicContentTypeID;
                                                                                                                                   parameters.First( p => p.ParameterName == "@IsLogicalOperatorAnd" ).Value = instance.IsLogicalOperatorAnd;
                                                                                                                                   parameters.First( p => p.ParameterName == "@Locked" ).Value = instance.Locked;
                                                                                                                                   // The cast to object is needed because Guid and
                                                                                                                                   // DBNull share no common type for the conditional.
                                                                                                                                   // LockedBy is NULL for unlocked rows and the
                                                                                                                                   // provider key for locked ones.
                                                                                                                                   parameters.First( p => p.ParameterName == "@LockedBy" ).Value = instance.Locked ? (object)instance.LockedBy : DBNull.Value;
                                                                                                                               };
        }
    }
}

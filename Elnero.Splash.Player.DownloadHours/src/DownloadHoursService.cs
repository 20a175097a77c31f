/*
 * Keeps a local copy of the download windows the server sends and answers whether downloading is
 * allowed now. GetRequest sends an empty DownloadHoursRequest, and OnResponse unpacks the reply
 * and replaces the whole stored set in one transaction. CanDownload reads the stored set back and
 * allows downloads when it is empty or when the current local time falls in any window. Initialise
 * creates the table that loading and saving both use, so it must run before them. One mutex
 * serialises all table access through the shared dalc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Agatha.Common;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Shared.Attributes;
using Elnero.Playback.Shared.Extensions;
using Elnero.Playback.Shared.Helpers;
using Elnero.Splash.Player.Extension;
using Mono.Addins;
using TorroRen.Common;
using TorroRen.ServiceStack;

namespace Elnero.Splash.Player.DownloadHours
{
  [RequestResponseProviderKey("2735EC30-E976-486D-AA9C-41453E19A582")]
  [Extension("/TorroRen/ServiceManager/Service")]
  public class DownloadHoursService : BaseExtensionService, IExtensionService, IRequestResponseService
  {
    public string ServiceName { get { return "Elnero.Splash.Player.Downloadhours.DownloadHoursService"; } }

    /// <summary>
    /// Shared by LoadDownloadTimes and SaveDownloadTimes so a read never overlaps a
    /// delete-and-insert on the same dalc.
    /// </summary>
    private readonly object mutex = new object();

    /// <summary>
    /// One table row in memory, with the SQL and parameter helpers that map it to and from the
    /// database.
    /// </summary>
    private class DownloadTimeDataObject
    {
      internal Guid   DownloadTimeID { get; set; }
      internal int     StartTimeS    { get; set; }
      internal int     DurationS     { get; set; }
      internal int?    DaysOfWeek    { get; set; }

      /// <summary>
      /// Built from downloadTimesTableName when these statics are first initialised, so they keep
      /// whatever name that field holds at that moment.
      /// </summary>
      internal static readonly string SelectSql = "select DownloadTimeID, StartTimeS, DurationS, DaysOfWeek from " + downloadTimesTableName;
      /// <summary>
      /// Rows are keyed on DownloadTimeID, so a duplicate ID in one batch leaves only the last row
      /// with that ID.
      /// </summary>
      internal static readonly string UpdateSql = "insert or replace into " + downloadTimesTableName + @" (
                                                                    DownloadTimeID, StartTimeS, DurationS, DaysOfWeek ) values (
                                                                    @DownloadTimeID, @StartTimeS, @DurationS, @DaysOfWeek )";

      internal static readonly Func<IDataRecord, DownloadTimeDataObject> Read = record => new DownloadTimeDataObject
      {
        DownloadTimeID = record.GetValue<Guid>("DownloadTimeID" ),
        StartTimeS     = record.GetValue<int>("StartTimeS"      ),
        DurationS      = record.GetValue<int>("DurationS"       ),
        DaysOfWeek     = record.GetValue<int?>("DaysOfWeek"     )
      };

      /// <summary>
      /// Creates the four named input parameters without values. FillParameters then sets them from
      /// an instance by matching parameter names.
      /// </summary>
      public static readonly Func<DownloadTimeDataObject, IDalc, IList<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>
      {
        dalc.CreateInParameter( "@DownloadTimeID", DbType.Guid  ),
        dalc.CreateInParameter( "@StartTimeS",    DbType.Int32 ),
        dalc.CreateInParameter( "@DurationS",     DbType.Int32 ),
        dalc.CreateInParameter( "@DaysOfWeek",    DbType.Int32 )
      };

      public static readonly Action<DownloadTimeDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
      {
        parameters.First( p => p.ParameterName == "@DownloadTimeID" ).Value = instance.DownloadTimeID;
        parameters.First( p => p.ParameterName == "@StartTimeS"    ).Value = instance.StartTimeS;
        parameters.First( p => p.ParameterName == "@DurationS"     ).Value = instance.DurationS;
        parameters.First( p => p.ParameterName == "@DaysOfWeek"    ).Value = instance.DaysOfWeek;
      };
    }

    /// <summary>
    /// Static but assigned in the instance constructor. Every instance derives the same value from
    /// the constant ServiceName.
    /// </summary>
    private static string downloadTimesTableName;

    private readonly IDalc dalc;

    public DownloadHoursService()
    {
      // For example, Elnero.Splash.Player.Downloadhours.DownloadHoursService becomes
      // Elnero_Splash_Player_Downloadhours_DownloadHoursService_DownloadTimes.
      downloadTimesTableName = ServiceName.Replace( '.', '_' ) + "_DownloadTimes";

      dalc = ServiceManager.DatabaseService.CreateDalc();
    }

    public void Initialise()
    {
      var schemaMigration = new SchemaMigration( ServiceName );

      // Migration step 0 creates the table. DaysOfWeek is the only nullable column, and
      // DownloadTimeID is the key.
      schemaMigration.Commands.Add( 0, $@"
                create table {downloadTimesTableName} (
                    DownloadTimeID  guid not null,
                    StartTimeS      int not null,
                    DurationS       int not null,
                    DaysOfWeek      int null,
                    primary key ( DownloadTimeID )
                )" );

      SchemaMigrator.Migrate( dalc, schemaMigration );
    }

    public void Dispose()
    {}

    public bool CanDownload()
    {
      var downloadTimes = LoadDownloadTimes();
      // An empty table means no restriction, so downloads are allowed even before any server
      // response has been saved.
      if ( !downloadTimes.Any() ) return true;

      var now = DateTime.Now;

      // A null DaysOfWeek is passed as a day mask of 0. How that mask and the window bounds are
      // matched is decided by IsInTimeRange.
      return downloadTimes.Any( dt => DateTimeHelper.IsInTimeRange( now,
        (DaysOfTheWeek)(dt.DaysOfWeek ?? 0), dt.StartTimeS, dt.DurationS ) );
    }

    public Request GetRequest()
    {
      return CreateRequest( new DownloadHoursRequest() );
    }

    public void OnResponse( Response response )
    {
      var downloadHoursResponse = UnpackResponse<DownloadHoursResponse>( response );

      var downloadTimes = new List<DownloadTime>();
      // A null or empty list leaves downloadTimes empty, so saving clears every stored window.
      if ( downloadHoursResponse.DownloadTimes != null && downloadHoursResponse.DownloadTimes.Any() )
      {
        downloadTimes = downloadHoursResponse.DownloadTimes.Select( dt => dt ).ToList();
      }

      SaveDownloadTimes( downloadTimes );
    }

    private IList<DownloadTime> LoadDownloadTimes()
    {
      lock( mutex )
      {
        return dalc.Query( DownloadTimeDataObject.SelectSql, DownloadTimeDataObject.Read )
          .Select( dt => new DownloadTime
            {
              DownloadTimeID = dt.DownloadTimeID,
              StartTimeS     = dt.StartTimeS,
              DurationS      = dt.DurationS,
              DaysOfWeek     = dt.DaysOfWeek
            } ).ToList();
      }
    }

    private void SaveDownloadTimes( IList<DownloadTime> downloadTimes )
    {
      lock( mutex )
      {
        IDbTransaction transaction = null;
        try
        {
          transaction = dalc.StartTransaction();
          // All rows are deleted before the new set is inserted in the same transaction, so on
          // commit the table matches the latest response exactly.
          dalc.Execute( transaction, "delete from " + downloadTimesTableName );

          if ( downloadTimes.Any() )
          {
            dalc.Update(
              transaction,
              DownloadTimeDataObject.UpdateSql,
              downloadTimes.Select( dt => new DownloadTimeDataObject
              {
                DownloadTimeID = dt.DownloadTimeID,
                StartTimeS     = dt.StartTimeS,
                DurationS      = dt.DurationS,
                DaysOfWeek     = dt.DaysOfWeek
              } ),
              DownloadTimeDataObject.GenerateParameters,
              DownloadTimeDataObject.FillParameters );
          }

          dalc.CommitTransaction( transaction );
        }
        catch
        {
          // Rolling back keeps the earlier rows, and the original exception is then passed to the
          // caller.
          dalc.RollbackTransaction( transaction );
          throw;
        }
      }
    }
  }
}

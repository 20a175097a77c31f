// Kept out of the build (<Compile Remove> in TorroRen.csproj): the copy of PlaylistManager.DesignDataObject that
// PlaylistManager.cs held, written for another database (UTC_TIMESTAMP, a CoreDevices join, DataAccessLayer and
// ClientSideParameters APIs that exist nowhere). The built copy is the one in PlaylistManager.DesignDataObject.cs (SQLite).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Shared.Exceptions;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;
using Elnero.Playback.Client.Shared.ForwardAndStore;
using TorroRen.ClientSideParameters;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using TorroRen.ServiceStack;
using Player.Core.Services.DesignCondition;
using Player.Core.Services.DesignScheduleItem;
using Player.Core.Services.DynamicContent;
using ServiceManager = TorroRen.ServiceStack.ServiceManager;
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Shared.Helpers;
using Newtonsoft.Json;
using Elnero.Playback.LoopGenerator.Enumerations;

namespace TorroRen.Playlist
{
  public partial class PlaylistManager
  {
  #region DataObjects

  protected partial class DesignDataObject : BaseDataObject
  {
    /// <summary>
    /// Maps column names to ints for GetOrdinalCached, which every assignment in Read calls with
    /// one Columns entry and this dictionary. Being static, one dictionary lives for the process
    /// and is shared by every Read call, so its keys are only ever the Columns names used there.
    /// </summary>
    private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
    /// <summary>
    /// Read and both parameter builders refer to these by index, so entries must not be reordered
    /// or inserted in the middle. Width and Height are aliases produced by SelectSql, not
    /// CoreDesigns columns, and are never written back.
    /// </summary>
    private static readonly string[] Columns =
      {
        "DesignID", "BundleID", "BundleOrder", "URN", "DurationMs", "Checksum", "Locked", "LockedBy", "TriggeredByBundleID"
        ,"PlayToEnd", "Volume", "Stretch", "Width", "Height", "EnableExternalAdditionalFiles", "ExternalAdditionalFilesFolderName"
        ,"ExternalAdditionalFilesFTPServer", "ExternalAdditionalFilesFTPUsername", "ExternalAdditionalFilesFTPPassword"
        ,"ExternalAdditionalFilesFTPDirectory", "PlayExternalFileAsDesign", "ExternalAdditionalFilesExpirationDelayInMin"
        ,"ExternalAdditionalFilesRefreshRateInMin", "ExternalAdditionalFileAsDesignNamePattern", "ExternalAdditionalFilesProtocol"
        ,"MediaType","DisableTransitions", "ValidFromUtc", "ValidUntilUtc", "Saturation", "DownloadPriority", "IsPriority", "DesignGroup", "DoNotPlay"
        ,"ContentTypeID", "ProgrammaticModeID", "ProgrammaticUrl", "SkipSpotIfEmptyVast", "ForceFullScreen", "Attributes", "MustRespectAspectRatio"
      };
    /// <summary>
    /// Used only by the two write statements, while SelectSql names the table through
    /// DataAccessLayer.CoreDesigns, so both must refer to the same table for saved rows to be read
    /// back. Static field initializers run in the order written, which is why Columns sits above
    /// UpdatePreservingLocksSql: that statement calls Columns.Skip while it is being built, and
    /// with Columns declared below it the array would still be null at that point and the type
    /// initializer would throw.
    /// </summary>
    private const string TableName = "CoreDesigns";

    /// <summary>
    /// SettingName belongs to the LEFT JOINed settings view but is tested in WHERE. So a design
    /// with no resolution-width setting row has NULL there and is dropped, as with an inner join.
    /// The validity window is also applied here: a design is returned only while ValidFromUtc &lt;=
    /// now &lt; ValidUntilUtc in UTC, and a NULL in either column fails the comparison, so that
    /// design never appears. IFNULL turns an unmatched device into 0 because Read uses plain
    /// GetInt32 for Width and Height.
    /// </summary>
    public static string SelectSql = string.Concat(
      "SELECT ",
      "  ", DataAccessLayer.CoreDesigns, ".*, ",
      "  IFNULL(", DataAccessLayer.CoreDevices, ".", ClientSideParametersConstants.ResolutionWidthKey, ", 0) AS Width, ",
      "  IFNULL(", DataAccessLayer.CoreDevices, ".", ClientSideParametersConstants.ResolutionHeightKey, ", 0) AS Height ",
      "FROM ",
      "  ", DataAccessLayer.CoreDesigns, " ",
      "  LEFT JOIN ", DataAccessLayer.GenericViewUntypedSettings, " ON ",
      "    (", DataAccessLayer.CoreDesigns, ".", nameof(DesignID), " = ", DataAccessLayer.GenericViewUntypedSettings, ".ID AND ",
      "    ", DataAccessLayer.GenericViewUntypedSettings, ".Kind = 'CoreDesigns') ",
      "  LEFT JOIN ", DataAccessLayer.CoreDevices, " ON ",
      "    (", DataAccessLayer.GenericViewUntypedSettings, ".ScopedID = ", DataAccessLayer.CoreDevices, ".DeviceID AND ",
      "    (", DataAccessLayer.GenericViewUntypedSettings, ".Scope = 'Device' OR ",
      "     ", DataAccessLayer.GenericViewUntypedSettings, ".Scope = 'Screen')) ",
      "WHERE ",
      "  (", DataAccessLayer.GenericViewUntypedSettings, ".SettingName = '", ClientSideParametersConstants.ResolutionWidthKey, "' AND ",
      "   ", DataAccessLayer.CoreDesigns, ".", nameof(ValidFromUtc), " <= UTC_TIMESTAMP() AND ",
      "   ", DataAccessLayer.CoreDesigns, ".", nameof(ValidUntilUtc), " > UTC_TIMESTAMP()) ",
      "ORDER BY ",
      " ", nameof(BundleID)
      );
    /// <summary>
    /// Lists every CoreDesigns column except Width and Height. Pairs with GenerateParameters and
    /// FillParameters, whose @ names it uses.
    /// </summary>
    public static string UpdateSql = string.Concat(
      "REPLACE INTO ", DesignDataObject.TableName, " (",
      nameof(DesignID), ", ",
      nameof(BundleID), ", ",
      nameof(BundleOrder), ", ",
      nameof(URN), ", ",
      nameof(DurationMs), ", ",
      nameof(Checksum), ", ",
      nameof(Locked), ", ",
      nameof(LockedBy), ", ",
      nameof(TriggeredByBundleID), ", ",
      nameof(PlayToEnd), ", ",
      nameof(Volume), ", ",
      nameof(Stretch), ", ",
      nameof(EnableExternalAdditionalFiles), ", ",
      nameof(ExternalAdditionalFilesFolderName), ", ",
      nameof(ExternalAdditionalFilesFTPServer), ", ",
      nameof(ExternalAdditionalFilesFTPUsername), ", ",
      nameof(ExternalAdditionalFilesFTPPassword), ", ",
      nameof(ExternalAdditionalFilesFTPDirectory), ", ",
      nameof(PlayExternalFileAsDesign), ", ",
      nameof(ExternalAdditionalFilesExpirationDelayInMin), ", ",
      nameof(ExternalAdditionalFilesRefreshRateInMin), ", ",
      nameof(ExternalAdditionalFileAsDesignNamePattern), ", ",
      nameof(ExternalAdditionalFilesProtocol), ", ",
      nameof(MediaType), ", ",
      nameof(DisableTransitions), ", ",
      nameof(ValidFromUtc), ", ",
      nameof(ValidUntilUtc), ", ",
      nameof(Saturation), ", ",
      nameof(DownloadPriority), ", ",
      nameof(IsPriority), ", ",
      nameof(DesignGroup), ", ",
      nameof(DoNotPlay), ", ",
      nameof(ContentTypeID), ", ",
      nameof(ProgrammaticModeID), ", ",
      nameof(ProgrammaticUrl), ", ",
      nameof(SkipSpotIfEmptyVast), ", ",
      nameof(ForceFullScreen), ", ",
      nameof(Attributes), ", ",
      nameof(MustRespectAspectRatio), ") ",
      "VALUES (",
      "@", nameof(DesignID), ", ",
      "@", nameof(BundleID), ", ",
      "@", nameof(BundleOrder), ", ",
      "@", nameof(URN), ", ",
      "@", nameof(DurationMs), ", ",
      "@", nameof(Checksum), ", ",
      "@", nameof(Locked), ", ",
      "@", nameof(LockedBy), ", ",
      "@", nameof(TriggeredByBundleID), ", ",
      "@", nameof(PlayToEnd), ", ",
      "@", nameof(Volume), ", ",
      "@", nameof(Stretch), ", ",
      "@", nameof(EnableExternalAdditionalFiles), ", ",
      "@", nameof(ExternalAdditionalFilesFolderName), ", ",
      "@", nameof(ExternalAdditionalFilesFTPServer), ", ",
      "@", nameof(ExternalAdditionalFilesFTPUsername), ", ",
      "@", nameof(ExternalAdditionalFilesFTPPassword), ", ",
      "@", nameof(ExternalAdditionalFilesFTPDirectory), ", ",
      "@", nameof(PlayExternalFileAsDesign), ", ",
      "@", nameof(ExternalAdditionalFilesExpirationDelayInMin), ", ",
      "@", nameof(ExternalAdditionalFilesRefreshRateInMin), ", ",
      "@", nameof(ExternalAdditionalFileAsDesignNamePattern), ", ",
      "@", nameof(ExternalAdditionalFilesProtocol), ", ",
      "@", nameof(MediaType), ", ",
      "@", nameof(DisableTransitions), ", ",
      "@", nameof(ValidFromUtc), ", ",
      "@", nameof(ValidUntilUtc), ", ",
      "@", nameof(Saturation), ", ",
      "@", nameof(DownloadPriority), ", ",
      "@", nameof(IsPriority), ", ",
      "@", nameof(DesignGroup), ", ",
      "@", nameof(DoNotPlay), ", ",
      "@", nameof(ContentTypeID), ", ",
      "@", nameof(ProgrammaticModeID), ", ",
      "@", nameof(ProgrammaticUrl), ", ",
      "@", nameof(SkipSpotIfEmptyVast), ", ",
      "@", nameof(ForceFullScreen), ", ",
      "@", nameof(Attributes), ", ",
      "@", nameof(MustRespectAspectRatio), ")"
      );
    /// <summary>
    /// Same statement as UpdateSql, but Locked and LockedBy are left out of the column list and an
    /// existing row is updated in place rather than replaced, so it keeps its lock. Pairs only with
    /// GeneratePreservingLocksParameters and FillPreservingLocksParameters.
    /// </summary>
    public static string UpdatePreservingLocksSql = string.Concat(
     "INSERT INTO ", DesignDataObject.TableName, " (",
     nameof(DesignID), ", ",
     nameof(BundleID), ", ",
     nameof(BundleOrder), ", ",
     nameof(URN), ", ",
     nameof(DurationMs), ", ",
     nameof(Checksum), ", ",
     nameof(TriggeredByBundleID), ", ",
     nameof(PlayToEnd), ", ",
     nameof(Volume), ", ",
     nameof(Stretch), ", ",
     nameof(EnableExternalAdditionalFiles), ", ",
     nameof(ExternalAdditionalFilesFolderName), ", ",
     nameof(ExternalAdditionalFilesFTPServer), ", ",
     nameof(ExternalAdditionalFilesFTPUsername), ", ",
     nameof(ExternalAdditionalFilesFTPPassword), ", ",
     nameof(ExternalAdditionalFilesFTPDirectory), ", ",
     nameof(PlayExternalFileAsDesign), ", ",
     nameof(ExternalAdditionalFilesExpirationDelayInMin), ", ",
     nameof(ExternalAdditionalFilesRefreshRateInMin), ", ",
     nameof(ExternalAdditionalFileAsDesignNamePattern), ", ",
     nameof(ExternalAdditionalFilesProtocol), ", ",
     nameof(MediaType), ", ",
     nameof(DisableTransitions), ", ",
     nameof(ValidFromUtc), ", ",
     nameof(ValidUntilUtc), ", ",
     nameof(Saturation), ", ",
     nameof(DownloadPriority), ", ",
     nameof(IsPriority), ", ",
     nameof(DesignGroup), ", ",
     nameof(DoNotPlay), ", ",
     nameof(ContentTypeID), ", ",
     nameof(ProgrammaticModeID), ", ",
     nameof(ProgrammaticUrl), ", ",
     nameof(SkipSpotIfEmptyVast), ", ",
     nameof(ForceFullScreen), ", ",
     nameof(Attributes), ", ",
     nameof(MustRespectAspectRatio), ") ",
     "VALUES (",
     "@", nameof(DesignID), ", ",
     "@", nameof(BundleID), ", ",
     "@", nameof(BundleOrder), ", ",
     "@", nameof(URN), ", ",
     "@", nameof(DurationMs), ", ",
     "@", nameof(Checksum), ", ",
     "@", nameof(TriggeredByBundleID), ", ",
     "@", nameof(PlayToEnd), ", ",
     "@", nameof(Volume), ", ",
     "@", nameof(Stretch), ", ",
     "@", nameof(EnableExternalAdditionalFiles), ", ",
     "@", nameof(ExternalAdditionalFilesFolderName), ", ",
     "@", nameof(ExternalAdditionalFilesFTPServer), ", ",
     "@", nameof(ExternalAdditionalFilesFTPUsername), ", ",
     "@", nameof(ExternalAdditionalFilesFTPPassword), ", ",
     "@", nameof(ExternalAdditionalFilesFTPDirectory), ", ",
     "@", nameof(PlayExternalFileAsDesign), ", ",
     "@", nameof(ExternalAdditionalFilesExpirationDelayInMin), ", ",
     "@", nameof(ExternalAdditionalFilesRefreshRateInMin), ", ",
     "@", nameof(ExternalAdditionalFileAsDesignNamePattern), ", ",
     "@", nameof(ExternalAdditionalFilesProtocol), ", ",
     "@", nameof(MediaType), ", ",
     "@", nameof(DisableTransitions), ", ",
     "@", nameof(ValidFromUtc), ", ",
     "@", nameof(ValidUntilUtc), ", ",
     "@", nameof(Saturation), ", ",
     "@", nameof(DownloadPriority), ", ",
     "@", nameof(IsPriority), ", ",
     "@", nameof(DesignGroup), ", ",
     "@", nameof(DoNotPlay), ", ",
     "@", nameof(ContentTypeID), ", ",
     "@", nameof(ProgrammaticModeID), ", ",
     "@", nameof(ProgrammaticUrl), ", ",
     "@", nameof(SkipSpotIfEmptyVast), ", ",
     "@", nameof(ForceFullScreen), ", ",
     "@", nameof(Attributes), ", ",
     "@", nameof(MustRespectAspectRatio), ") ON DUPLICATE KEY UPDATE ",
     string.Join(", ", Columns.Skip(1).Except(new[] { "Locked", "LockedBy", "Width", "Height" }).Select(c => c + " = VALUES(" + c + ")"))
     );
    /// <summary>
    /// Maps one SelectSql row. Width and Height are never NULL here because of IFNULL. Nullable
    /// columns use the OrNull readers, and Attributes is parsed from JSON text into a dictionary.
    /// </summary>
    public static Func<IDataRecord, DesignDataObject> Read = record => new DesignDataObject
    {
      DesignID = record.GetGuid(record.GetOrdinalCached(Columns[0], SelectColumnCache)),
      BundleID = record.GetGuid(record.GetOrdinalCached(Columns[1], SelectColumnCache)),
      BundleOrder = record.GetInt32OrDefault(record.GetOrdinalCached(Columns[2], SelectColumnCache)),
      URN = record.GetStringOrDefault(record.GetOrdinalCached(Columns[3], SelectColumnCache)),
      DurationMs = record.GetInt32OrDefault(record.GetOrdinalCached(Columns[4], SelectColumnCache)),
      Checksum = record.GetStringOrDefault(record.GetOrdinalCached(Columns[5], SelectColumnCache)),
      Locked = record.GetBoolean(record.GetOrdinalCached(Columns[6], SelectColumnCache)),
      LockedBy = record.GetGuidOrDefault(record.GetOrdinalCached(Columns[7], SelectColumnCache)),
      TriggeredByBundleID = record.GetGuidOrNull(record.GetOrdinalCached(Columns[8], SelectColumnCache)),
      PlayToEnd = record.GetBoolean(record.GetOrdinalCached(Columns[9], SelectColumnCache)),
      Volume = record.GetInt32(record.GetOrdinalCached(Columns[10], SelectColumnCache)),
      Stretch = record.GetInt32(record.GetOrdinalCached(Columns[11], SelectColumnCache)),
      Width = record.GetInt32(record.GetOrdinalCached(Columns[12], SelectColumnCache)),
      Height = record.GetInt32(record.GetOrdinalCached(Columns[13], SelectColumnCache)),
      EnableExternalAdditionalFiles = record.GetBoolean(record.GetOrdinalCached(Columns[14], SelectColumnCache)),
      ExternalAdditionalFilesFolderName = record.GetStringOrDefault(record.GetOrdinalCached(Columns[15], SelectColumnCache)),
      ExternalAdditionalFilesFTPServer = record.GetStringOrDefault(record.GetOrdinalCached(Columns[16], SelectColumnCache)),
      ExternalAdditionalFilesFTPUsername = record.GetStringOrDefault(record.GetOrdinalCached(Columns[17], SelectColumnCache)),
      ExternalAdditionalFilesFTPPassword = record.GetStringOrDefault(record.GetOrdinalCached(Columns[18], SelectColumnCache)),
      ExternalAdditionalFilesFTPDirectory = record.GetStringOrDefault(record.GetOrdinalCached(Columns[19], SelectColumnCache)),
      PlayExternalFileAsDesign = record.GetBoolean(record.GetOrdinalCached(Columns[20], SelectColumnCache)),
      ExternalAdditionalFilesExpirationDelayInMin = record.GetInt32OrNull(record.GetOrdinalCached(Columns[21], SelectColumnCache)),
      ExternalAdditionalFilesRefreshRateInMin = record.GetInt32OrNull(record.GetOrdinalCached(Columns[22], SelectColumnCache)),
      ExternalAdditionalFileAsDesignNamePattern = record.GetStringOrDefault(record.GetOrdinalCached(Columns[23], SelectColumnCache)),
      ExternalAdditionalFilesProtocol = record.GetStringOrDefault(record.GetOrdinalCached(Columns[24], SelectColumnCache)),
      MediaType = record.GetInt32(record.GetOrdinalCached(Columns[25], SelectColumnCache)),
      DisableTransitions = record.GetBoolean(record.GetOrdinalCached(Columns[26], SelectColumnCache)),
      ValidFromUtc = record.GetDateTimeOrNull(record.GetOrdinalCached(Columns[27], SelectColumnCache)),
      ValidUntilUtc = record.GetDateTimeOrNull(record.GetOrdinalCached(Columns[28], SelectColumnCache)),
      Saturation = record.GetInt32(record.GetOrdinalCached(Columns[29], SelectColumnCache)),
      DownloadPriority = record.GetInt32(record.GetOrdinalCached(Columns[30], SelectColumnCache)),
      IsPriority = record.GetBoolean(record.GetOrdinalCached(Columns[31], SelectColumnCache)),
      DesignGroup = record.GetStringOrDefault(record.GetOrdinalCached(Columns[32], SelectColumnCache)),
      DoNotPlay = record.GetBoolean(record.GetOrdinalCached(Columns[33], SelectColumnCache)),
      ContentTypeID = record.GetGuidOrNull(record.GetOrdinalCached(Columns[34], SelectColumnCache)),
      ProgrammaticModeID = record.GetGuidOrNull(record.GetOrdinalCached(Columns[35], SelectColumnCache)),
      ProgrammaticUrl = record.GetStringOrDefault(record.GetOrdinalCached(Columns[36], SelectColumnCache)),
      SkipSpotIfEmptyVast = record.GetBoolean(record.GetOrdinalCached(Columns[37], SelectColumnCache)),
      ForceFullScreen = record.GetBoolean(record.GetOrdinalCached(Columns[38], SelectColumnCache)),
      Attributes = JsonConvert.DeserializeObject<Dictionary<string, string>>(record.GetStringOrDefault(record.GetOrdinalCached(Columns[39], SelectColumnCache))),
      MustRespectAspectRatio = record.GetBoolean(record.GetOrdinalCached(Columns[40], SelectColumnCache))
    };

    /// <summary>
    /// Builds the 39 parameters for UpdateSql, each named "@" plus its Columns entry. These names
    /// line up with UpdateSql's "@" + nameof(property) only while each Columns string equals its
    /// property name. Width and Height are left out because they come from the CoreDevices join in
    /// SelectSql, not from CoreDesigns. A null ContentTypeID is written as ContentType.Advertising.
    /// </summary>
    public static Func<DesignDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (ddo, dalc) => new[]
    {
      dalc.CreateParameter("@" + Columns[0], ddo.DesignID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[1], ddo.BundleID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[2], ddo.BundleOrder, DbType.Int32),
      dalc.CreateParameter("@" + Columns[3], ddo.URN, DbType.String),
      dalc.CreateParameter("@" + Columns[4], ddo.DurationMs, DbType.Int32),
      dalc.CreateParameter("@" + Columns[5], ddo.Checksum, DbType.String),
      dalc.CreateParameter("@" + Columns[6], ddo.Locked, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[7], ddo.LockedBy, DbType.Guid),
      dalc.CreateParameter("@" + Columns[8], ddo.TriggeredByBundleID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[9], ddo.PlayToEnd, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[10], ddo.Volume, DbType.Int32),
      dalc.CreateParameter("@" + Columns[11], ddo.Stretch, DbType.Int32),
      dalc.CreateParameter("@" + Columns[14], ddo.EnableExternalAdditionalFiles, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[15], ddo.ExternalAdditionalFilesFolderName, DbType.String),
      dalc.CreateParameter("@" + Columns[16], ddo.ExternalAdditionalFilesFTPServer, DbType.String),
      dalc.CreateParameter("@" + Columns[17], ddo.ExternalAdditionalFilesFTPUsername, DbType.String),
      dalc.CreateParameter("@" + Columns[18], ddo.ExternalAdditionalFilesFTPPassword, DbType.String),
      dalc.CreateParameter("@" + Columns[19], ddo.ExternalAdditionalFilesFTPDirectory, DbType.String),
      dalc.CreateParameter("@" + Columns[20], ddo.PlayExternalFileAsDesign, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[21], ddo.ExternalAdditionalFilesExpirationDelayInMin, DbType.Int32),
      dalc.CreateParameter("@" + Columns[22], ddo.ExternalAdditionalFilesRefreshRateInMin, DbType.Int32),
      dalc.CreateParameter("@" + Columns[23], ddo.ExternalAdditionalFileAsDesignNamePattern, DbType.String),
      dalc.CreateParameter("@" + Columns[24], ddo.ExternalAdditionalFilesProtocol, DbType.String),
      dalc.CreateParameter("@" + Columns[25], ddo.MediaType, DbType.Int32),
      dalc.CreateParameter("@" + Columns[26], ddo.DisableTransitions, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[27], ddo.ValidFromUtc, DbType.DateTime),
      dalc.CreateParameter("@" + Columns[28], ddo.ValidUntilUtc, DbType.DateTime),
      dalc.CreateParameter("@" + Columns[29], ddo.Saturation, DbType.Int32),
      dalc.CreateParameter("@" + Columns[30], ddo.DownloadPriority, DbType.Int32),
      dalc.CreateParameter("@" + Columns[31], ddo.IsPriority, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[32], ddo.DesignGroup, DbType.String),
      dalc.CreateParameter("@" + Columns[33], ddo.DoNotPlay, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[34], ddo.ContentTypeID??ContentType.Advertising, DbType.Guid),
      dalc.CreateParameter("@" + Columns[35], ddo.ProgrammaticModeID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[36], ddo.ProgrammaticUrl, DbType.String),
      dalc.CreateParameter("@" + Columns[37], ddo.SkipSpotIfEmptyVast, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[38],  ddo.ForceFullScreen, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[39],  JsonConvert.SerializeObject(ddo.Attributes), DbType.String),
      dalc.CreateParameter("@" + Columns[40],  ddo.MustRespectAspectRatio, DbType.Boolean),
    };
    /// <summary>
    /// Same as GenerateParameters without Locked and LockedBy, giving the 37 parameters named in
    /// UpdatePreservingLocksSql.
    /// </summary>
    public static Func<DesignDataObject, IDalc, IEnumerable<IDbDataParameter>> GeneratePreservingLocksParameters = (ddo, dalc) => new[]
    {
      dalc.CreateParameter("@" + Columns[0], ddo.DesignID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[1], ddo.BundleID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[2], ddo.BundleOrder, DbType.Int32),
      dalc.CreateParameter("@" + Columns[3], ddo.URN, DbType.String),
      dalc.CreateParameter("@" + Columns[4], ddo.DurationMs, DbType.Int32),
      dalc.CreateParameter("@" + Columns[5], ddo.Checksum, DbType.String),
      dalc.CreateParameter("@" + Columns[8], ddo.TriggeredByBundleID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[9], ddo.PlayToEnd, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[10], ddo.Volume, DbType.Int32),
      dalc.CreateParameter("@" + Columns[11], ddo.Stretch, DbType.Int32),
      dalc.CreateParameter("@" + Columns[14], ddo.EnableExternalAdditionalFiles, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[15], ddo.ExternalAdditionalFilesFolderName, DbType.String),
      dalc.CreateParameter("@" + Columns[16], ddo.ExternalAdditionalFilesFTPServer, DbType.String),
      dalc.CreateParameter("@" + Columns[17], ddo.ExternalAdditionalFilesFTPUsername, DbType.String),
      dalc.CreateParameter("@" + Columns[18], ddo.ExternalAdditionalFilesFTPPassword, DbType.String),
      dalc.CreateParameter("@" + Columns[19], ddo.ExternalAdditionalFilesFTPDirectory, DbType.String),
      dalc.CreateParameter("@" + Columns[20], ddo.PlayExternalFileAsDesign, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[21], ddo.ExternalAdditionalFilesExpirationDelayInMin, DbType.Int32),
      dalc.CreateParameter("@" + Columns[22], ddo.ExternalAdditionalFilesRefreshRateInMin, DbType.Int32),
      dalc.CreateParameter("@" + Columns[23], ddo.ExternalAdditionalFileAsDesignNamePattern, DbType.String),
      dalc.CreateParameter("@" + Columns[24], ddo.ExternalAdditionalFilesProtocol, DbType.String),
      dalc.CreateParameter("@" + Columns[25], ddo.MediaType, DbType.Int32),
      dalc.CreateParameter("@" + Columns[26], ddo.DisableTransitions, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[27], ddo.ValidFromUtc, DbType.DateTime),
      dalc.CreateParameter("@" + Columns[28], ddo.ValidUntilUtc, DbType.DateTime),
      dalc.CreateParameter("@" + Columns[29], ddo.Saturation, DbType.Int32),
      dalc.CreateParameter("@" + Columns[30], ddo.DownloadPriority, DbType.Int32),
      dalc.CreateParameter("@" + Columns[31], ddo.IsPriority, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[32], ddo.DesignGroup, DbType.String),
      dalc.CreateParameter("@" + Columns[33], ddo.DoNotPlay, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[34], ddo.ContentTypeID??ContentType.Advertising, DbType.Guid),
      dalc.CreateParameter("@" + Columns[35], ddo.ProgrammaticModeID, DbType.Guid),
      dalc.CreateParameter("@" + Columns[36], ddo.ProgrammaticUrl, DbType.String),
      dalc.CreateParameter("@" + Columns[37], ddo.SkipSpotIfEmptyVast, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[38],  ddo.ForceFullScreen, DbType.Boolean),
      dalc.CreateParameter("@" + Columns[39],  JsonConvert.SerializeObject(ddo.Attributes), DbType.String),
      dalc.CreateParameter("@" + Columns[40],  ddo.MustRespectAspectRatio, DbType.Boolean),
    };
    /// <summary>
    /// Values are assigned by position, so each index must match the slot GenerateParameters
    /// created. GenerateParameters skips Columns[12] and Columns[13] (Width, Height), so from index
    /// 12 on the slot is the column index minus two. For example, parameters[12] is
    /// EnableExternalAdditionalFiles (Columns[14]) and parameters[38] is MustRespectAspectRatio
    /// (Columns[40]), 39 slots in all. Adding, removing or reordering a column means changing this
    /// lambda, GenerateParameters and UpdateSql together.
    /// </summary>
    public static Action<DesignDataObject, IList<IDbDataParameter>> FillParameters = (ddo, parameters) =>
    {
      // Only Value is set on each slot, and the names and DbTypes stay as GenerateParameters
      // created them, so one list built once can be refilled design after design. The list passed
      // in has to be the one GenerateParameters returns, not the shorter one from
      // GeneratePreservingLocksParameters.
      parameters[0].Value = ddo.DesignID;
      parameters[1].Value = ddo.BundleID;
      parameters[2].Value = ddo.BundleOrder;
      // A null URN is stored as an empty string rather than NULL, and Checksum two lines down does
      // the same. The other string columns below have no such substitute and hand a null on
      // unchanged.
      parameters[3].Value = ddo.URN ?? string.Empty;
      parameters[4].Value = ddo.DurationMs;
      parameters[5].Value = ddo.Checksum ?? string.Empty;
      // Locked and LockedBy are private properties, reachable here because this lambda is declared
      // inside the class. Their values are whatever Read loaded, so saving a design that was read
      // earlier writes its lock back unchanged.
      parameters[6].Value = ddo.Locked;
      parameters[7].Value = ddo.LockedBy;
      // The cast to object gives both sides of ?? a common type, since Guid? and DBNull have none.
      // A null TriggeredByBundleID becomes DBNull.Value and so SQL NULL, and a set one is boxed as
      // its Guid.
      parameters[8].Value = ddo.TriggeredByBundleID ?? (object)DBNull.Value;
      parameters[9].Value = ddo.PlayToEnd;
      parameters[10].Value = ddo.Volume;
      parameters[11].Value = ddo.Stretch;
      parameters[12].Value = ddo.EnableExternalAdditionalFiles;
      // No ?? here, so a null folder name reaches the parameter as null rather than as the empty
      // string that URN and Checksum get.
      parameters[13].Value = ddo.ExternalAdditionalFilesFolderName;
      parameters[14].Value = ddo.ExternalAdditionalFilesFTPServer;
      parameters[15].Value = ddo.ExternalAdditionalFilesFTPUsername;
      parameters[16].Value = ddo.ExternalAdditionalFilesFTPPassword;
      parameters[17].Value = ddo.ExternalAdditionalFilesFTPDirectory;
      parameters[18].Value = ddo.PlayExternalFileAsDesign;
      // Both nullable minute counts use the same pattern: null is sent as DBNull.Value, and Read
      // brings a NULL back through GetInt32OrNull, so "no value" survives a save and a reload
      // instead of turning into 0.
      parameters[19].Value = ddo.ExternalAdditionalFilesExpirationDelayInMin ?? (object)DBNull.Value;
      parameters[20].Value = ddo.ExternalAdditionalFilesRefreshRateInMin ?? (object)DBNull.Value;
      parameters[21].Value = ddo.ExternalAdditionalFileAsDesignNamePattern;
      parameters[22].Value = ddo.ExternalAdditionalFilesProtocol;
      // MediaType is a plain int that Read takes with GetInt32, so every stored row carries a
      // number here. Zero is written as 0, not as NULL.
      parameters[23].Value = ddo.MediaType;
      parameters[24].Value = ddo.DisableTransitions;
      // A null ValidFromUtc is stored as SQL NULL. Such a row fails SelectSql's ValidFromUtc <=
      // UTC_TIMESTAMP() test, so it is saved but never returned by Read through that query.
      parameters[25].Value = ddo.ValidFromUtc ?? (object)DBNull.Value;
      // The same holds for ValidUntilUtc, and its bound is exclusive. With ValidFromUtc at 10:00
      // and ValidUntilUtc at 12:00 UTC, a read at 11:59 returns the design and a read at 12:00
      // does not.
      parameters[26].Value = ddo.ValidUntilUtc ?? (object)DBNull.Value;
      parameters[27].Value = ddo.Saturation;
      parameters[28].Value = ddo.DownloadPriority;
      parameters[29].Value = ddo.IsPriority;
      parameters[30].Value = ddo.DesignGroup;
      parameters[31].Value = ddo.DoNotPlay;
      parameters[32].Value = ddo.ContentTypeID;
      // Null becomes SQL NULL here, matching the GetGuidOrNull that Read uses for this column.
      parameters[33].Value = ddo.ProgrammaticModeID ?? (object)DBNull.Value;
      parameters[34].Value = ddo.ProgrammaticUrl;
      parameters[35].Value = ddo.SkipSpotIfEmptyVast;
      parameters[36].Value = ddo.ForceFullScreen;
      // Newtonsoft writes a null dictionary as the text null and an entry zone = A as
      // {"zone":"A"}. DeserializeObject in Read turns either text back into the same value, so
      // Attributes round-trips through one string column.
      parameters[37].Value = JsonConvert.SerializeObject(ddo.Attributes);
      // The highest slot used is 38, so the list needs at least 39 entries. The 37-entry list from
      // GeneratePreservingLocksParameters fails at index 37 with an out-of-range error, after its
      // earlier slots have already been given values meant for other columns.
      parameters[38].Value = ddo.MustRespectAspectRatio;
    };
    /// <summary>
    /// Same positional rule as FillParameters, but against GeneratePreservingLocksParameters, which
    /// also skips Columns[6] and Columns[7] (Locked, LockedBy). Slots 0 to 5 equal the column
    /// index, slots 6 to 9 are the column index minus two, and slots 10 to 36 are the column index
    /// minus four. For example, parameters[6] is TriggeredByBundleID (Columns[8]) and
    /// parameters[10] is EnableExternalAdditionalFiles (Columns[14]).
    /// </summary>
    public static Action<DesignDataObject, IList<IDbDataParameter>> FillPreservingLocksParameters = (ddo, parameters) =>
    {
      // Must get the 37-entry list from GeneratePreservingLocksParameters. With the 39-entry list
      // from GenerateParameters every index still exists, but from slot 6 on each value lands in
      // the parameter of a different column, starting with TriggeredByBundleID in the Locked slot.
      parameters[0].Value = ddo.DesignID;
      parameters[1].Value = ddo.BundleID;
      parameters[2].Value = ddo.BundleOrder;
      // URN and Checksum get the same empty-string substitute as in FillParameters, so both write
      // paths store a missing value the same way.
      parameters[3].Value = ddo.URN ?? string.Empty;
      parameters[4].Value = ddo.DurationMs;
      parameters[5].Value = ddo.Checksum ?? string.Empty;
      // The first slot after the Locked/LockedBy gap. TriggeredByBundleID is Columns[8] but slot
      // 6, and a null goes out as DBNull.Value.
      parameters[6].Value = ddo.TriggeredByBundleID ?? (object)DBNull.Value;
      parameters[7].Value = ddo.PlayToEnd;
      parameters[8].Value = ddo.Volume;
      parameters[9].Value = ddo.Stretch;
      parameters[10].Value = ddo.EnableExternalAdditionalFiles;
      parameters[11].Value = ddo.ExternalAdditionalFilesFolderName;
      parameters[12].Value = ddo.ExternalAdditionalFilesFTPServer;
      parameters[13].Value = ddo.ExternalAdditionalFilesFTPUsername;
      parameters[14].Value = ddo.ExternalAdditionalFilesFTPPassword;
      parameters[15].Value = ddo.ExternalAdditionalFilesFTPDirectory;
      parameters[16].Value = ddo.PlayExternalFileAsDesign;
      // A null minute count is sent as SQL NULL. On an existing row, the ON DUPLICATE KEY UPDATE
      // branch sets the column to VALUES(col), so the stored value is cleared to NULL rather than
      // kept.
      parameters[17].Value = ddo.ExternalAdditionalFilesExpirationDelayInMin ?? (object)DBNull.Value;
      parameters[18].Value = ddo.ExternalAdditionalFilesRefreshRateInMin ?? (object)DBNull.Value;
      parameters[19].Value = ddo.ExternalAdditionalFileAsDesignNamePattern;
      parameters[20].Value = ddo.ExternalAdditionalFilesProtocol;
      parameters[21].Value = ddo.MediaType;
      parameters[22].Value = ddo.DisableTransitions;
      // Dates are also written over existing rows. The update list built from Columns covers every
      // column except DesignID, Locked, LockedBy, Width and Height, so a null here clears a stored
      // validity date, and the row then drops out of SelectSql.
      parameters[23].Value = ddo.ValidFromUtc ?? (object)DBNull.Value;
      parameters[24].Value = ddo.ValidUntilUtc ?? (object)DBNull.Value;
      parameters[25].Value = ddo.Saturation;
      parameters[26].Value = ddo.DownloadPriority;
      parameters[27].Value = ddo.IsPriority;
      parameters[28].Value = ddo.DesignGroup;
      parameters[29].Value = ddo.DoNotPlay;
      parameters[30].Value = ddo.ContentTypeID;
      parameters[31].Value =  ddo.ProgrammaticModeID ?? (object)DBNull.Value;
      parameters[32].Value = ddo.ProgrammaticUrl;
      parameters[33].Value = ddo.SkipSpotIfEmptyVast;
      parameters[34].Value = ddo.ForceFullScreen;
      // Serialized the same way as in FillParameters, so a row written by either statement is
      // parsed the same way by Read.
      parameters[35].Value = JsonConvert.SerializeObject(ddo.Attributes);
      // The last slot, 36, is the 37th entry, so every parameter GeneratePreservingLocksParameters
      // creates is refilled and none keeps a value from an earlier design.
      parameters[36].Value = ddo.MustRespectAspectRatio;
    };

    /// <summary>
    /// Columns[0] is the first name in both column lists. Read takes it with GetGuid, which has no
    /// null fallback. The ON DUPLICATE KEY UPDATE list starts at Columns.Skip(1), so a row matched
    /// as a duplicate keeps its DesignID.
    /// </summary>
    public Guid DesignID { get; set; }
    /// <summary>
    /// SelectSql sorts its result only by this column, so Read yields designs grouped by bundle.
    /// The query itself sets no order within a bundle.
    /// </summary>
    public Guid BundleID { get; set; }
    /// <summary>
    /// Stored and read back as it is. SelectSql does not sort on it, so position inside a bundle is
    /// not reflected in the row order Read sees.
    /// </summary>
    public int BundleOrder { get; set; }
    /// <summary>
    /// The fill methods store a null as an empty string. A design saved through them therefore
    /// reads back with an empty URN rather than null.
    /// </summary>
    public string URN { get; set; }
    public int DurationMs { get; set; }
    /// <summary>
    /// Handled like URN on both fill paths.
    /// </summary>
    public string Checksum { get; set; }
    /// <summary>
    /// Private: read and written only inside this class and never copied into Design.
    /// </summary>
    private bool Locked { get; set; }
    /// <summary>
    /// Together with Locked, it is written only by UpdateSql with GenerateParameters and
    /// FillParameters. The preserving-locks statement neither inserts nor updates either column, so
    /// an existing row's lock outlasts any number of saves through that statement.
    /// </summary>
    private Guid LockedBy { get; set; }
    /// <summary>
    /// Nullable in both directions: a NULL is read as null through GetGuidOrNull, and the fill
    /// methods write a null as DBNull.Value.
    /// </summary>
    public Guid? TriggeredByBundleID { get; set; }
    public bool PlayToEnd { get; set; }
    public int Volume { get; set; }
    public int Stretch { get; set; }
    /// <summary>
    /// Filled from the device resolution join, 0 when no device matched.
    /// </summary>
    public int Width { get; set; }
    /// <summary>
    /// Like Width, it comes from the joined device row through the ResolutionHeightKey column and
    /// is 0 when no device matched. Assigning it changes nothing in CoreDesigns, because neither
    /// write statement lists it.
    /// </summary>
    public int Height { get; set; }
    public bool EnableExternalAdditionalFiles { get; set; }
    public string ExternalAdditionalFilesFolderName { get; set; }
    public string ExternalAdditionalFilesFTPServer { get; set; }
    public string ExternalAdditionalFilesFTPUsername { get; set; }
    public string ExternalAdditionalFilesFTPPassword { get; set; }
    public string ExternalAdditionalFilesFTPDirectory { get; set; }
    public bool PlayExternalFileAsDesign { get; set; }
    /// <summary>
    /// Null means no value is set. Both fill methods keep it as SQL NULL rather than 0.
    /// </summary>
    public int? ExternalAdditionalFilesExpirationDelayInMin { get; set; }
    public int? ExternalAdditionalFilesRefreshRateInMin { get; set; }
    public string ExternalAdditionalFileAsDesignNamePattern { get; set; }
    /// <summary>
    /// Read with plain GetInt32, unlike BundleOrder's GetInt32OrDefault, so the column has to hold
    /// a value in every row SelectSql returns.
    /// </summary>
    public int MediaType { get; set; }
    public bool DisableTransitions { get; set; }
    /// <summary>
    /// Nullable on the object, but a design that Read builds from SelectSql always has it set,
    /// because a NULL in the column fails the WHERE test.
    /// </summary>
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public int Saturation { get; set; }
    public string DesignGroup { get; set; }
    public bool DoNotPlay { get; set; }
    /// <summary>
    /// When this is null, GenerateParameters stores ContentType.Advertising in its place. Read
    /// returns a NULL as null through GetGuidOrNull.
    /// </summary>
    public Guid? ContentTypeID { get; set; }
    /// <summary>
    /// Property order here differs from Columns, where IsPriority comes before DownloadPriority.
    /// Only the Columns indices and the SQL texts fix the order, so these declarations can be
    /// rearranged freely.
    /// </summary>
    public bool IsPriority { get; set; }
    public int DownloadPriority { get; set; }
    public Guid? ProgrammaticModeID { get; set; }
    public string ProgrammaticUrl { get; set; }
    public bool SkipSpotIfEmptyVast { get; set; }
    public bool ForceFullScreen { get; set; }
    /// <summary>
    /// Holds any number of string pairs without a column of their own. For example, the text
    /// {"zone":"A"} in the table becomes one entry here, zone mapped to A, and is serialized back
    /// the same way on save.
    /// </summary>
    public Dictionary<string, string> Attributes { get; set; }
    /// <summary>
    /// The last entry of Columns, at index 40. It fills slot 38 of FillParameters and slot 36 of
    /// FillPreservingLocksParameters, so a column appended after it would take slots 39 and 37.
    /// </summary>
    public bool MustRespectAspectRatio { get; set; }
    /// <summary>
    /// Declared last here, but stored at Columns[24], between
    /// ExternalAdditionalFileAsDesignNamePattern and MediaType. Read, the parameter builders and
    /// the SQL texts all use that position, not the declaration order.
    /// </summary>
    public string ExternalAdditionalFilesProtocol { get; set; }
  }

  #endregion
}
}

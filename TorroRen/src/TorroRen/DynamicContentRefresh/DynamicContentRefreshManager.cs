/*
 * Loads and saves dynamic content, design conditions and stored content values, mapping table rows
 * to and from DynamicContentRefreshInfo objects through a data access object created by
 * ServiceManager.DatabaseService. GetDynamicContent reads two tables into one list and can attach
 * stored values; UpdateDynamicContentValues and SaveCloudExtenderDesignExtensions turn such
 * objects back into rows written with "insert or replace" statements. Each nested data-object
 * class pairs its SQL text with a Read delegate that builds an object from an IDataRecord, plus
 * GenerateParameters and FillParameters delegates that build and fill command parameters and are
 * handed to the Dalc's Update along with the objects. Design condition reads also substitute
 * bracketed placeholders in a link's url element with values from location.xml. Every public
 * method opens its own Dalc in a using block and disposes it before returning.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Elnero.Playback.Shared;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using TorroRen.ServiceStack;
using TorroRen.Environment;

#endregion

namespace TorroRen.DynamicContentRefresh
{
    /// <summary>
    /// Holds no connection or other resource between calls; each method creates and disposes its
    /// own Dalc, so an instance can be reused and disposal only sets a flag.
    /// </summary>
    internal class DynamicContentRefreshManager
    {
        /// <summary>
        /// Only guards against running Dispose(bool) twice; nothing else reads it and no method
        /// checks it before touching the database.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// DesignConditionDataObject and DesignConditionDataObjectComplete spell out
        /// "CoreDesignCondition" themselves rather than using these constants, so renaming a table
        /// means editing those literals as well.
        /// </summary>
        public const string DynamicContentTableName = "CoreDynamicContent";
        public const string DesignConditionTableName = "CoreDesignCondition";
        public const string DynamicContentValueTableName = "CoreDynamicContentValue";


        /// <summary>
        /// A second call is harmless because Dispose(bool) returns early once the flag is set.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing argument is not examined; both paths only set the flag.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

		#region Get Methods

		/// <summary>
		/// Builds one list with every dynamic content row first and every design condition row
		/// after it, both turned into DynamicContentRefreshInfo. Objects made from design
		/// conditions carry only the ID, design, type, properties and link, so their layout and
		/// font fields stay at the values a new DynamicContentRefreshInfo has. Distinct relies on
		/// DynamicContentRefreshInfo's own equality, because each element is a freshly created
		/// object.
		/// </summary>
		internal List<DynamicContentRefreshInfo> GetDynamicContent(bool includeValues)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                var dcs = dalc.Query(DynamicContentDataObjectComplete.SelectSql, DynamicContentDataObjectComplete.Read)
                               .Select(
                                   d =>
                                   new DynamicContentRefreshInfo()
                                       {
                                           PrimaryKeyID = d.DynamicContentID,
                                           DesignID = d.DesignID,
                                           DynamicContentTypeID = d.DynamicContentTypeID,
                                           Properties = d.Properties,
                                           Link = d.Link,
                                           X = d.X,
                                           Y = d.Y,
                                           Width = d.Width,
                                           Height = d.Height,
                                           BgColor = d.BgColor,
                                           FgColor = d.FgColor,
                                           BgFilled = d.BgFilled,
                                           IsDynamicallyResized = d.IsDynamicallyResized,
                                           FontFamily = d.FontFamily,
                                           FontSize = d.FontSize,
                                           Bold = d.Bold,
                                           Italic = d.Italic,
                                           HztlAlign = d.HztlAlign
                                       }).Distinct().ToList();
                // Runs on the same Dalc as the first query; DesignConditionDataObject.Read may
                // rewrite each Link by filling in placeholders before it is copied here.
                var dcs2 = dalc.Query(DesignConditionDataObject.SelectSql, DesignConditionDataObject.Read)
                              .Select(
                                  d =>
                                  new DynamicContentRefreshInfo()
                                      {
                                          PrimaryKeyID = d.DesignConditionID,
                                          DesignID = d.DesignID,
                                          DynamicContentTypeID = d.DynamicContentTypeID,
                                          Properties = d.Properties,
                                          Link = d.Link
                                      }).Distinct().ToList();
                // Concat keeps the order: items from dcs precede items from dcs2, and the list is
                // materialised before values are attached so the loop changes the returned
                // objects.
                var dcs3 = dcs.Concat(dcs2).ToList();

                if (includeValues)
                {
                    // TimeUtc is selected even though it is dropped at once, because
                    // DynamicContentValueDataObject.Read reads all three columns by name.
                    var dContentValue = dalc.Query("select DynamicContentID, Value, TimeUtc from " + DynamicContentValueTableName, DynamicContentValueDataObject.Read)
                                .Select(dv => new { dv.DynamicContentID, dv.Value }).ToList();
                    foreach (var dc in dcs3)
                    {
                        // Values are matched on PrimaryKeyID, so a design condition whose ID
                        // equals a value row's DynamicContentID also gets that value. For example,
                        // with value rows for IDs A and B and items A and C, A receives its stored
                        // bytes and C keeps the Value it was created with. The lookup scans the
                        // whole value list for each item, so the cost grows with items times value
                        // rows.
                        var dcvalue = dContentValue.FirstOrDefault(x => x.DynamicContentID == dc.PrimaryKeyID);
                        if (dcvalue != null)
                            dc.Value = dcvalue.Value;
                    }
                }
                return dcs3;
            }
        }
		#endregion
		#region Update Methods


		/// <summary>
		/// Checks the whole list before opening a connection, so a single empty ID or null Value
		/// stops the call before anything is written. An empty list passes both checks and hands
		/// Update an empty sequence; a null list throws from Any.
		/// </summary>
		internal void UpdateDynamicContentValues(List<DynamicContentRefreshInfo> dcsToSave)
        {
            if (dcsToSave.Any(x => x.PrimaryKeyID == Guid.Empty))
                throw new ArgumentException("dynamicContentID cannot be empty");
            if (dcsToSave.Any(x => x.Value == null))
                throw new ArgumentNullException("value cannot be null");

            // The Select is lazy, so DateTime.UtcNow is read for each item as Update enumerates
            // the sequence, not once for the whole batch. "insert or replace" writes a new row or
            // replaces the one whose key it conflicts with.
            using (IDalc dalc = ServiceManager.DatabaseService.CreateDalc())
                dalc.Update(DynamicContentValueDataObject.UpdateSql,
                       dcsToSave.Select(
                           x =>
                           new DynamicContentValueDataObject()
                           {
                               DynamicContentID = x.PrimaryKeyID,
                               Value = x.Value,
                               TimeUtc = DateTime.UtcNow
                           }), DynamicContentValueDataObject.GenerateParameters, DynamicContentValueDataObject.FillParameters);
        }

        /// <summary>
        /// Reads every row of the value table and filters in memory with List.Contains, so the cost
        /// grows with rows times requested IDs. Requested IDs without a stored row are simply
        /// absent from the result; duplicate IDs in the request are harmless. ToDictionary throws
        /// if two stored rows share a DynamicContentID, and a null list throws once filtering
        /// begins.
        /// </summary>
        internal Dictionary<Guid, Tuple<Byte[], DateTime>> GetDynamicContentValues(List<Guid> dynamicContentIDs)
        {
            using (IDalc dalc = ServiceManager.DatabaseService.CreateDalc())
                return
                    dalc.Query(string.Format("select DynamicContentID, Value, TimeUtc from {0}", DynamicContentValueTableName),
                                 DynamicContentValueDataObject.Read).Where(dv => dynamicContentIDs.Contains(dv.DynamicContentID)).Select(dv => new { dv.DynamicContentID,
                                                                      dv.Value,
                                                                      dv.TimeUtc }).ToDictionary(x => x.DynamicContentID,
                                           x => new Tuple<Byte[], DateTime>(
                                               x.Value,
                                               x.TimeUtc));
        }

		/// <summary>
		/// Uses ReadIDs rather than Read because the query returns only the DynamicContentID
		/// column, and Read also asks for Value and TimeUtc by name.
		/// </summary>
		internal List<Guid> GetCachedValueIDs()
		{
            using (IDalc dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                return dalc.Query(string.Format("select DynamicContentID from {0}", DynamicContentValueTableName), DynamicContentValueDataObject.ReadIDs).Select(
                        dv => dv.DynamicContentID).ToList();
            }
		}


        /// <summary>
        /// Writes dynamic content rows, then design condition rows, through one Dalc; an empty list
        /// skips its write, and a null list throws from Any. Because the statements are "insert or
        /// replace", each saved row is rewritten in full from the given objects.
        /// </summary>
        internal void SaveCloudExtenderDesignExtensions(List<DynamicContentRefreshInfo> dynamicContent, List<DynamicContentRefreshInfo> designConditions)
        {
            using (IDalc dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                if (dynamicContent.Any())
                {
                    // The objects created here never set the private locked fields, so
                    // FillParameters writes Locked as false and LockedBy as DBNull for every row,
                    // overwriting whatever lock values the row had.
                    var dcobs = dynamicContent.Select(dc => new DynamicContentDataObjectComplete()
                    {
                        DynamicContentID = dc.PrimaryKeyID,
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
                        HztlAlign = dc.HztlAlign
                    }).ToList();
                    dalc.Update(DynamicContentDataObjectComplete.UpdateSql, dcobs, DynamicContentDataObjectComplete.GenerateParameters, DynamicContentDataObjectComplete.FillParameters);
                }

                if (designConditions.Any())
                {
                    // Every condition saved here gets the same fixed operator ID, the Value "none"
                    // and IsLogicalOperatorAnd false, whatever the input object or the existing
                    // row held; the input's Value property is not used.
                    var dcobs = designConditions.Select(dc => new DesignConditionDataObjectComplete()
                    {
                        DesignConditionID = dc.PrimaryKeyID,
                        DesignID = dc.DesignID,
                        Link = dc.Link,
                        Properties = dc.Properties,
                        DesignConditionOperatorID = new Guid("5A186E64-6BE9-4A6E-99AE-B1D89CA40886"),
                        Value = "none",
                        DynamicContentTypeID = dc.DynamicContentTypeID,
                        IsLogicalOperatorAnd = false
                    }).ToList();
                    dalc.Update(DesignConditionDataObjectComplete.UpdateSql, dcobs, DesignConditionDataObjectComplete.GenerateParameters, DesignConditionDataObjectComplete.FillParameters);
                }
            }
        }

		#endregion


        #region data objects

        /// <summary>
        /// Reads condition rows by column position: the static constructor hands Columns, the table
        /// name and the select SQL to BaseDataObject.PopulateSelectCache, which fills
        /// SelectColumnCache with name-to-position entries that Read then uses. Static field
        /// initialisers run before the static constructor, but Read only executes later during a
        /// query, so the cache is filled by the time it is used.
        /// </summary>
        class DesignConditionDataObject : BaseDataObject
        {
            /// <summary>
            /// Read sizes its buffer by this dictionary's Count, and IDataRecord.GetValues copies
            /// at most that many columns, so the cache must cover every column whose position it
            /// reports.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            readonly static string[] Columns = { "DesignConditionID", "DesignID", "DynamicContentTypeID", "Link", "Properties" };
            private const string TableName = "CoreDesignCondition";

            /// <summary>
            /// Not readonly because it is passed by ref to PopulateSelectCache; GetDynamicContent
            /// runs whatever text this field holds after the static constructor finishes.
            /// </summary>
            public static string SelectSql = string.Format(@"select DesignConditionID, DesignID, DynamicContentTypeID, Link, Properties from {0}", TableName);


            /// <summary>
            /// Link must hold well-formed XML; LoadXml throws otherwise, and that exception leaves
            /// Read and aborts the whole query.
            /// </summary>
            public static readonly Func<IDataRecord, DesignConditionDataObject> Read = record =>
            {
                var values = new object[SelectColumnCache.Count];
                record.GetValues(values);

                var dco = new DesignConditionDataObject()
                {
                    DesignConditionID = values.GetValue<Guid>(SelectColumnCache["DesignConditionID"]),
                    DesignID = values.GetValue<Guid>(SelectColumnCache["DesignID"]),
                    DynamicContentTypeID = values.GetValue<Guid>(SelectColumnCache["DynamicContentTypeID"]),
                    Link = values.GetValue<string>(SelectColumnCache["Link"]),
                    Properties = values.GetValue<string>(SelectColumnCache["Properties"]),
            };

                
                XmlDocument xmlnew = new XmlDocument();
                // With no resolver the parser does not fetch external DTDs or entities that the
                // link XML refers to; the same setting is used for location.xml below.
                xmlnew.XmlResolver = null;
                xmlnew.LoadXml(dco.Link);
                // retrieve the user, device and group information from location.xml, if used in a URL
                XmlNodeList linknodes = xmlnew.GetElementsByTagName("url");
                if (linknodes.Count > 0)
                {
                    // Only the first url element is examined. The pattern captures the text
                    // between each pair of square brackets, so a url text of
                    // "feed?d=[DeviceID]&g=[GroupID]" yields DeviceID and GroupID in that order; a
                    // name that appears twice is listed twice, which is harmless because the first
                    // Replace already substitutes every occurrence.
                    ICollection<string> neededfields =
                        Regex.Matches(linknodes[0].InnerText, @"\[([^]]*)\]")
                            .Cast<Match>()
                            .Select(x => x.Groups[1].Value).ToList();
                    if (neededfields.Count > 0)
                    {
                        // location.xml is loaded again for every row that has placeholders, so a
                        // large result set reads the file once per such row.
                        String locationFilePath = Paths.GetMediaFilePath("location.xml").LocalPath;
                        XmlDocument locationXml = new XmlDocument();
                        locationXml.XmlResolver = null;
                        locationXml.Load(locationFilePath);

                        foreach (string neededfield in neededfields)
                        {
                            // Each placeholder name becomes an XPath step under the LocationInfo
                            // root. If no such element exists, SelectSingleNode returns null and
                            // reading InnerText throws; a name that is not a valid XPath step
                            // makes SelectSingleNode throw instead.
                            string someid = locationXml.SelectSingleNode("LocationInfo/" + neededfield).InnerText;
                            linknodes[0].InnerText = linknodes[0].InnerText.Replace("[" + neededfield + "]", someid);
                        }
                        // Link is reserialised only when placeholders were found; otherwise the
                        // original string is kept untouched, so unchanged links keep their exact
                        // formatting.
                        dco.Link = xmlnew.OuterXml;
                    }
                }

                return dco;
            };

            /// <summary>
            /// Runs once per AppDomain before the first use of the type, after the static field
            /// initialisers, so SelectSql and Columns already hold their values here.
            /// </summary>
            static DesignConditionDataObject()
            {
                PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
            }

            public Guid DesignConditionID { get; set; }
            public Guid DesignID { get; set; }
            public Guid DynamicContentTypeID { get; set; }
            public string Link { get; set; }
            public string Properties { get; set; }

        }

        /// <summary>
        /// Holds one stored value row: the value as raw bytes and its timestamp, which is stored as
        /// an integer and converted through Hyena.DateTimeUtil's FromDateTime on write and
        /// FromTimeT on read.
        /// </summary>
        internal class DynamicContentValueDataObject
        {
            internal Guid DynamicContentID { get; set; }
            internal Byte[] Value { get; set; }
            internal DateTime TimeUtc { get; set; }



            /// <summary>
            /// Parameter names here must match GenerateParameters and FillParameters exactly, since
            /// FillParameters finds each parameter by name with First.
            /// </summary>
            internal static string UpdateSql = string.Format(@"insert or replace into {0} (
                                                                    DynamicContentID, Value, TimeUtc ) values (
                                                                    @DynamicContentID, @Value, @TimeUtc )", DynamicContentValueTableName);



            /// <summary>
            /// Reads columns by name, so the query must return DynamicContentID, Value and TimeUtc;
            /// the order of the columns does not matter.
            /// </summary>
            internal static Func<IDataRecord, DynamicContentValueDataObject> Read = record =>
            {
                return new DynamicContentValueDataObject
                {
                    DynamicContentID = record.GetValue<Guid>("DynamicContentID"),
                    Value = record.GetValue<Byte[]>("Value"),
                    TimeUtc = Hyena.DateTimeUtil.FromTimeT(record.GetValue<long>("TimeUtc"))
                };
            };
            internal static Func<IDataRecord, DynamicContentValueDataObject> ReadIDs = record =>
            {
                return new DynamicContentValueDataObject()
                {
                    DynamicContentID = record.GetValue<Guid>("DynamicContentID")
                };
            };

            /// <summary>
            /// Creates the three parameters without values; the instance argument is not read, so
            /// the same set of parameters can be filled for each object by FillParameters.
            /// </summary>
            public static Func<DynamicContentValueDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>()
				{
					dalc.CreateInParameter("@DynamicContentID", DbType.Guid),
					dalc.CreateInParameter("@Value", DbType.Binary),
					dalc.CreateInParameter("@TimeUtc", DbType.Int64),
				};

            /// <summary>
            /// First throws InvalidOperationException if a name is missing from the list, so
            /// renaming a parameter means changing UpdateSql, GenerateParameters and this delegate
            /// together.
            /// </summary>
            public static Action<DynamicContentValueDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@DynamicContentID").Value = instance.DynamicContentID;
                parameters.First(p => p.ParameterName == "@Value").Value = instance.Value;
                parameters.First(p => p.ParameterName == "@TimeUtc").Value = Hyena.DateTimeUtil.FromDateTime(instance.TimeUtc);
            };
        }

        /// <summary>
        /// Mirrors a full dynamic content row. Adding a column means updating the property,
        /// SelectSql, UpdateSql, Read, GenerateParameters, FillParameters, and the mappings in
        /// GetDynamicContent and SaveCloudExtenderDesignExtensions.
        /// </summary>
        internal class DynamicContentDataObjectComplete
        {
            /// <summary>
            /// Nothing shown assigns locked or lockedBy, and Read does not load Locked or LockedBy
            /// although SelectSql returns them, so a row read and saved again comes back unlocked.
            /// </summary>
            private bool locked = false;
            private Guid lockedBy;

            internal Guid DynamicContentID { get; set; }
            internal Guid DesignID { get; set; }
            internal Guid DynamicContentTypeID { get; set; }
            internal string Link { get; set; }
            internal string Properties { get; set; }
            internal int X { get; set; }
            internal int Y { get; set; }
            internal int Width { get; set; }
            internal int Height { get; set; }
            internal string BgColor { get; set; }
            internal string FgColor { get; set; }
            internal bool BgFilled { get; set; }
            internal bool IsDynamicallyResized { get; set; }
            internal string FontFamily { get; set; }
            internal int FontSize { get; set; }
            internal bool Bold { get; set; }
            internal bool Italic { get; set; }
            internal string HztlAlign { get; set; }

            internal static string SelectSql = string.Format(@"select DynamicContentID, DesignID, DynamicContentTypeID, Link, Properties, X, Y, Width, Height, BgColor, FgColor, BgFilled, FontFamily, FontSize, Bold, Italic, HztlAlign, Locked, LockedBy, IsDynamicallyResized from {0}", DynamicContentTableName);

            internal static string UpdateSql = string.Format(@"insert or replace into {0} (
                                                                    DynamicContentID, DesignID, DynamicContentTypeID, Link, Properties, X, Y, Width, Height, BgColor, FgColor, BgFilled, FontFamily, FontSize, Bold, Italic, HztlAlign, Locked, LockedBy, IsDynamicallyResized ) values (
                                                                    @DynamicContentID, @DesignID, @DynamicContentTypeID, @Link, @Properties, @X, @Y, @Width, @Height, @BgColor, @FgColor, @BgFilled, @FontFamily, @FontSize, @Bold, @Italic, @HztlAlign, @Locked, @LockedBy, @IsDynamicallyResized )", DynamicContentTableName);

            /// <summary>
            /// Reads by column name, so the column order in SelectSql does not matter, but every
            /// named column must be present in the result.
            /// </summary>
            internal static Func<IDataRecord, DynamicContentDataObjectComplete> Read = record =>
            {
                return new DynamicContentDataObjectComplete
                {
                    DynamicContentID = record.GetValue<Guid>("DynamicContentID"),
                    DesignID = record.GetValue<Guid>("DesignID"),
                    DynamicContentTypeID = record.GetValue<Guid>("DynamicContentTypeID"),
                    Link = record.GetValue<string>("Link"),
                    Properties = record.GetValue<string>("Properties"),
                    X = record.GetValue<int>("X"),
                    Y = record.GetValue<int>("Y"),
                    Width = record.GetValue<int>("Width"),
                    Height = record.GetValue<int>("Height"),
                    BgColor = record.GetValue<string>("BgColor"),
                    FgColor = record.GetValue<string>("FgColor"),
                    BgFilled = record.GetValue<bool>("BgFilled"),
                    FontFamily = record.GetValue<string>("FontFamily"),
                    FontSize = record.GetValue<int>("FontSize"),
                    Bold = record.GetValue<bool>("Bold"),
                    Italic = record.GetValue<bool>("Italic"),
                    HztlAlign = record.GetValue<string>("HztlAlign"),
                    IsDynamicallyResized = record.GetValue<bool>("IsDynamicallyResized")
                };
            };

            public static Func<DynamicContentDataObjectComplete, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>()
			    {
                    dalc.CreateInParameter("@DynamicContentID", DbType.Guid),
                    dalc.CreateInParameter("@DesignID", DbType.Guid),
				    dalc.CreateInParameter("@DynamicContentTypeID", DbType.Guid),
				    dalc.CreateInParameter("@Link", DbType.String),
				    dalc.CreateInParameter("@Properties", DbType.String),
				    dalc.CreateInParameter("@X", DbType.Int32),
				    dalc.CreateInParameter("@Y", DbType.Int32),
				    dalc.CreateInParameter("@Width", DbType.Int32),
				    dalc.CreateInParameter("@Height", DbType.Int32),
				    dalc.CreateInParameter("@BgColor", DbType.String),
				    dalc.CreateInParameter("@FgColor", DbType.String),
                    dalc.CreateInParameter("@BgFilled", DbType.Boolean),
				    dalc.CreateInParameter("@FontFamily", DbType.String),
				    dalc.CreateInParameter("@FontSize", DbType.Int32),
				    dalc.CreateInParameter("@Bold", DbType.Boolean),
				    dalc.CreateInParameter("@Italic", DbType.Boolean),
				    dalc.CreateInParameter("@HztlAlign", DbType.String),
				    dalc.CreateInParameter("@Locked", DbType.Boolean),
				    dalc.CreateInParameter("@LockedBy", DbType.Guid),
            dalc.CreateInParameter("@IsDynamicallyResized", DbType.Boolean),
			    };

            public static Action<DynamicContentDataObjectComplete, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@DynamicContentID").Value = instance.DynamicContentID;
                parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                parameters.First(p => p.ParameterName == "@DynamicContentTypeID").Value = instance.DynamicContentTypeID;
                parameters.First(p => p.ParameterName == "@Link").Value = instance.Link;
                parameters.First(p => p.ParameterName == "@Properties").Value = instance.Properties;
                parameters.First(p => p.ParameterName == "@X").Value = instance.X;
                parameters.First(p => p.ParameterName == "@Y").Value = instance.Y;
                parameters.First(p => p.ParameterName == "@Width").Value = instance.Width;
                parameters.First(p => p.ParameterName == "@Height").Value = instance.Height;
                parameters.First(p => p.ParameterName == "@BgColor").Value = instance.BgColor;
                parameters.First(p => p.ParameterName == "@FgColor").Value = instance.FgColor;
                parameters.First(p => p.ParameterName == "@BgFilled").Value = instance.BgFilled;
                parameters.First(p => p.ParameterName == "@FontFamily").Value = instance.FontFamily;
                parameters.First(p => p.ParameterName == "@FontSize").Value = instance.FontSize;
                parameters.First(p => p.ParameterName == "@Bold").Value = instance.Bold;
                parameters.First(p => p.ParameterName == "@Italic").Value = instance.Italic;
                parameters.First(p => p.ParameterName == "@HztlAlign").Value = instance.HztlAlign;
                parameters.First(p => p.ParameterName == "@Locked").Value = instance.locked;
                // The cast to object is needed because a conditional expression with a Guid branch
                // and a DBNull branch has no common type; when unlocked the column is written as
                // NULL rather than an empty Guid.
                parameters.First(p => p.ParameterName == "@LockedBy").Value = instance.locked ? instance.lockedBy : (object)DBNull.Value;
                parameters.First(p => p.ParameterName == "@IsDynamicallyResized").Value = instance.IsDynamicallyResized;
            };
        }

        /// <summary>
        /// Mirrors a full design condition row, with the same lock handling as
        /// DynamicContentDataObjectComplete; SaveCloudExtenderDesignExtensions uses its UpdateSql
        /// and parameter delegates to write conditions.
        /// </summary>
        internal class DesignConditionDataObjectComplete
        {
            private bool locked = false;
            private Guid lockedBy;

            internal Guid DesignConditionID { get; set; }
            internal Guid DesignID { get; set; }
            internal string Link { get; set; }
            internal string Properties { get; set; }
            internal Guid DesignConditionOperatorID { get; set; }
            internal string Value { get; set; }
            internal Guid DynamicContentTypeID { get; set; }
            internal bool IsLogicalOperatorAnd { get; set; }

            /// <summary>
            /// The table name is written out here instead of using DesignConditionTableName, so the
            /// two must be kept in step by hand.
            /// </summary>
            internal static string SelectSql = @"select DesignConditionID, DesignID, Link, Properties, DesignConditionOperatorID, Value, DynamicContentTypeID, IsLogicalOperatorAnd, Locked, LockedBy from CoreDesignCondition";

            /// <summary>
            /// Ten columns and ten parameters; GenerateParameters and FillParameters use the same
            /// ten names.
            /// </summary>
            internal static string UpdateSql = @"insert or replace into CoreDesignCondition (
                                                                    DesignConditionID, DesignID, Link, Properties, DesignConditionOperatorID, Value, DynamicContentTypeID, IsLogicalOperatorAnd, Locked, LockedBy ) values (
                                                                    @DesignConditionID, @DesignID, @Link, @Properties, @DesignConditionOperatorID, @Value, @DynamicContentTypeID, @IsLogicalOperatorAnd, @Locked, @LockedBy )";

            internal static Func<IDataRecord, DesignConditionDataObjectComplete> Read = record =>
            {
                return new DesignConditionDataObjectComplete
                {
                    DesignConditionID = record.GetValue<Guid>("DesignConditionID"),
                    DesignID = record.GetValue<Guid>("DesignID"),
                    Link = record.GetValue<string>("Link"),
                    Properties = record.GetValue<string>("Properties"),
                    DesignConditionOperatorID = record.GetValue<Guid>("DesignConditionOperatorID"),
                    Value = record.GetValue<string>("Value"),
                    DynamicContentTypeID = record.GetValue<Guid>("DynamicContentTypeID"),
                    IsLogicalOperatorAnd = record.GetValue<bool>("IsLogicalOperatorAnd")
                };
            };

            public static Func<DesignConditionDataObjectComplete, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>()
			    {
                    dalc.CreateInParameter("@DesignConditionID", DbType.Guid),
                    dalc.CreateInParameter("@DesignID", DbType.Guid),
				    dalc.CreateInParameter("@Link", DbType.String),
				    dalc.CreateInParameter("@Properties", DbType.String),
				    dalc.CreateInParameter("@DesignConditionOperatorID", DbType.Guid),
				    dalc.CreateInParameter("@Value", DbType.String),
				    dalc.CreateInParameter("@DynamicContentTypeID", DbType.Guid),
				    dalc.CreateInParameter("@IsLogicalOperatorAnd", DbType.Boolean),
				    dalc.CreateInParameter("@Locked", DbType.Boolean),
				    dalc.CreateInParameter("@LockedBy", DbType.Guid),
			    };

            public static Action<DesignConditionDataObjectComplete, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@DesignConditionID").Value = instance.DesignConditionID;
                parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                parameters.First(p => p.ParameterName == "@Link").Value = instance.Link;
                parameters.First(p => p.ParameterName == "@Properties").Value = instance.Properties;
                parameters.First(p => p.ParameterName == "@DesignConditionOperatorID").Value = instance.DesignConditionOperatorID;
                parameters.First(p => p.ParameterName == "@Value").Value = instance.Value;
                parameters.First(p => p.ParameterName == "@DynamicContentTypeID").Value = instance.DynamicContentTypeID;
                parameters.First(p => p.ParameterName == "@IsLogicalOperatorAnd").Value = instance.IsLogicalOperatorAnd;
                parameters.First(p => p.ParameterName == "@Locked").Value = instance.locked;
                // As in the dynamic content object, locked is never set in the code shown, so
                // LockedBy is written as NULL and Locked as false for every saved condition.
                parameters.First(p => p.ParameterName == "@LockedBy").Value = instance.locked ? instance.lockedBy : (object)DBNull.Value;
            };
        }

        #endregion data objects
    }
}

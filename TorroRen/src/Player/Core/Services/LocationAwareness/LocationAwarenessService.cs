/*
 * Fetches location data for a display face and keeps it in memory and on disk. GetRequest supplies
 * the request object; OnResponse takes the matching response, caches its LocationInfo under
 * _mutex, and may rewrite attributes.xml. It then merges six entity timestamps into one value and
 * compares it, with the face ID, against location.xml. It rewrites location.xml and
 * formal_location.xml only when that check does not match or cannot be made. The Info property
 * returns the cached LocationInfo, or loads it on first use from formal_location.xml, sharing the
 * same lock and field that OnResponse writes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Splash.Player;
using TorroRen.Common;
using TorroRen.Environment;
using TorroRen.ServiceStack;

namespace Player.Core.Services.LocationAwareness
{
    /// <summary>
    /// Service used to pull display (face) attribute information down and
    /// generate and xml API file that is used by vendor clients. 
    /// </summary>
    public class LocationAwarenessService : IRegisterOnDemandService, IRequestResponseService, IDisposable
    {
        /// <summary>
        /// One static logger for all instances, named after the declaring type found through
        /// reflection rather than a hard-coded type name.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards _lastCheckinAwarenessInfo and the writes and reads of the media files, so Info's
        /// first-time file load does not interleave with OnResponse writing the same file.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Most recent LocationInfo, set either by OnResponse or by Info's lazy load from
        /// formal_location.xml; null until one of those happens.
        /// </summary>
        private LocationInfo _lastCheckinAwarenessInfo;

        /// <summary>
        /// Service name. Used for logging and identification purposes.
        /// </summary>
        public string ServiceName { get { return "Elnero.Splash.Player.LocationAwareness.LocationAwarenessService"; } }

        #region IDisposable implementation


        /// <summary>
        /// Finalizer
        /// </summary>
        ~LocationAwarenessService()
        {
            // do not re-create Dispose clean-up code here
            Dispose(false);
        }

        #endregion IDisposable

        #region IRequestResponseService implementation

        /// <summary>
        /// The request that we are going to make
        /// </summary>
        /// <returns></returns>
        public Agatha.Common.Request GetRequest()
        {
            // A new request object on each call; its answer arrives later through OnResponse.
            return new LocationAwarenessRequest();
        }

        /// <summary>
        /// We get a LocationAwarenessResponse that we have to make our checkin udpates off of.
        /// </summary>
        public void OnResponse(Agatha.Common.Response response)
        {
            //save this response object to our data contract stuff and make it properties to be used during checkin
            LocationAwarenessResponse locationAwarenessResponse = response as LocationAwarenessResponse;
            // Any response of another type is ignored, leaving the cache and files unchanged.
            if (locationAwarenessResponse == null) return;
            // A response without LocationInfo changes nothing, neither the cache nor any file.
            LocationInfo locationAwarenessInfo = locationAwarenessResponse.LocationInfo;

            if (locationAwarenessInfo != null)
            {
                lock (_mutex)
                {
                    // The cache is updated before any file work, so Info returns the new data even
                    // if the later writes are skipped by the timestamp check or throw.
                    _lastCheckinAwarenessInfo = locationAwarenessInfo;
                }

                // attributes.xml is written only when the response flags its attributes as
                // generated; otherwise any existing file is left as it is.
                if (locationAwarenessInfo.LocationAttIsGenerated)
                    CreateLocationAttributesXml(locationAwarenessInfo.LocationAttributes);

                //get the latest timestamp for all entities
                SqlBinary latestTimeStamp = new SqlBinary(new byte[8]);
                // Each byte array becomes a SqlBinary; a null array gives a SqlBinary whose IsNull
                // is true, which the loop below skips. The starting value is eight zero bytes, so
                // if all six are null the result formats as 00-00-00-00-00-00-00-00.
                SqlBinary[] timeStamps = new[]{ 
                        new SqlBinary(locationAwarenessInfo.FaceTimeStamp), 
                        new SqlBinary(locationAwarenessInfo.SiteTimeStamp),
                        new SqlBinary(locationAwarenessInfo.LocationTimeStamp), 
                        new SqlBinary(locationAwarenessInfo.VehicleTimeStamp),
                        new SqlBinary(locationAwarenessInfo.FrameTimeStamp),
                        new SqlBinary(locationAwarenessInfo.SiteAddressTimeStamp)
                };
                // Keeps the largest timestamp by SqlBinary's byte-wise comparison. For example,
                // 00-00-00-00-00-00-10-05 beats 00-00-00-00-00-00-0F-FF because the first
                // differing byte, 10 against 0F, is larger.
                foreach (var ts in timeStamps)
                    if (!ts.IsNull && ts > latestTimeStamp)
                        latestTimeStamp = ts;

                //build up xml for checkin to compare against
                string faceId = locationAwarenessInfo.FaceID.ToString();
                // Both paths come from the media folder; formal_location.xml is the serializer
                // copy that Info reads back.
                string locationXml = Paths.GetMediaFilePath("location.xml").LocalPath;
                string formalLocationXml = Paths.GetMediaFilePath("formal_location.xml").LocalPath;
                // If either file is missing, the comparison is skipped and both files are written
                // again.
                if (File.Exists(locationXml) && File.Exists(formalLocationXml))
                {
                    try
                    {
                        //grab the timestamp out of the file
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, LoadXml does not fetch external DTDs or entities
                        // referenced by the file.
                        doc.XmlResolver = null;
                        doc.LoadXml(File.ReadAllText(locationXml));

                        // If either node is missing, SelectSingleNode returns null and reading
                        // InnerXml throws; the catch below logs it and the code falls through to a
                        // rewrite.
                        string time = doc.SelectSingleNode("/LocationInfo/TimeStamp").InnerXml;
                        string faceid = doc.SelectSingleNode("/LocationInfo/FaceID").InnerXml;
                        // The stored TimeStamp was written with the same BitConverter.ToString
                        // form, such as 00-00-00-00-00-00-10-05, and FaceID with the same Guid
                        // ToString. An exact text match on both means nothing changed, so neither
                        // file is rewritten.
                        if (BitConverter.ToString(latestTimeStamp.Value) == time && faceid == faceId)
                            return; //don't update file if the timestamps are the same
                    }
                    catch (Exception e)
                    {
                        // The exception is swallowed on purpose, so a corrupt or partial
                        // location.xml leads to regeneration instead of aborting the update.
                        _logger.Warn("Error reading location.xml during checkin. Will request file again", e);
                    }
                }

                //create new xml object for saving to the system
                StringBuilder xml = new StringBuilder();
                // The declaration says UTF-8, which matches the encoding File.WriteAllText uses by
                // default when the text is saved below.
                xml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                xml.AppendLine("<LocationInfo>");
                // Numeric, Guid and date fields are inserted with string.Format under the current
                // culture and are not escaped; text fields go through XmlEscape, so markup
                // characters in names cannot break the document.
                xml.AppendLine(string.Format("    <FaceID>{0}</FaceID>", locationAwarenessInfo.FaceID));
                xml.AppendLine(string.Format("    <ScreenID>{0}</ScreenID>", locationAwarenessInfo.ScreenID));
                // XmlEscape turns a null or empty value into an empty string, so the element is
                // still written, as <FaceNumber></FaceNumber>.
                xml.AppendLine(string.Format("    <FaceNumber>{0}</FaceNumber>", XmlEscape(locationAwarenessInfo.FaceNumber)));
                xml.AppendLine(string.Format("    <FaceDescription>{0}</FaceDescription>", XmlEscape(locationAwarenessInfo.FaceDescription)));
                xml.AppendLine(string.Format("    <FaceBarcode>{0}</FaceBarcode>", XmlEscape(locationAwarenessInfo.FaceBarcode)));
                xml.AppendLine(string.Format("    <FaceAt>{0}</FaceAt>", XmlEscape(locationAwarenessInfo.FaceAt)));
                xml.AppendLine(string.Format("    <MaterialID>{0}</MaterialID>", locationAwarenessInfo.MaterialID));
                xml.AppendLine(string.Format("    <MaterialName>{0}</MaterialName>", XmlEscape(locationAwarenessInfo.MaterialName)));
                // Coordinates use the current culture's number format, so the decimal separator
                // depends on the machine's culture settings.
                xml.AppendLine(string.Format("    <Longitude>{0}</Longitude>", locationAwarenessInfo.Longitude));
                xml.AppendLine(string.Format("    <Latitude>{0}</Latitude>", locationAwarenessInfo.Latitude));
                xml.AppendLine(string.Format("    <Altitude>{0}</Altitude>", locationAwarenessInfo.Altitude));
                xml.AppendLine(string.Format("    <MediaTypeID>{0}</MediaTypeID>", locationAwarenessInfo.MediaTypeID));
                xml.AppendLine(string.Format("    <MediaTypeName>{0}</MediaTypeName>", XmlEscape(locationAwarenessInfo.MediaTypeName)));
                xml.AppendLine(string.Format("    <MediaTypeGroupID>{0}</MediaTypeGroupID>", locationAwarenessInfo.MediaTypeGroupID));
                xml.AppendLine(string.Format("    <MediaTypeGroupName>{0}</MediaTypeGroupName>", XmlEscape(locationAwarenessInfo.MediaTypeGroupName)));
                xml.AppendLine(string.Format("    <MediaTypeCategoryID>{0}</MediaTypeCategoryID>", locationAwarenessInfo.MediaTypeCategoryID));
                xml.AppendLine(string.Format("    <MediaTypeCategoryName>{0}</MediaTypeCategoryName>", XmlEscape(locationAwarenessInfo.MediaTypeCategoryName)));
                xml.AppendLine(string.Format("    <CompanyID>{0}</CompanyID>", locationAwarenessInfo.CompanyID));
                xml.AppendLine(string.Format("    <CompanyName>{0}</CompanyName>", XmlEscape(locationAwarenessInfo.CompanyName)));
                xml.AppendLine(string.Format("    <AreaID>{0}</AreaID>", locationAwarenessInfo.AreaID));
                xml.AppendLine(string.Format("    <AreaName>{0}</AreaName>", XmlEscape(locationAwarenessInfo.AreaName)));
                xml.AppendLine(string.Format("    <DirectionFacingID>{0}</DirectionFacingID>", locationAwarenessInfo.DirectionFacingID));
                xml.AppendLine(string.Format("    <DirectionFacingName>{0}</DirectionFacingName>", XmlEscape(locationAwarenessInfo.DirectionFacingName)));
                xml.AppendLine(string.Format("    <DirectionFacingAbbreviation>{0}</DirectionFacingAbbreviation>", XmlEscape(locationAwarenessInfo.DirectionFacingAbbreviation)));
                xml.AppendLine(string.Format("    <IlluminationTypeID>{0}</IlluminationTypeID>", locationAwarenessInfo.IlluminationTypeID));
                xml.AppendLine(string.Format("    <IlluminationTypeName>{0}</IlluminationTypeName>", XmlEscape(locationAwarenessInfo.IlluminationTypeName)));
                xml.AppendLine(string.Format("    <FaceLocationTypeID>{0}</FaceLocationTypeID>", locationAwarenessInfo.FaceLocationTypeID));
                xml.AppendLine(string.Format("    <FaceLocationTypeName>{0}</FaceLocationTypeName>", XmlEscape(locationAwarenessInfo.FaceLocationTypeName)));
                xml.AppendLine(string.Format("    <FaceLocationTypeCode>{0}</FaceLocationTypeCode>", locationAwarenessInfo.FaceLocationTypeCode));
                xml.AppendLine(string.Format("    <DEC>{0}</DEC>", locationAwarenessInfo.DEC));
                // Dates are formatted with the current culture's default DateTime pattern; a null
                // nullable value formats as an empty element.
                xml.AppendLine(string.Format("    <SaleableAsOfDate>{0}</SaleableAsOfDate>", locationAwarenessInfo.SaleableAsOfDate));
                xml.AppendLine(string.Format("    <RetiredAsOfDate>{0}</RetiredAsOfDate>", locationAwarenessInfo.RetiredAsOfDate));
                // bool.ToString gives "True" or "False"; lowering it yields "true" or "false", the
                // XML Schema boolean spelling.
                xml.AppendLine(string.Format("    <IsSaleable>{0}</IsSaleable>", locationAwarenessInfo.IsSaleable.ToString().ToLower()));
                xml.AppendLine(string.Format("    <FaceSizeID>{0}</FaceSizeID>", locationAwarenessInfo.FaceSizeID));
                xml.AppendLine(string.Format("    <FaceSizeName>{0}</FaceSizeName>", XmlEscape(locationAwarenessInfo.FaceSizeName)));
                xml.AppendLine(string.Format("    <FaceSizeDimensions>{0}</FaceSizeDimensions>", XmlEscape(locationAwarenessInfo.FaceSizeDimensions)));
                xml.AppendLine(string.Format("    <DisplaySizeDimensions>{0}</DisplaySizeDimensions>", XmlEscape(locationAwarenessInfo.DisplaySizeDimensions)));
                xml.AppendLine(string.Format("    <SiteNumber>{0}</SiteNumber>", XmlEscape(locationAwarenessInfo.SiteNumber)));
                xml.AppendLine(string.Format("    <SiteDescription>{0}</SiteDescription>", XmlEscape(locationAwarenessInfo.SiteDescription)));
                xml.AppendLine(string.Format("    <FaceOrderOnSite>{0}</FaceOrderOnSite>", locationAwarenessInfo.FaceOrderOnSite));
                xml.AppendLine(string.Format("    <PhotoSheetDescription>{0}</PhotoSheetDescription>", XmlEscape(locationAwarenessInfo.PhotoSheetDescription)));
                xml.AppendLine(string.Format("    <PhotoSheetOther>{0}</PhotoSheetOther>", XmlEscape(locationAwarenessInfo.PhotoSheetOther)));
                xml.AppendLine(string.Format("    <PhotoSheetPrimaryAreaLevelID>{0}</PhotoSheetPrimaryAreaLevelID>", locationAwarenessInfo.PhotoSheetPrimaryAreaLevelID));
                xml.AppendLine(string.Format("    <PhotoSheetSecondaryAreaLevelID>{0}</PhotoSheetSecondaryAreaLevelID>", locationAwarenessInfo.PhotoSheetSecondaryAreaLevelID));
                xml.AppendLine(string.Format("    <IsCopyApprovalRequired>{0}</IsCopyApprovalRequired>", locationAwarenessInfo.IsCopyApprovalRequired.ToString().ToLower()));
                xml.AppendLine(string.Format("    <FaceGroupID>{0}</FaceGroupID>", locationAwarenessInfo.FaceGroupID));
                xml.AppendLine(string.Format("    <FaceGroupName>{0}</FaceGroupName>", XmlEscape(locationAwarenessInfo.FaceGroupName)));
                xml.AppendLine(string.Format("    <FacingPostalCode>{0}</FacingPostalCode>", XmlEscape(locationAwarenessInfo.FacingPostalCode)));
                xml.AppendLine(string.Format("    <NetworkID>{0}</NetworkID>", locationAwarenessInfo.NetworkID));
                xml.AppendLine(string.Format("    <NetworkName>{0}</NetworkName>", XmlEscape(locationAwarenessInfo.NetworkName)));
                xml.AppendLine(string.Format("    <StructureTypeID>{0}</StructureTypeID>", locationAwarenessInfo.StructureTypeID));
                xml.AppendLine(string.Format("    <StructureTypeName>{0}</StructureTypeName>", XmlEscape(locationAwarenessInfo.StructureTypeName)));
                xml.AppendLine(string.Format("    <EOI>{0}</EOI>", locationAwarenessInfo.EOI));
                xml.AppendLine(string.Format("    <TABPanelID>{0}</TABPanelID>", locationAwarenessInfo.TABPanelID));
                xml.AppendLine(string.Format("    <ParentAssetID>{0}</ParentAssetID>", locationAwarenessInfo.ParentAssetID));
                xml.AppendLine(string.Format("    <ParentAssetType>{0}</ParentAssetType>", locationAwarenessInfo.ParentAssetType));
                xml.AppendLine(string.Format("    <ParentAssetNumber>{0}</ParentAssetNumber>", XmlEscape(locationAwarenessInfo.ParentAssetNumber)));
                xml.AppendLine(string.Format("    <SiteID>{0}</SiteID>", locationAwarenessInfo.SiteID));
                xml.AppendLine(string.Format("    <LocationID>{0}</LocationID>", locationAwarenessInfo.LocationID));
                xml.AppendLine(string.Format("    <FrameID>{0}</FrameID>", locationAwarenessInfo.FrameID));
                xml.AppendLine(string.Format("    <UseBlueprint>{0}</UseBlueprint>", locationAwarenessInfo.UseBlueprint.ToString().ToLower()));
                xml.AppendLine(string.Format("    <SiteLatitude>{0}</SiteLatitude>", locationAwarenessInfo.SiteLatitude));
                xml.AppendLine(string.Format("    <SiteLongitude>{0}</SiteLongitude>", locationAwarenessInfo.SiteLongitude));
                xml.AppendLine(string.Format("    <BlueprintID>{0}</BlueprintID>", locationAwarenessInfo.BlueprintID));
                xml.AppendLine(string.Format("    <AddressID>{0}</AddressID>", locationAwarenessInfo.AddressID));
                xml.AppendLine(string.Format("    <Address1>{0}</Address1>", XmlEscape(locationAwarenessInfo.Address1)));
                xml.AppendLine(string.Format("    <Address2>{0}</Address2>", XmlEscape(locationAwarenessInfo.Address2)));
                xml.AppendLine(string.Format("    <AddressTypeCode>{0}</AddressTypeCode>", XmlEscape(locationAwarenessInfo.AddressTypeCode)));
                xml.AppendLine(string.Format("    <AddressTypeID>{0}</AddressTypeID>", locationAwarenessInfo.AddressTypeID));
                xml.AppendLine(string.Format("    <AddressTypeName>{0}</AddressTypeName>", XmlEscape(locationAwarenessInfo.AddressTypeName)));
                xml.AppendLine(string.Format("    <StateID>{0}</StateID>", locationAwarenessInfo.StateID));
                // Written without XmlEscape, unlike the other name and code fields, so the value
                // is inserted exactly as received.
                xml.AppendLine(string.Format("    <StateCode>{0}</StateCode>", locationAwarenessInfo.StateCode));
                xml.AppendLine(string.Format("    <StateName>{0}</StateName>", XmlEscape(locationAwarenessInfo.StateName)));
                xml.AppendLine(string.Format("    <City>{0}</City>", XmlEscape(locationAwarenessInfo.City)));
                xml.AppendLine(string.Format("    <PostalCode>{0}</PostalCode>", XmlEscape(locationAwarenessInfo.PostalCode)));
                xml.AppendLine(string.Format("    <LocationNumber>{0}</LocationNumber>", XmlEscape(locationAwarenessInfo.LocationNumber)));
                xml.AppendLine(string.Format("    <LocationDescription>{0}</LocationDescription>", XmlEscape(locationAwarenessInfo.LocationDescription)));
                xml.AppendLine(string.Format("    <FrameNumber>{0}</FrameNumber>", XmlEscape(locationAwarenessInfo.FrameNumber)));
                xml.AppendLine(string.Format("    <FrameDescription>{0}</FrameDescription>", XmlEscape(locationAwarenessInfo.FrameDescription)));
                // This element is what the comparison above reads back on the next response, so
                // its format must stay the same as the one built there.
                xml.AppendLine(string.Format("    <TimeStamp>{0}</TimeStamp>", BitConverter.ToString(latestTimeStamp.Value)));
                xml.AppendLine("</LocationInfo>");

                //generate formal xml
                string formalXml = SerializationHelper.Serialize(locationAwarenessInfo);
                //write file
                string formalLocation = Paths.GetMediaFilePath("formal_location.xml").LocalPath;
                // Both files are written under one lock, so Info cannot read formal_location.xml
                // while it is being replaced. If the first write throws, the second is not
                // attempted.
                lock (_mutex)
                {
                    File.WriteAllText(locationXml, xml.ToString());
                    File.WriteAllText(formalLocation, formalXml);
                }
            }
        }

        /// <summary>
        /// Builds the whole attributes document in memory, grouping attribute rows by face, then
        /// saves it in one call. A null list throws from Select; an empty list yields just the
        /// declaration and an empty faces element.
        /// </summary>
        private void CreateLocationAttributesXml(List<LocationAttributes> locationAttributes)
        {
            // The tag layout sketched below is the general shape. The code actually writes the
            // attribute names "name", "StartDate", "EndDate" and "source", with the value as
            // element text.
            string filePath = Paths.GetMediaFilePath("attributes.xml").LocalPath;
            //With this format
            // <faces>
            //    <face id="">
            //        <attributes>
            //            <attribute name="" startdate="" enddate=""></attribute>
            //        </attributes>
            //    </face>
            // </faces>

            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            // Creating the writer opens and truncates attributes.xml right away, before the
            // document is built and before the lock is taken.
            using (XmlWriter writer = XmlWriter.Create(filePath, settings))
            {
                XmlDocument doc = new XmlDocument();

                //Add the xml declaration
                XmlDeclaration xmldecl;
                // The declaration carries standalone="yes" along with version and encoding.
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                doc.AppendChild(xmldecl);

                //Add the root element (faces)
                XmlElement rootEl = doc.CreateElement("faces");
                doc.AppendChild(rootEl);

                // Distinct keeps the order in which face IDs first appear. For the rows A, A, B
                // this gives two face elements, A then B.
                List<Guid> faceIds = locationAttributes.Select(x => x.FaceID).Distinct().ToList();
                foreach (var faceId in faceIds)
                {
                    //Add the first element (face) which has the faceId
                    XmlElement faceEl = doc.CreateElement("face");
                    faceEl.SetAttribute("id", faceId.ToString());
                    rootEl.AppendChild(faceEl);

                    //Add the second element (attributes)
                    XmlElement attributesEl = doc.CreateElement("attributes");
                    faceEl.AppendChild(attributesEl);

                    //Add the third element (attribute). it has the attribute name, startDate, and endDate
                    var faceAttributes = locationAttributes.Where(x => faceId.Equals(x.FaceID)).ToList();
                    foreach (var faceAttribute in faceAttributes)
                    {
                        XmlElement attributeEl = doc.CreateElement("attribute");
                        attributeEl.SetAttribute("name", faceAttribute.AttributeName);
                        // Start and end dates use the current culture's DateTime.ToString format.
                        // SetAttribute and InnerText escape their values when the document is
                        // saved.
                        attributeEl.SetAttribute("StartDate", faceAttribute.StartDate.ToString());
                        attributeEl.SetAttribute("EndDate", faceAttribute.EndDate.ToString());
                        attributeEl.SetAttribute("source", faceAttribute.AttributeType);
                        attributeEl.InnerText = faceAttribute.AttributeValue;
                        attributesEl.AppendChild(attributeEl);
                    }
                }

                //lock and write the file
                lock (_mutex)
                {
                    // The lock covers only the save. The document was built from the method's own
                    // data, so only the disk write needs to be serialized with the other file
                    // operations.
                    doc.Save(writer);
                }
            }
        }

        /// <summary>
        /// XML Encodes the specified string
        /// </summary>
        /// <param name="unescaped">string to XML encode</param>
        /// <returns>The XML encoded version of the specified string</returns>
        public static string XmlEscape(string unescaped)
        {
            // Both null and empty input give an empty string, so callers never get null back.
            if (string.IsNullOrEmpty(unescaped)) return string.Empty;

            // A scratch document is created on each call only to borrow its escaping; nothing from
            // it is kept.
            XmlDocument doc = new XmlDocument();
            XmlElement node = doc.CreateElement("root");
            // Setting InnerText stores raw text, and InnerXml reads it back escaped. For example,
            // "A & B <1>" becomes "A &amp; B &lt;1&gt;".
            node.InnerText = unescaped;
            return node.InnerXml;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the latest location awareness data, loading it from the
        /// saved file when none was received yet.
        /// </summary>
        public LocationInfo Info
        {
            get
            {
                // Fast path: once the cache is set, callers return without taking the lock.
                if (_lastCheckinAwarenessInfo != null) return _lastCheckinAwarenessInfo;

                lock (_mutex)
                {
                    // Checked again under the lock, because OnResponse or another caller may have
                    // filled the cache while this thread was waiting.
                    if (_lastCheckinAwarenessInfo != null) return _lastCheckinAwarenessInfo;

                    string filePath = Paths.GetMediaFilePath("formal_location.xml").LocalPath;

                    if (File.Exists(filePath))
                    {
                        // The file was produced by SerializationHelper.Serialize in OnResponse,
                        // and the result is cached so later calls skip the disk.
                        _lastCheckinAwarenessInfo = SerializationHelper.Deserialize<LocationInfo>(File.ReadAllText(filePath));
                        return _lastCheckinAwarenessInfo;
                    }
                    // With no file, a fresh empty LocationInfo is returned and not cached, so each
                    // call tries the file again until data arrives.
                    return new LocationInfo();
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes
        /// </summary>
        public void Dispose()
        {
            // Runs the shared path with disposing set to true, then stops the finalizer from
            // calling it again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes
        /// </summary>
        /// <param name="disposing"></param>
        public void Dispose(bool disposing)
        {
            // Repeated calls, from either Dispose or the finalizer, return at once. The fields
            // shown hold no handles to release, so disposal only records the flag.
            if (_disposed) return;
            _disposed = true;
        }

        /// <summary>
        /// Set once by Dispose(bool) and never cleared.
        /// </summary>
        private bool _disposed;

        #endregion IDisposable
    }
}

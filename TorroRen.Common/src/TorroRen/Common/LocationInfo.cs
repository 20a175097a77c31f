/*
 * Describes one display face and its surroundings as a flat serializable record: identifiers,
 * names and codes for the face, site, location, frame, address, media type and network, plus
 * coordinates, sale dates and a list of dated attributes. Every member is a plain auto-property
 * with no checks, so consumers handle nulls themselves. Most identifiers and measures are
 * nullable, so a missing value arrives as null rather than as a zero Guid or 0.0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// The contract namespace is part of the serialized form, so changing it stops payloads written
    /// under the old namespace from matching this type. It differs from the namespace used by
    /// ChannelSubLoop.
    /// </summary>
    [DataContract(Namespace = "http://www.splashplayer.example/splashplayer/")]
    public sealed class LocationInfo : BaseDataTransferObject
    {
        #region Data members

        [DataMember()]
        public Guid? FaceID { get; set; }
        [DataMember()]
        public Guid? ScreenID { get; set; }
        /// <summary>
        /// The six timestamp members are opaque byte arrays that nothing here reads or compares,
        /// and any of them may be null.
        /// </summary>
        [DataMember()]
        public byte[] FaceTimeStamp { get; set; }
        [DataMember()]
        public byte[] SiteTimeStamp { get; set; }        
        [DataMember()]
        public byte[] LocationTimeStamp { get; set; }
        [DataMember()]
        public byte[] VehicleTimeStamp { get; set; }
        [DataMember()]
        public byte[] FrameTimeStamp { get; set; }
        [DataMember()]
        public byte[] SiteAddressTimeStamp { get; set; } 
        /// <summary>
        /// Face number, barcode and similar identifiers are kept as strings, so leading zeros and
        /// letters are preserved and no format is enforced.
        /// </summary>
        [DataMember()]
        public string FaceNumber { get; set; }
        [DataMember()]
        public string FaceDescription { get; set; }
        [DataMember()]
        public string FaceBarcode { get; set; }
        [DataMember()]
        public string FaceAt { get; set; }
        [DataMember()]
        public Guid? MaterialID { get; set; }
        [DataMember()]
        public string MaterialName { get; set; }
        /// <summary>
        /// Coordinates are nullable doubles with no range check, so out-of-range or absent values
        /// reach consumers unchanged.
        /// </summary>
        [DataMember()]
        public double? Longitude { get; set; }
        [DataMember()]
        public double? Latitude { get; set; }
        [DataMember()]
        public double? Altitude { get; set; }
        /// <summary>
        /// Related entities appear as an ID plus a denormalized name, and sometimes a code, so
        /// readers need no lookup. This class does not keep each pair consistent.
        /// </summary>
        [DataMember()]
        public Guid? MediaTypeID { get; set; }
        [DataMember()]
        public string MediaTypeName { get; set; }
        [DataMember()]
        public Guid? MediaTypeGroupID { get; set; }
        [DataMember()]
        public string MediaTypeGroupName { get; set; }
        [DataMember()]
        public Guid? MediaTypeCategoryID { get; set; }
        [DataMember()]
        public string MediaTypeCategoryName { get; set; }
        [DataMember()]
        public Guid? CompanyID { get; set; }
        [DataMember()]
        public string CompanyName { get; set; }
        [DataMember()]
        public Guid? AreaID { get; set; }
        [DataMember()]
        public string AreaName { get; set; }
        [DataMember()]
        public Guid? DirectionFacingID { get; set; }
        [DataMember()]
        public string DirectionFacingName { get; set; }
        [DataMember()]
        public string DirectionFacingAbbreviation { get; set; }
        [DataMember()]
        public Guid? IlluminationTypeID { get; set; }
        [DataMember()]
        public string IlluminationTypeName { get; set; }
        [DataMember()]
        public Guid? FaceLocationTypeID { get; set; }
        [DataMember()]
        public string FaceLocationTypeName { get; set; }
        [DataMember()]
        public string FaceLocationTypeCode { get; set; }
        [DataMember()]
        public decimal? DEC { get; set; }
        /// <summary>
        /// Sale and retirement dates are nullable and independent of IsSaleable, and nothing here
        /// derives one from the others.
        /// </summary>
        [DataMember()]
        public DateTime? SaleableAsOfDate { get; set; }
        [DataMember()]
        public DateTime? RetiredAsOfDate { get; set; }
        [DataMember()]
        public bool? IsSaleable { get; set; }
        [DataMember()]
        public Guid? FaceSizeID { get; set; }
        [DataMember()]
        public string FaceSizeName { get; set; }
        [DataMember()]
        public string FaceSizeDimensions { get; set; }
        [DataMember()]
        public string DisplaySizeDimensions { get; set; }
        [DataMember()]
        public string SiteNumber { get; set; }
        [DataMember()]
        public string SiteDescription { get; set; }
        /// <summary>
        /// The order is a string, so sorting by it orders text: "10" comes before "2".
        /// </summary>
        [DataMember()]
        public string FaceOrderOnSite { get; set; }
        [DataMember()]
        public string PhotoSheetDescription { get; set; }
        [DataMember()]
        public string PhotoSheetOther { get; set; }
        [DataMember()]
        public Guid? PhotoSheetPrimaryAreaLevelID { get; set; }
        [DataMember()]
        public Guid? PhotoSheetSecondaryAreaLevelID { get; set; }
        [DataMember()]
        public bool? IsCopyApprovalRequired { get; set; }
        [DataMember()]
        public Guid? FaceGroupID { get; set; }
        [DataMember()]
        public string FaceGroupName { get; set; }
        [DataMember()]
        public string FacingPostalCode { get; set; }
        [DataMember()]
        public Guid? NetworkID { get; set; }
        [DataMember()]
        public string NetworkName { get; set; }
        [DataMember()]
        public Guid? StructureTypeID { get; set; }
        [DataMember()]
        public string StructureTypeName { get; set; }
        [DataMember()]
        public decimal? EOI { get; set; }
        [DataMember()]
        public string TABPanelID { get; set; }
        [DataMember()]
        public Guid? ParentAssetID { get; set; }
        [DataMember()]
        public string ParentAssetType { get; set; }
        [DataMember()]
        public string ParentAssetNumber { get; set; }
        [DataMember()]
        public Guid? SiteID { get; set; }
        [DataMember()]
        public Guid? LocationID { get; set; }
        [DataMember()]
        public Guid? FrameID { get; set; }
        [DataMember()]
        public bool? UseBlueprint { get; set; }
        /// <summary>
        /// Site coordinates are stored apart from the face's own Latitude and Longitude, so the two
        /// pairs can differ, or one can be null while the other is set.
        /// </summary>
        [DataMember()]
        public double? SiteLatitude { get; set; }
        [DataMember()]
        public double? SiteLongitude { get; set; }
        [DataMember()]
        public Guid? BlueprintID { get; set; }
        [DataMember()]
        public Guid? AddressID { get; set; }
        [DataMember()]
        public string Address1 { get; set; }
        [DataMember()]
        public string Address2 { get; set; }
        [DataMember()]
        public string AddressTypeCode { get; set; }
        [DataMember()]
        public Guid? AddressTypeID { get; set; }
        [DataMember()]
        public string AddressTypeName { get; set; }
        [DataMember()]
        public Guid? StateID { get; set; }
        [DataMember()]
        public string StateCode { get; set; }
        [DataMember()]
        public string StateName { get; set; }
        [DataMember()]
        public string City { get; set; }
        [DataMember()]
        public string PostalCode { get; set; }
        [DataMember()]
        public string LocationNumber { get; set; }
        [DataMember()]
        public string LocationDescription { get; set; }
        [DataMember()]
        public string FrameNumber { get; set; }
        [DataMember()]
        public string FrameDescription { get; set; }
        /// <summary>
        /// Unlike most flags here, this one is non-nullable, so a payload that omits it yields
        /// false.
        /// </summary>
        [DataMember()]
        public bool LocationAttIsGenerated { get; set; }
        /// <summary>
        /// Nothing here initializes the list, so it is null unless set or deserialized.
        /// </summary>
        [DataMember()]
        public List<LocationAttributes> LocationAttributes { get; set; }

        #endregion
    }

    /// <summary>
    /// One dated name/value pair. StartDate and EndDate are nullable, so either bound may be open,
    /// and the class never compares them.
    /// </summary>
    public class LocationAttributes
    {
        #region Data members

        [DataMember()]
        public string AttributeName { get; set; }
        [DataMember()]
        public string AttributeValue { get; set; }
        [DataMember()]
        public DateTime? StartDate { get; set; }
        [DataMember()]
        public DateTime? EndDate { get; set; }
        [DataMember()]
        public string AttributeType { get; set; }
        /// <summary>
        /// This FaceID is a non-nullable Guid, so an unset value is Guid.Empty rather than null,
        /// unlike LocationInfo.FaceID.
        /// </summary>
        [DataMember]
        public Guid FaceID { get; set; }

        #endregion
    }
}

/*
 * Classes that XmlSerializer fills from a VAST document. The root VAST holds Ad elements, and each
 * Ad's Item is either a VASTADInLine or a VASTADWrapper. An inline ad gives impressions and Linear
 * creatives, each with a duration, tracking URLs and media files. A wrapper gives the next
 * VASTAdTagURI, its own impressions and tracking URLs. Setters on URL-bearing text trim it, so
 * line breaks and spaces around CDATA values are removed on read. Duration and the tracking event
 * are kept as the raw XML text and turned into a DateTime or an enum value, while Extensions keeps
 * the raw XmlElements for callers to read themselves.
 */
namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Models {
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    // The VAST document classes the enums in VAST_1.4.xsd.cs belong to: only the elements the player reads.
    // Element and attribute names are VAST's own (2.0, 3.0 and 4.x share them), so real documents deserialise;
    // elements not declared here are skipped by the XmlSerializer.

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class VAST {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Ad")]
        public VASTAD[] Ad { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTAD {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("InLine", typeof(VASTADInLine))]
        [System.Xml.Serialization.XmlElementAttribute("Wrapper", typeof(VASTADWrapper))]
        public object Item { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADWrapper {

        /// <summary>
        /// Holds the trimmed tag URI; null stays null, so a Wrapper with no VASTAdTagURI element
        /// leaves it null rather than empty.
        /// </summary>
        private string vastAdTagUriField;

        /// <remarks/>
        public string VASTAdTagURI {
            get { return this.vastAdTagUriField; }
            // XmlSerializer passes the element text as written, including surrounding whitespace:
            // " \n abc \n " is stored as "abc".
            set { this.vastAdTagUriField = value != null ? value.Trim() : null; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Impression")]
        public string[] Impression { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Creative", IsNullable=false)]
        public VASTADWrapperCreative[] Creatives { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Extension", IsNullable=false)]
        public Extensions_typeExtension[] Extensions { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADWrapperCreative {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Linear", typeof(VASTADWrapperCreativeLinear))]
        public object Item { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADWrapperCreativeLinear {

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Tracking", IsNullable=false)]
        public TrackingEvents_typeTracking[] TrackingEvents { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADInLine {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Impression")]
        public Impression_type[] Impression { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Creative", IsNullable=false)]
        public VASTADInLineCreative[] Creatives { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Extension", IsNullable=false)]
        public Extensions_typeExtension[] Extensions { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    public partial class Impression_type {

        /// <summary>
        /// Trimmed impression URL text of an InLine Impression element.
        /// </summary>
        private string valueField;

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get { return this.valueField; }
            // Trimming here means the URL can be requested as is; an element containing only
            // whitespace becomes an empty string, not null.
            set { this.valueField = value != null ? value.Trim() : null; }
        }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADInLineCreative {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Linear", typeof(VASTADInLineCreativeLinear))]
        public object Item { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADInLineCreativeLinear {

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public System.DateTime Duration { get; set; }

        /// <summary>VAST's HH:MM:SS[.mmm], read into <see cref="Duration"/> (as the time of day of DateTime.MinValue).</summary>
        [System.Xml.Serialization.XmlElementAttribute("Duration")]
        public string DurationText {
            // Prints the time of day only, always with milliseconds: a value read from "00:00:15"
            // is written back as "00:00:15.000".
            get { return this.Duration.ToString("HH:mm:ss.fff"); }
            // Parses with the invariant culture, so a decimal point, not a comma, separates
            // seconds from milliseconds: "00:00:15.500" gives 15.5 seconds.
            set {
                // Receives the parsed span; it is only used when TryParse succeeds.
                TimeSpan span;
                // A null or unparsable value does not throw: Duration becomes DateTime.MinValue,
                // which callers see as a zero duration (time of day 00:00:00).
                this.Duration = TimeSpan.TryParse((value ?? "").Trim(), System.Globalization.CultureInfo.InvariantCulture, out span)
                    ? System.DateTime.MinValue.Add(span) : System.DateTime.MinValue;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Tracking", IsNullable=false)]
        public TrackingEvents_typeTracking[] TrackingEvents { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("MediaFile", IsNullable=false)]
        public VASTADInLineCreativeLinearMediaFile[] MediaFiles { get; set; }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class VASTADInLineCreativeLinearMediaFile {

        /// <summary>
        /// Trimmed media file URL. The attributes around it are plain strings, so a non-numeric
        /// bitrate, width or height still deserialises; the bool attributes have *Specified
        /// companions that XmlSerializer sets when the attribute is present and checks before
        /// writing it.
        /// </summary>
        private string valueField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string bitrate { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string minBitrate { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string maxBitrate { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string width { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string height { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool scalable { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool scalableSpecified { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool maintainAspectRatio { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool maintainAspectRatioSpecified { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string codec { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string apiFramework { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get { return this.valueField; }
            // Same trimming as the other URL texts, so whitespace around CDATA does not end up in
            // the media URL.
            set { this.valueField = value != null ? value.Trim() : null; }
        }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class TrackingEvents_typeTracking {

        private string eventName;
        /// <summary>
        /// Trimmed tracking URL text.
        /// </summary>
        private string valueField;

        /// <summary>The event; one VAST names but the enum doesn't (VAST 4's "loaded", ...) reads as an undefined value.</summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public TrackingEvents_typeTrackingEvent @event {
            // Parsed on each read, not stored, so an event name the enum lacks is kept as text and
            // survives a write back through eventText.
            get {
                // Out target for TryParse.
                TrackingEvents_typeTrackingEvent parsed;
                // TryParse is case-sensitive here and also accepts numeric text, which is why
                // IsDefined is checked too: text for a number the enum does not declare, or null,
                // yields (TrackingEvents_typeTrackingEvent)(-1), which matches no declared event.
                return Enum.TryParse(this.eventName, out parsed) && Enum.IsDefined(typeof(TrackingEvents_typeTrackingEvent), parsed)
                    ? parsed : (TrackingEvents_typeTrackingEvent)(-1);
            }
            // Stores the enum name; setting the -1 value stores "-1", which the getter parses back
            // to -1 because IsDefined fails.
            set { this.eventName = value.ToString(); }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("event")]
        public string eventText {
            get { return this.eventName; }
            // Trims so that an attribute such as " start " would match an enum name by TryParse in
            // the getter.
            set { this.eventName = value != null ? value.Trim() : null; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get { return this.valueField; }
            // Same trimming as the other URL texts.
            set { this.valueField = value != null ? value.Trim() : null; }
        }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class Extensions_typeExtension {

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public XmlElement[] Any { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public XmlAttribute[] AnyAttr { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Elnero.Playback.LoopGenerator.Enumerations;

namespace Elnero.Playback.LoopGenerator.Models {
    [DebuggerDisplay("Name = {DebuggerDetails()}")]
    public class Spot
    {
        public IEnumerable<Design> Bundle { get; set; }

        /// <summary>Booking ID or null if not a booked spot</summary>
        public Guid? BookingID { get; set; }

        /// <summary> Unique identifiyer for this spot that enables multiple to be posted by different origins, while still being identifiable separately; can be null </summary>
        public Guid? TakeOverID { get; set; }

        /// <summary>Seconds between spot start and end</summary>
        public int DurationS { get; set; }

        /// <summary>Degree of saturation: 1=full saturation, 0=no booking</summary>
        public float Saturation { get; set; }

        /// <summary>
        /// Booking ID of the next spot to be played if this one is skipped/interrupted; used to make sure the order is equal across connected screens to avoid content conflicts
        /// </summary>
        public Guid? FollowedByBookingID { get; set; }

        public int ChannelOrder { get; set; }
        public int ChannelDuration { get; set; }
        public Guid? ChannelID { get; set; }

        public bool IsBumpableByProgrammatic { get; set; } // So that similar programmatic ads shown immediately after the booking in the same loop do not have a spot

        public object OriginalSpot { get; set;  } // used to keep track of the same spot when only the duration of it has been modified; is the original unmodified spot

        public IList<Guid> SeparationCategoryIDs { get; set; }
        
        public IList<Guid> ContentCategories
        {
            get
            {
                if (Bundle.Any())
                {
                    var designContentCategories = Bundle.First().DesignContentCategories;
                    if (designContentCategories != null &&  designContentCategories.Any())
                        return designContentCategories;

                    if(SeparationCategoryIDs != null && SeparationCategoryIDs.Any())
                        return SeparationCategoryIDs;
                }

                return new List<Guid>();
            }
        }
        public void UpdateContentCategories(IList<Guid> contentCategories)
        {
            if (Bundle.Any())
            {
                var designContentCategories = Bundle.First().DesignContentCategories;
                if (designContentCategories != null && designContentCategories.Any())
                {
                    Bundle.First().UpdateContentCategories(contentCategories);
                    return;
                }

                if (SeparationCategoryIDs != null && SeparationCategoryIDs.Any())
                {
                    SeparationCategoryIDs.Clear();
                    ((List<Guid>)SeparationCategoryIDs).AddRange(contentCategories);
                    return;
                }

                Bundle.First().UpdateContentCategories(contentCategories);
            }
        }

        public ContentBookingType ContentBookingType
        {
            get
            {
                if (!Bundle.Any())
                {
                    if (IsBumpableByProgrammatic)
                        return ContentBookingType.Programmatic;
                    return ContentBookingType.Unknown;
                }
                var first = Bundle.First();
                if (first.ContentTypeID == ContentType.Advertising)
                    return ContentBookingType.Advertising;
                if (first.ContentTypeID == ContentType.Editorial)
                    return ContentBookingType.Editorial;
                if (first.ContentTypeID == ContentType.Filler)
                    return ContentBookingType.Filler;
                return ContentBookingType.Unknown;
            }
        }
        public void UpdateBundleDesigns(List<Design> bundleDesigns)
        {
            Bundle = bundleDesigns.AsReadOnly();
        }
        private string DebuggerDetails()
        {
            string type, designId;
            if (Bundle.Any())
            {
                bool isBooked = BookingID.HasValue && BookingID.Value != Guid.Empty;
                var first = Bundle.First();
                designId = first.DesignID.ToString();
                if (first.ContentTypeID == ContentType.Advertising)
                {
                    type = "Advertising";
                }
                else if (first.ContentTypeID == ContentType.Editorial)
                {
                    type = isBooked ? "Booked Editorial" : "Floating Editorial";
                }
                else if (first.ContentTypeID == ContentType.Filler)
                {
                    type = isBooked ? "Booked Filler" : "Floating Filler";
                }
                else
                {
                    type = "<empty>";
                    designId = "<none>";
                }
            }
            else
            {
                type = "<empty>";
                designId = "<none>";
            }

            return string.Format("{0} designs in Bundle {1} {2}. Design: {3}", Bundle.Count(),type, Bundle.Any()?Bundle.First().BundleID.ToString():"<no ID>", designId);
        }
    }
}

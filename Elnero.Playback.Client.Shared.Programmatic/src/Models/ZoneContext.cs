/*
 * Describes a zone by ID, width, height, latitude and longitude, plus a list of slave zone IDs.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    public class ZoneContext
    {
        public Guid ZoneID { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float Latitude { get; set; }
        public float Longitude { get; set; }
        public List<Guid> SlaveZoneIDs { get; set; }
    }
}

/*
 * Holds one display condition for a design: the link and properties of the data it reads, an
 * operator ID with the value to compare against, the dynamic content type, and whether it joins
 * other conditions with AND.
 */
using System;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    public class DesignCondition : IDesignCondition
    {
        #region Properties
        public Guid DesignConditionID { get; set; }
        public Guid DesignID { get; set; }
        public string Link { get; set; }
        public string Properties { get; set; }
        public Guid DesignConditionOperatorID { get; set; }
        public string Value { get; set; }
        public Guid DynamicContentTypeID { get; set; }
        public bool IsLogicalOperatorAnd { get; set; }
        #endregion Properties
    }
}

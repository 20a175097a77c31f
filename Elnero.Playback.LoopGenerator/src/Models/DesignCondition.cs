/*
 * Plain settable record of one condition tied to a design by DesignID; it holds no logic.
 */
using System;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class DesignCondition
    {
        public Guid DesignConditionID { get; set; }

        public Guid DesignID { get; set; }

        public string Link { get; set; }

        /// <summary>
        /// Properties and Value stay raw strings; nothing here parses or checks them.
        /// </summary>
        public string Properties { get; set; }

        public Guid DesignConditionOperatorID { get; set; }

        public string Value { get; set; }

        public Guid DynamicContentTypeID { get; set; }

        public bool IsLogicalOperatorAnd { get; set; }
    }
}

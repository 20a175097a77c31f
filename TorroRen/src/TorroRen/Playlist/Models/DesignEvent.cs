using System;
using Elnero.Playback.Client.Shared.Enumerations;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    /// <summary>
    /// Defines the <see cref="DesignEvent" />
    /// </summary>
    public class DesignEvent : IDesignEvent
    {
        /// <summary>
        /// Gets or sets the DesignEventID
        /// </summary>
        public Guid DesignEventID { get; set; }

        /// <summary>
        /// Gets or sets the DesignID
        /// </summary>
        public Guid DesignID { get; set; }

        /// <summary>
        /// Gets or sets the ExecutionProgress
        /// </summary>
        public ExecutionProgress ExecutionProgress { get; set; }

        /// <summary>
        /// Gets or sets the ActionCode
        /// </summary>
        public string ActionCode { get; set; }

        /// <summary>
        /// Gets or sets the Params
        /// </summary>
        public string Params { get; set; }
    }
}

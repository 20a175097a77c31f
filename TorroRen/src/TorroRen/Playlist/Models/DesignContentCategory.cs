namespace TorroRen.Playlist.Models
{
    using TorroRen.Playlist.Interfaces;
    using System;

    /// <summary>
    /// Defines the <see cref="DesignContentCategory" />
    /// </summary>
    public class DesignContentCategory : IDesignContentCategory
    {
        /// <summary>
        /// Gets or sets the DesignContentCategoryID
        /// </summary>
        public Guid DesignContentCategoryID { get; set; }

        /// <summary>
        /// Gets or sets the DesignID
        /// </summary>
        public Guid DesignID { get; set; }

        /// <summary>
        /// Gets or sets the ContentCategoryID
        /// </summary>
        public Guid ContentCategoryID { get; set; }
    }
}

namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    /// <summary>
    /// Represents Forward and store attributes
    /// </summary>
    public class ForwardAndStoreAttributes
    {
        /// <summary>
        /// Gets or sets the FTP server URL.
        /// </summary>
        /// <value>
        /// The FTP server URL.
        /// </value>
        public string FtpServerUrl { get; set; }

        /// <summary>
        /// Gets or sets the FTP username.
        /// </summary>
        /// <value>
        /// The FTP username.
        /// </value>
        public string FtpUsername { get; set; }

        /// <summary>
        /// Gets or sets the FTP password.
        /// </summary>
        /// <value>
        /// The FTP password.
        /// </value>
        public string FtpPassword { get; set; }

        /// <summary>
        /// Gets or sets the local folder.
        /// </summary>
        /// <value>
        /// The local folder.
        /// </value>
        public string LocalFolder { get; set; }

        /// <summary>
        /// Gets or sets the remote folder.
        /// </summary>
        /// <value>
        /// The remote folder.
        /// </value>
        public string FtpFolder { get; set; }
    }
}

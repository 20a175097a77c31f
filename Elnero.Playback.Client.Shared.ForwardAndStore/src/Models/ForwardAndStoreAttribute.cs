namespace Elnero.Playback.Client.Shared.ForwardAndStore.Models
{
	public class ForwardAndStoreAttribute
    {
        // Where files are located
        public string FtpServerUrl { get; set; }
        // Username
        public string FtpUsername { get; set; }
        // Password
        public string FtpPassword { get; set; }
        // The destination dir on player
        public string LocalFolder { get; set; }
        // Where files are located on remote server (ftp server)
        public string FtpFolder { get; set; }
    }
}

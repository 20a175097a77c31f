/*
 * A remote server and directory pair naming one stored folder.
 */
namespace Elnero.Playback.Client.Shared.ForwardAndStore.Models
{
    public class FtpDirectoryInfo
    {
		public string FtpServer { get; set; }
		public string FtpDirectory { get; set; }
	}
}

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    public class FtpHelperConfiguration
    {
        public bool UseFluentFtp { get; set; }

        public bool UseOutOfProcessFluentFtp { get; set; }

        public bool UseModify { get; set; }

        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPassword { get; set; }

        public bool WithExtraLogs { get; set; }
    }
}

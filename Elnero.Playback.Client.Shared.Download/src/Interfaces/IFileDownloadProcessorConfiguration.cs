/*
 * Settings shared by download processors, covering transfer sizing and concurrency, the temp
 * folder, cloud extender routing, the FTP library choice and an optional proxy.
 */
using System;

namespace Elnero.Playback.Client.Shared.Download.Interfaces
{
    public interface IFileDownloadProcessorConfiguration
    {
        int ChunkSize { get; }
        Uri DownloadTempPath { get; }
        int MaxSimultaneousDownloads { get; }
        
        bool IsBehindCloudExtender { get; }
        string CloudExtenderIP { get; }
        int CloudExtenderPort { get; }

        bool MustPerformFileDownloadGroupCleanup { get; }
        bool UseFluentFtp { get; }
        bool UseOutOfProcessFluentFtp { get; }

        IFtpProxyInfo FtpProxyInfo { get; }
    }
}

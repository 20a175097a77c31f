/*
 * Supplies download settings by holding caller-supplied delegates and re-evaluating them on each
 * property read, so most values follow their source instead of being fixed when the object is
 * built. Only the temp path and the cleanup flag are fixed per instance.
 */
using System;
using Elnero.Playback.Client.Shared.Download.Interfaces;

namespace Elnero.Playback.Client.Shared.Download
{
    public class FileDownloadProcessorConfiguration : IFileDownloadProcessorConfiguration
    {
        /// <summary>
        /// Each callback-backed getter below invokes its delegate on every read. Two reads of
        /// ChunkSize can therefore differ if the source value changes between them.
        /// </summary>
        private readonly Func<int> _chunkSizeCallback;

        // ReSharper disable once ConvertToAutoProperty
        public int ChunkSize => _chunkSizeCallback.Invoke();
        private readonly Func<int> _maxSimultaneousDownloadsCallback;

        // ReSharper disable once ConvertToAutoProperty
        public int MaxSimultaneousDownloads => _maxSimultaneousDownloadsCallback.Invoke();
        private readonly Func<bool> _isBehindCloudExtenderCallback;

        // ReSharper disable once ConvertToAutoProperty
        public bool IsBehindCloudExtender => _isBehindCloudExtenderCallback.Invoke();
        private readonly Func<string> _cloudExtenderIPCallback;

        // ReSharper disable once ConvertToAutoProperty
        public string CloudExtenderIP => _cloudExtenderIPCallback.Invoke();
        private readonly Func<int> _cloudExtenderPortCallback;

        // ReSharper disable once ConvertToAutoProperty
        public int CloudExtenderPort => _cloudExtenderPortCallback.Invoke();

        /// <summary>
        /// These three delegates are called directly instead of through Invoke. The effect is the
        /// same: they are evaluated again on each read.
        /// </summary>
        private readonly Func<bool> _useFluentFtpCallback;
        private readonly Func<bool> _useOutOfProcessFluentFtpCallback;
        private readonly Func<IFtpProxyInfo> _ftpProxyInfoCallback;

        public bool UseFluentFtp => _useFluentFtpCallback();

        public bool UseOutOfProcessFluentFtp => _useOutOfProcessFluentFtpCallback();

        public IFtpProxyInfo FtpProxyInfo => _ftpProxyInfoCallback();

        /// <summary>
        /// No argument is checked for null. A null delegate is noticed only when its property is
        /// first read, as a NullReferenceException, not here.
        /// </summary>
        public FileDownloadProcessorConfiguration(Func<int> chunkSizeCallback, Uri downloadTempPathCallback,
            Func<int> maxSimultaneousDownloadsCallback, Func<bool> isBehindCloudExtenderCallback,
            Func<string> cloudExtenderIPCallback, Func<int> cloudExtenderPortCallback, Func<IFtpProxyInfo> ftpProxyInfoCallback,
            Func<bool> useFluentFtp, Func<bool> useOutOfProcessFluentFtp)
        {
            _chunkSizeCallback = chunkSizeCallback;
            // Despite its parameter name, the temp path is a plain Uri stored once. Unlike the
            // other settings, it never changes after construction.
            DownloadTempPath = downloadTempPathCallback;
            _maxSimultaneousDownloadsCallback = maxSimultaneousDownloadsCallback;
            _isBehindCloudExtenderCallback = isBehindCloudExtenderCallback;
            _cloudExtenderIPCallback = cloudExtenderIPCallback;
            _cloudExtenderPortCallback = cloudExtenderPortCallback;
            _ftpProxyInfoCallback = ftpProxyInfoCallback;
            _useFluentFtpCallback = useFluentFtp;
            _useOutOfProcessFluentFtpCallback = useOutOfProcessFluentFtp;
        }

        public Uri DownloadTempPath { get; }

        /// <summary>
        /// This is true for every instance, because no constructor argument sets it.
        /// </summary>
        public bool MustPerformFileDownloadGroupCleanup { get; } = true;
    }
}

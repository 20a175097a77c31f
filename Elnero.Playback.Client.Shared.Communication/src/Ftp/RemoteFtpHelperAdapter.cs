using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Remote = Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    /// <summary>
    /// Serves an FtpDownloader helper (in this process or over Remoting) as an IFtpHelper: maps the
    /// protocol and the results, and its not-found and parsing exceptions to this assembly's.
    /// </summary>
    internal class RemoteFtpHelperAdapter : IFtpHelper
    {
        private readonly Remote.IRemoteFtpHelper _helper;

        public RemoteFtpHelperAdapter(Remote.IRemoteFtpHelper helper)
        {
            _helper = helper;
        }

        public void Connect(string server, string userName, string password, Protocol protocol)
        {
            Call(() => { _helper.Connect(server, userName, password, protocol == Protocol.Ftps ? Remote.FtpEncryption.Ftps : Remote.FtpEncryption.Ftp); return true; });
        }

        public void Disconnect()
        {
            Call(() => { _helper.Disconnect(); return true; });
        }

        public IEnumerable<FtpFileResult> GetFilesWithLastModifiedDateBulk(string directory, bool recursive, List<Regex> fileSearch)
        {
            // The patterns go as strings: the helper may sit in another process.
            var results = Call(() => _helper.GetFilesWithLastModifiedDateBulk(directory, recursive, fileSearch?.Select(x => x.ToString()).ToList()));
            return results.Select(x => new FtpFileResult
            {
                Filename = x.Filename,
                Path = x.Path,
                Timestamp = x.Timestamp,
                UsePreciseCheck = x.UsePreciseCheck,
                IsForwardAndPlayFile = x.IsForwardAndPlayFile
            }).ToList();
        }

        public DateTime? GetFileLastModifiedDateTime(string path)
        {
            return Call(() => _helper.GetFileLastModifiedDateTime(path));
        }

        public void Dispose()
        {
            Call(() => { _helper.Dispose(); return true; });
        }

        private static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Remote.FluentTargetNotFoundException e)
            {
                throw new TargetNotFoundException(e);
            }
            catch (Remote.FluentFtpParsingException e)
            {
                throw new FtpParsingException(e.Message, e);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    public interface IFtpHelper : IDisposable
    {
        void Connect(string server, string userName, string password, Protocol protocol);

        void Disconnect();

        /// <summary>
        /// Lists the files under directory (with their modification times) whose names match one of
        /// the patterns; all files when there are none.
        /// </summary>
        IEnumerable<FtpFileResult> GetFilesWithLastModifiedDateBulk(string directory, bool recursive, List<Regex> fileSearch);

        /// <summary>
        /// The server's precise modification time of a file, or null when it cannot be had.
        /// </summary>
        DateTime? GetFileLastModifiedDateTime(string path);
    }
}

/*
 * A plain pair of a file's URN and its checksum, used for checksum verification.
 */
using Elnero.Playback.Client.Shared.Tasks;

namespace TorroRen.Library
{
    class DiskFile : IDiskFile, IChecksumVerifiable
    {
        #region IDiskFile interface

        public string URN { get; set; }
        public string Checksum { get; set; }

        #endregion
    }
}

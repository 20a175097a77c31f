/*
 * Event argument types that hand either a whole download group or a single file download to event
 * handlers; their constructors are internal, so only this assembly creates them.
 */
using System;
using models = Elnero.Playback.Client.Shared.Download.Models;

namespace Elnero.Playback.Client.Shared.Download.EventArgs
{
    public class FileDownloadGroupEventArgs
        : System.EventArgs
    {
        public models.FileDownloadGroup Group { get; }

        internal FileDownloadGroupEventArgs(models.FileDownloadGroup group)
        {
            this.Group = group;
        }
    }
    public class FileDownloadEventArgs : System.EventArgs
    {
        public models.FileDownload File { get; }

        internal FileDownloadEventArgs(models.FileDownload file)
        {
            this.File = file;
        }
    }
}

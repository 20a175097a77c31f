/*
 * Groups file downloads under a fresh identifier so they can be tracked as a unit and tested for
 * completion together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.Client.Shared.Download.Models
{
    public class FileDownloadGroup
    {
        public Guid GroupID { get; }

        public List<FileDownload> Files { get; }

        public Boolean ReadyToBeProcessed { get; set; }

        public FileDownloadGroup(List<FileDownload> files)
        {
            this.GroupID = Guid.NewGuid();
            // Stores the caller's list itself, not a copy.
            this.Files = files;
        }

        private readonly object _mutex = new object();

        /// <summary>
        /// An empty Files list counts as all downloaded.
        /// </summary>
        public Boolean AreAllFilesDownloaded
        {
            get
            {
                lock (this._mutex)
                {
                    return this.Files.All(x => x.Status == Enumerations.FileDownloadStatus.Completed);
                }
            }
        }
    }
}

/*
 * Queues FTP and HTTP file downloads, runs up to a configured number at once, and reports results
 * per file or per group. A file sits in one of four collections guarded by _mutex: pending, active
 * (with its processor), failed, or waiting for the rest of its group. The public entry points skip
 * a file whose Urn already appears in any of them. Enqueuing starts a background dispatcher thread
 * when none is alive; the dispatcher takes a semaphore slot, dequeues the best pending file,
 * creates a processor and runs it on its own thread, which gives the slot back. Processor events
 * then route the file to finished, group, failure or retry handling, and a scheduled kernel job
 * re-queues failed files later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.EventArgs;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Logging;
using Directory = Elnero.Playback.Client.Shared.IO.Directory;
using File = Elnero.Playback.Client.Shared.IO.File;

namespace Elnero.Playback.Client.Shared.Download
{
    public class DownloadManager : IDownloadManager
    {
        #region Events

        /// <summary>
        /// Only ungrouped files that finish with Completed status raise this; files that belong to
        /// a group are reported through OnFileGroupDownloaded once the whole group is done.
        /// </summary>
        public event EventHandler<FileDownloadEventArgs> OnFileDownloaded;
        /// <summary>
        /// Raised for an ungrouped file whose processor reports a FileNotFoundException and whose
        /// status is not Completed, or whose download fails with DoNotRetry set; other failures go
        /// to the retry list instead.
        /// </summary>
        public event EventHandler<FileDownloadEventArgs> OnFileDownloadFailed;
        public event EventHandler<FileDownloadGroupEventArgs> OnFileGroupDownloaded;
        /// <summary>
        /// Raised when a file of the group fails with DoNotRetry set, after every file of the group
        /// has been cancelled and removed from the queues.
        /// </summary>
        public event EventHandler<FileDownloadGroupEventArgs> OnFileGroupDownloadFailed;

        #endregion

        /// <summary>
        /// Each of these four properties returns a copy made under _mutex, so callers can enumerate
        /// it while the dispatcher and download threads keep changing the underlying collection.
        /// </summary>
        public List<FileDownload> PendingDownloads
        {
            get { lock (_mutex) return _pendingDownloads.ToList(); }
        }

        public List<FileDownload> ActiveDownloads
        {
            get { lock (_mutex) return _activeDownloads.Keys.ToList(); }
        }

        public List<FileDownload> FailedDownloads
        {
            get { lock (_mutex) return _failedDownloads.ToList(); }
        }

        public List<FileDownload> WaitingForWholeGroupDownloads
        {
            get { lock (_mutex) return _waitingForWholeGroupDownloads.ToList(); }
        }

        /// <summary>
        /// Gathers the matching Urns from all four collections and checks for any, so the result is
        /// true when any pending, active, failed or group-waiting entry has this Urn. Taking _mutex
        /// here works even from code already holding it, since Monitor locks are reentrant.
        /// </summary>
        public bool DownloadExists(string urn)
        {
            lock (_mutex)
                return
                    new List<IEnumerable<string>>
                            {
                                _pendingDownloads.Where(x => x.Urn == urn).Select(pd => pd.Urn), 
                                _activeDownloads.Keys.Where(x => x.Urn == urn).Select(ad => ad.Urn), 
                                _failedDownloads.Where(x => x.Urn == urn).Select(fd => fd.Urn), 
                                _waitingForWholeGroupDownloads.Where(x => x.Urn == urn).Select(gd => gd.Urn)
                            }.SelectMany(c => c).Contains(urn);
        }

        /// <summary>
        /// Files waiting for a semaphore slot; list position does not decide the order,
        /// DequeueFileFromPendingDownloads does.
        /// </summary>
        private readonly List<FileDownload> _pendingDownloads = new List<FileDownload>();
        /// <summary>
        /// Maps each running file to its processor so Close and FailWholeDownloadGroupFiles can
        /// cancel it.
        /// </summary>
        private readonly Dictionary<FileDownload, IFileDownloadProcessor> _activeDownloads = new Dictionary<FileDownload, IFileDownloadProcessor>();
        private readonly List<FileDownload> _failedDownloads = new List<FileDownload>();
        /// <summary>
        /// Grouped files that have finished while their group is not yet complete; they are cleared
        /// together by group ID.
        /// </summary>
        private readonly List<FileDownload> _waitingForWholeGroupDownloads = new List<FileDownload>();

        /// <summary>
        /// Counts free download slots: the dispatcher takes one before starting each download and
        /// DoDownload returns it when that download's Start call ends or throws.
        /// </summary>
        private readonly Semaphore _semaphore;
        private readonly object _mutex = new object();
        /// <summary>
        /// Set by Close; DoDownload checks it so downloads dispatched afterwards are not started.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// The dispatcher thread; null or dead means a new one is started on the next enqueue.
        /// </summary>
        private Thread _threadDownloadQueue;

        private readonly IFileDownloadProcessorConfiguration _downloadProcessorConfiguration;
        private readonly IRateLimiter _fileDownloadLimiters;
        private readonly IDownloadProcessorFactory _downloadProcessorFactory;
        private readonly ILogger _logger;

        private const int DelayInSeconds = 120;

        /// <summary>
        /// Serializes the check-and-enqueue steps of batch requests, so two overlapping batches
        /// don't both queue the same Urn.
        /// </summary>
        private object _downloadEnqueueLock = new object();

        public DownloadManager(IFileDownloadProcessorConfiguration config, IRateLimiter fileDownloadLimiters, IDownloadProcessorFactory downloadProcessorFactory, ILogger logger)
        {
            // Initial and maximum count are equal, so every slot is free at start. Example:
            // MaxSimultaneousDownloads of 3 lets three downloads run while a fourth stays in
            // pending until one slot is returned.
            _semaphore = new Semaphore(config.MaxSimultaneousDownloads, config.MaxSimultaneousDownloads);
            _downloadProcessorConfiguration = config;
            _fileDownloadLimiters = fileDownloadLimiters;
            _downloadProcessorFactory = downloadProcessorFactory;
            _logger = logger;
        }

        public void DownloadFile(FtpFileDownload file)
        {
            DownloadFileInternal(file);
        }

        public void DownloadFiles(List<FtpFileDownload> files)
        {
            DownloadFilesInternal(files.Cast<FileDownload>());
        }

        public void DownloadFile(HttpFileDownload file)
        {
            DownloadFileInternal(file);
        }

        public void DownloadFiles(List<HttpFileDownload> files)
        {
            DownloadFilesInternal(files.Cast<FileDownload>());
        }

        /// <summary>
        /// Drops pending and failed entries whose FileID is not in the keep list, except those with
        /// Highest priority; active and group-waiting downloads are left untouched.
        /// </summary>
        public void RemoveFromDownloadQueue(IList<Guid> designIDsToKeep)
        {
            lock (_mutex)
            {
                RemoveIdsFromQueue(designIDsToKeep, _failedDownloads);
                RemoveIdsFromQueue(designIDsToKeep, _pendingDownloads);
            }
        }

        private void RemoveIdsFromQueue(IList<Guid> designIDsToKeep, List<FileDownload> queue)
        {
            var idsToDelete = queue
                .Where(x => !designIDsToKeep.Contains(x.FileID) && x.Priority != FileDownloadPriority.Highest).Select(x => x.FileID)
                .ToList();
            foreach (var id in idsToDelete)
            {
                _logger.InfoFormat("Deleting design: {0} from download queue.", id);
            }
            queue.RemoveAll(x => idsToDelete.Contains(x.FileID));
        }

        /// <summary>
        /// Duplicate Urns within the request keep only the first file. Example: A, a second A with
        /// the same Urn, and B, with B already pending, yields a group containing only A.
        /// </summary>
        private void DownloadFilesInternal(IEnumerable<FileDownload> files)
        {
            var fileList = new List<FileDownload>();
            foreach (var file in files)
            {
                if (!fileList.Exists(f => f.Urn == file.Urn))
                {
                    fileList.Add(file);
                }
            }

            bool lockTaken = false;
            try
            {
                // Waits up to ten seconds; on timeout the batch is still queued without holding
                // the lock, which the warning records.
                lockTaken = Monitor.TryEnter(_downloadEnqueueLock, 10000);
                if (!lockTaken)
                {
                    _logger.Warn("Failed to acquire download enqueue lock after 10s. There is a small risk of double queuing downloads");
                }
                var filesToQueue = fileList.Where(x => !DownloadExists(x.Urn)).ToList();

                // Nothing new to queue means no group is created; the finally block still runs.
                if (!filesToQueue.Any())
                    return;

                // The group holds only the newly queued files, and each file's Group is set before
                // it becomes visible in the pending list.
                var downloadGroup = new FileDownloadGroup(filesToQueue);

                foreach (var downloadFile in filesToQueue)
                {
                    _logger.Info(string.Format("Adding file '{0}' as part of group '{1}' to the download queue.", downloadFile.Urn, downloadGroup.GroupID));
                    downloadFile.Group = downloadGroup;

                    EnqueueFileDownload(downloadFile);
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_downloadEnqueueLock);
            }
        }

        /// <summary>
        /// Single-file requests skip the enqueue lock and are not assigned a group here.
        /// </summary>
        private void DownloadFileInternal(FileDownload file)
        {
            if (DownloadExists(file.Urn))
                return;

            _logger.Debug("Adding file '" + file.Urn + "' to the download queue.");
            EnqueueFileDownload(file);
        }

        private void EnqueueFileDownload(FileDownload file)
        {
            // Adding the file and checking the dispatcher happen under one lock, and the
            // dispatcher clears its field under the same lock when it finds the list empty, so a
            // newly added file is either picked up by the running dispatcher or starts a new one.
            lock (_mutex)
            {
                AddToPendingDownloads(file);

                if (_threadDownloadQueue == null || !_threadDownloadQueue.IsAlive)
                {
                    _threadDownloadQueue = new Thread(ts => Threading.ThreadStart(ProcessDownloadQueue)) { IsBackground = true, Name = "ProcessDownloadQueue" };
                    _threadDownloadQueue.Start();
                }
            }
        }

        /// <summary>
        /// Runs from the scheduled kernel job. Each failed file is reset to NotStarted with no
        /// bytes counted, moved back to pending and removed from the failed list; looping over a
        /// copy allows the removal inside the loop.
        /// </summary>
        private void RetryFailedDownload(KernelJob retryJob)
        {
            _logger.Debug("Re-queueing failed downloads...");

            lock (_mutex)
            {
                foreach (var failedDownload in _failedDownloads.ToArray())
                {
                    failedDownload.Status = FileDownloadStatus.NotStarted;
                    failedDownload.BytesDownloaded = 0;
                    EnqueueFileDownload(failedDownload);
                    _failedDownloads.Remove(failedDownload);
                }
            }
        }

        /// <summary>
        /// Sets _stopping first so download threads already dispatched return without starting.
        /// Pending, failed and group-waiting lists are emptied, while active entries are only asked
        /// to cancel and stay in the dictionary.
        /// </summary>
        public void Close()
        {
            _stopping = true;

            lock (_mutex)
            {
                if (_pendingDownloads.Any())
                    _pendingDownloads.Clear();

                if (_activeDownloads.Any())
                {
                    foreach (var download in _activeDownloads.Values)
                        download.Cancel();
                }

                if (_failedDownloads.Any())
                    _failedDownloads.Clear();

                if (_waitingForWholeGroupDownloads.Any())
                    _waitingForWholeGroupDownloads.Clear();
            }
        }

        /// <summary>
        /// Waits in one-second steps for a free slot. With a slot in hand it dequeues a file; an
        /// empty pending list returns the slot, clears the thread field and ends the loop, so the
        /// dispatcher lives only while there is work.
        /// </summary>
        private void ProcessDownloadQueue()
        {
            while (true)
            {
                if (_semaphore.WaitOne(TimeSpan.FromSeconds(1), false))
                {
                    IFileDownloadProcessor downloadProcessor;
                    lock (_mutex)
                    {
                        var file = DequeueFileFromPendingDownloads();
                        if (file == null)
                        {
                            _semaphore.Release();
                            _threadDownloadQueue = null;
                            break;
                        }

                        // The processor is registered as active inside the same lock as the
                        // dequeue, so DownloadExists never misses a file moving between the two
                        // lists.
                        downloadProcessor = _downloadProcessorFactory.Create(file, _downloadProcessorConfiguration, _fileDownloadLimiters, _logger);
                        AddToActiveDownloads(file, downloadProcessor);
                    }
                    // Handlers are attached outside the lock but before the download thread
                    // starts, so no event raised by Start can be missed.
                    downloadProcessor.OnStarted += DownloadProcessor_OnStarted;
                    downloadProcessor.OnProgressChanged += DownloadProcessor_OnProgressChanged;
                    downloadProcessor.OnError += DownloadProcessor_OnError;
                    downloadProcessor.OnFinished += DownloadProcessor_OnFinished;
                    downloadProcessor.OnCancelled += DownloadProcessor_OnCancelled;

                    var thread =
                        new Thread(ts => Threading.ThreadStart(DoDownload, downloadProcessor))
                            {
                                IsBackground = true,
                                Priority = ThreadPriority.BelowNormal,
                                Name = "Download [" + downloadProcessor.File.Urn + "]"
                            };
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Every path, including the early return and exceptions, releases the slot taken by the
        /// dispatcher exactly once in the finally block.
        /// </summary>
        private void DoDownload(IFileDownloadProcessor downloadProcessor)
        {
            try
            {
                if (_stopping)
                    return;

                // A processor already cancelled before its thread ran is dropped from the active
                // list instead of being started.
                if (downloadProcessor.Cancelled)
                    RemoveFromActiveDownloads(downloadProcessor.File);
                else
                    downloadProcessor.Start();
            }
            catch (Exception e)
            {
                _logger.Error("Error when starting the Download Processor", e);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private void AddToActiveDownloads(FileDownload file, IFileDownloadProcessor downloadProcessor)
        {
            lock (_mutex)
                _activeDownloads.Add(file, downloadProcessor);
        }

        private void RemoveFromActiveDownloads(FileDownload file)
        {
            lock (_mutex)
            {
                if (_activeDownloads.ContainsKey(file))
                    _activeDownloads.Remove(file);
            }
        }

        /// <summary>
        /// Contains relies on FileDownload equality, so adding the same entry twice leaves one
        /// copy; Urn duplicates are filtered earlier by DownloadExists.
        /// </summary>
        private void AddToPendingDownloads(FileDownload file)
        {
            lock (_mutex)
                if (!_pendingDownloads.Contains(file))
                    _pendingDownloads.Add(file);
        }

        /// <summary>
        /// Highest numeric priority wins, and among equal priorities the file with fewer attempts
        /// goes first; the sort is stable, so remaining ties keep insertion order. Example:
        /// (priority 2, attempts 3), (2, 0), (1, 0) yields (2, 0).
        /// </summary>
        private FileDownload DequeueFileFromPendingDownloads()
        {
            FileDownload item = null;
            lock (_mutex)
            {
                item = _pendingDownloads.OrderByDescending(x => (int) x.Priority).ThenBy(x => x.Attempts).FirstOrDefault();
                if (item != null)
                {
                    _pendingDownloads.Remove(item);
                    return item;
                }
            }
            return null;
        }

        private void AddToWaitingGroupDownload(FileDownload file)
        {
            lock (_mutex)
                if (!_waitingForWholeGroupDownloads.Contains(file))
                    _waitingForWholeGroupDownloads.Add(file);
        }

        private void RemoveFromWaitingGroupDownloads(Guid groupID)
        {
            // All downloads with group ID can be removed
            lock (_mutex)
                _waitingForWholeGroupDownloads.RemoveAll(x => x.Group.GroupID == groupID);
        }

        private void AddToFailedDownload(FileDownload file)
        {
            lock (_mutex)
                if (!_failedDownloads.Contains(file))
                    _failedDownloads.Add(file);
        }

        /// <summary>
        /// Only one retry job exists, found by name. Example: an existing job due in 360 s and a
        /// new request for 120 s cancels it and schedules one at 120 s; an existing job due in 120
        /// s and a request for 1800 s keeps the existing one, which re-queues every failed file
        /// anyway.
        /// </summary>
        private void ScheduleFailedDownloadJob(long delayInSeconds)
        {
            var delayUntil = DateTime.Now.AddSeconds(delayInSeconds);

            var existingJob = Elnero.Playback.Client.Shared.Kernel.Scheduling.Scheduler.TryGetJobByName("DownloadManagerRetryDownload");
            if (existingJob != null)
            {
                if (existingJob.StartTime > delayUntil)
                {
                    // Existing job is waiting for more time -> cancel it and schedule a shorter one.
                    Elnero.Playback.Client.Shared.Kernel.Scheduling.Scheduler.CancelJob(existingJob.JobId);
                    _logger.InfoFormat("Reschedule failed downloads job");
                }
                else
                {
                    return;
                }
            }

            // The job runs RetryFailedDownload once at delayUntil.
            var failureJob = new KernelJob("DownloadManagerRetryDownload");
            failureJob.Run.From(delayUntil).Once();
            Elnero.Playback.Client.Shared.Kernel.Scheduling.Scheduler.SubmitJob(failureJob, RetryFailedDownload);
            _logger.InfoFormat("Failed downloads will be re-queued in [{0}] seconds", delayInSeconds);
        }

        private void DownloadProcessor_OnStarted(FileDownload download)
        {
            _logger.InfoFormat("Download started [{0}]", download.Urn);
        }

        private void DownloadProcessor_OnCancelled(FileDownload download)
        {
            _logger.InfoFormat("Download cancelled [{0}]", download.Urn);
        }

        private void DownloadProcessor_OnFinished(FileDownload download)
        {
            // Average rate in KB/s with at least one second as the divisor. Example: 5,242,880
            // bytes over 10 s gives 5120 KB / 10 = 512; a 0.3 s download divides by 1.
            _logger.InfoFormat("Download finished (avg. [{0}]Kb/s) [{1}]",
                               Math.Round(((double) download.BytesDownloaded/1024)/Math.Max((download.Completed - download.Started).TotalSeconds, 1.0), 0),
                               download.Urn);

            // The move happens before HandleFinishedFile, so the file is at its target by the time
            // the finished events fire.
            if (download.AutomaticallyMoveFileToTargetUri)
            {
                MoveFileToTargetUri(download);
            }

            HandleFinishedFile(download);
        }

        /// <summary>
        /// Runs for finished files and for files dropped as missing. Grouped files that are not
        /// cancelled move from active to waiting, and the one that completes the group is flagged
        /// to trigger the group event; ungrouped files leave the active list and raise
        /// OnFileDownloaded only when their status is Completed.
        /// </summary>
        private void HandleFinishedFile(FileDownload download)
        {
            var fileSuccessfullyDownloaded = false;
            lock (_mutex)
            {
                if (download.Group != null)
                {
                    // FailWholeDownloadGroupFiles, for one, sets this status after already
                    // removing the file from every queue.
                    if (download.Status == FileDownloadStatus.Cancelled)
                    {
                        // Don't do anything for cancelled files
                        return;
                    }

                    TransferFromActiveToWaitingForGroup(download);

                    // Check if whole file group is downloaded.  It's possible that the group is already downloaded but there's still
                    // files that are waiting for group. After redownloading a file, the group should be processed and cleaned up
                    // and after that the group isn't marked as processed
                    if (download.Group.AreAllFilesDownloaded && !download.Group.ReadyToBeProcessed)
                    {
                        // Mark group to be processed by last downloaded file
                        download.Group.ReadyToBeProcessed = true;
                        download.IsDownloadedOnlyProcessGroup = true; // mark that it's only current file that is to be processed, other sub-files are already processed and should be skipped
                    }
                }
                else
                {
                    RemoveFromActiveDownloads(download);
                    fileSuccessfullyDownloaded = download.Status == FileDownloadStatus.Completed;
                }
            }

            // Events and cleanup run after _mutex is released, so subscriber code does not run
            // while the manager's lock is held.
            if (download.IsDownloadedOnlyProcessGroup)
            {
                RemoveFromWaitingGroupDownloads(download.Group.GroupID);
                RaiseOnFileGroupDownloaded(download.Group);
                PerformFileDownloadGroupCleanup(download.Group);
            }
            else if (fileSuccessfullyDownloaded)
            {
                RaiseOnFileDownloaded(download);
            }
        }

        /// <summary>
        /// Both steps share one lock so DownloadExists never sees the file in neither list.
        /// </summary>
        private void TransferFromActiveToWaitingForGroup(FileDownload download)
        {
            lock (_mutex)
            {
                RemoveFromActiveDownloads(download);
                AddToWaitingGroupDownload(download);
            }
        }

        private void DownloadProcessor_OnError(FileDownload download, Exception error)
        {
            if (error is FileNotFoundException)
            {
                _logger.Warn("The file [" + download.Urn + "] was not found.", error);

                // Ignore missing files, the file is excluded from the group (since it's not downloadable) and the whole group can be finished
                // if all others were successfully downloaded. If only one design fails it will trigger playback failure. This means that in
                // previous behavior, the design and the whole accumulation would fail if one shot on the package was missing. Now we ignore
                // that one shot but the rest are still playbacked even if some errors occurred getting that one.
                // This kind of package errors can surface also if the downloaded package is corrupted. Then moving the missing file from the package / 
                // manifest file will fix the situation if data is missing after the erroneous file.
                lock (_mutex)
                    download.Group?.Files.Remove(download);

                // Reusing the finished path lets a grouped file complete its group; an ungrouped
                // file is taken off the active list there and then reported as failed below unless
                // its status is Completed.
                HandleFinishedFile(download);
                if (download.Group == null && download.Status != FileDownloadStatus.Completed)
                    RaiseOnFileDownloadFailed(download);
                return;
            }

            // Any other error either fails for good when DoNotRetry is set or sends the file to
            // the failed list for a timed retry.
            _logger.Error("Error downloading [" + download.Urn + "]", error);

            var groupDownloadFailed = false;
            var singleFileDownloadFailed = false;
            lock (_mutex)
            {
                // With DoNotRetry, a grouped file brings down its whole group, while an ungrouped
                // file is only removed from the active list; neither goes to the failed list.
                if (download.DoNotRetry)
                {
                    _logger.InfoFormat("The download of the file '{0}' will not be reattempted.", download.Urn);
                    if (download.Group != null)
                    {
                        FailWholeDownloadGroupFiles(download.Group);
                        groupDownloadFailed = true;
                    }
                    else
                    {
                        RemoveFromActiveDownloads(download);
                        singleFileDownloadFailed = true;
                    }
                }
                else
                {
                    // If not to be disregarded, retry at later time
                    download.Attempts++;
                    TransferToFailedDownloads(download);
                    // Attempts already counts this failure, so the log shows the next attempt
                    // number: after the first failure Attempts is 1 and the message says attempt
                    // 2.
                    _logger.InfoFormat("Download of file '{0}' will be re-queued for attempt # [{1}]", download.Urn, download.Attempts + 1);
                    // Example: the first failure asks for 120 s and the eleventh for 180 s;
                    // ScheduleFailedDownloadJob keeps whichever retry time is sooner.
                    ScheduleFailedDownloadJob(RetryDelay(download.Attempts, 3600));
                }
            }

            // Group and file failure events are raised after the lock is released, and a failed
            // group's temporary folder is removed after its event.
            if (groupDownloadFailed)
            {
                FailWholeDownloadGroupFiles(download.Group);
                RaiseOnFileGroupDownloadFailed(download.Group);
                PerformFileDownloadGroupCleanup(download.Group);
            }
            if (singleFileDownloadFailed)
            {
                RaiseOnFileDownloadFailed(download);
            }
        }

        /// <summary>
        /// The delay grows linearly and is capped. Attempts 1 to 10 wait 120 s.
        /// After that it is 180 s per attempt beyond ten: 11 gives 180, 12 gives 360, 20 gives
        /// 1800, and 30 or more hit the 3600 s cap.
        /// </summary>
        private static long RetryDelay(int failedAttempts, int maxDelayInSeconds = 3600)
        {
            // The exact delay formula is undefined but let's do something simple and predictable.
            int secondsToAddForEveryRetryAfterTen = 60*3;
            int secondsToRetryByDefault = 60*2; //Default retry time

            if (failedAttempts <= 10)
                return secondsToRetryByDefault;
            int failCaseNumber = failedAttempts - 10;
            var doubleDelaySeconds = secondsToAddForEveryRetryAfterTen * failCaseNumber;
            return (long) Math.Min(maxDelayInSeconds, doubleDelaySeconds);
        }

        /// <summary>
        /// Adding to failed before removing from active keeps the file visible to DownloadExists
        /// throughout, so it cannot be queued again in between.
        /// </summary>
        private void TransferToFailedDownloads(FileDownload download)
        {
            lock (_mutex)
            {
                AddToFailedDownload(download);
                RemoveFromActiveDownloads(download);
            }
        }

        /// <summary>
        /// Disabled cleanup returns before the null check, so a null group throws only when cleanup
        /// is on. Otherwise the folder named by the GroupID under the download temp path is deleted
        /// recursively if present.
        /// </summary>
        private void PerformFileDownloadGroupCleanup(FileDownloadGroup group)
        {
            if(!_downloadProcessorConfiguration.MustPerformFileDownloadGroupCleanup)
                return;

            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            var downloadTempDirectory = Path.Combine(_downloadProcessorConfiguration.DownloadTempPath.LocalPath, group.GroupID.ToString());
            if (Directory.Exists(downloadTempDirectory))
            {
                Directory.Delete(downloadTempDirectory, true);
            }
        }


        /// <summary>
        /// Directory and File here are the project's IO wrappers. When no directory exists at the
        /// target path it creates the target's parent folder; the file is then copied with
        /// overwrite and the download removed, and nothing is moved if the downloaded file is
        /// absent.
        /// </summary>
        private void MoveFileToTargetUri(FileDownload file)
        {
            if (!Directory.Exists(file.TargetUri.LocalPath))
            {
                Directory.Create(Path.GetDirectoryName(file.TargetUri.LocalPath));
            }

            if (File.Exists(file.DownloadUri))
            {
                _logger.Debug(string.Format("Moving file from '{0}' to '{1}'.", file.DownloadUri, file.TargetUri));
                File.Copy(file.DownloadUri, file.TargetUri, true);
                File.Delete(file.DownloadUri);
            }
        }

        /// <summary>
        /// Cancels and removes each group file from the active, pending and waiting lists, and
        /// marks not-started, running or completed files Cancelled so HandleFinishedFile ignores
        /// their later finish events; entries in the failed list stay there.
        /// </summary>
        private void FailWholeDownloadGroupFiles(FileDownloadGroup group)
        {
            lock (_mutex)
            {
                foreach (var file in group.Files)
                {
                    if (_activeDownloads.ContainsKey(file))
                    {
                        _activeDownloads[file]?.Cancel();
                        _activeDownloads.Remove(file);
                    }

                    if (_pendingDownloads.Contains(file))
                    {
                        _pendingDownloads.Remove(file);
                    }

                    if (_waitingForWholeGroupDownloads.Contains(file))
                    {
                        _waitingForWholeGroupDownloads.Remove(file);
                    }

                    if (file.Status == FileDownloadStatus.NotStarted ||
                        file.Status == FileDownloadStatus.InProgress ||
                        file.Status == FileDownloadStatus.Completed)
                    {
                        file.Status = FileDownloadStatus.Cancelled;
                    }
                }
            }
        }

        private void DownloadProcessor_OnProgressChanged(FileDownload download)
        {
            _logger.InfoFormat("Downloaded [{0}]Kb of file [{1}]", download.BytesDownloaded/1024, download.Urn);
        }

        /// <summary>
        /// Handlers run on the thread that raised the processor event, not on the dispatcher
        /// thread.
        /// </summary>
        private void RaiseOnFileDownloaded(FileDownload file)
        {
            OnFileDownloaded?.Invoke(this, new FileDownloadEventArgs(file));
        }

        private void RaiseOnFileDownloadFailed(FileDownload file)
        {
            OnFileDownloadFailed?.Invoke(this, new FileDownloadEventArgs(file));
        }

        private void RaiseOnFileGroupDownloaded(FileDownloadGroup group)
        {
            OnFileGroupDownloaded?.Invoke(this, new FileDownloadGroupEventArgs(group));
        }

        private void RaiseOnFileGroupDownloadFailed(FileDownloadGroup group)
        {
            OnFileGroupDownloadFailed?.Invoke(this, new FileDownloadGroupEventArgs(group));
        }
    }
}

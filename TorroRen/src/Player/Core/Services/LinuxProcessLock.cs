/*
 * Takes a lock on a fixed file under /tmp and reports whether this instance holds it. The
 * constructor tries once. TryLock opens the file for writing, locks it and records success in
 * hasAcquired. Unlock and Dispose close the stream and release it. Exists is just the negation of
 * hasAcquired, so it is also true after Unlock.
 */
using System;
using Elnero.Playback.Client.Shared.Logging;
using System.IO;

namespace Player.Core.Services
{
    public class LinuxProcessLock : IDisposable
    {
        private bool hasAcquired;
        private bool disposed;
        private FileStream stream;
        string fileName = "/tmp/splashplayer.lock";
        public bool WasAbandonedByPrevious { get; private set; }
        private ILogger Logger;

        public bool Exists
        {
            get { return !hasAcquired; }
        }

        public LinuxProcessLock(ILogger logger)
        {
            Logger = logger;
            // The constructor drops TryLock's result, so callers read Exists afterwards to learn
            // whether the lock was obtained.
            TryLock();
        }

        public bool TryLock()
        {

            if (disposed)
                throw new ObjectDisposedException("ProcessLock");
            // A second TryLock while the lock is held throws instead of reopening the file, so
            // Unlock must come before any retry.
            if (hasAcquired)
                throw new InvalidOperationException();

            try
            {
                stream = File.OpenWrite(fileName);
                // lock
                stream.Lock(0, 0);
                hasAcquired = true;
                
            }
            catch (IOException ex)
            {
                // An IOException ends in a false return once the stream is closed, while any other
                // exception closes the stream and is rethrown.
                Logger.Debug("Failed to acquire file");
                Console.WriteLine("Failed to acquire file: {0}", ex.Message);
                stream?.Close();
                stream?.Dispose();
            }
            catch (Exception)
            {
                stream?.Close();
                stream?.Dispose();
                throw;
            }

            return hasAcquired;
        }

        public void Unlock()
        {
            if (disposed)
                throw new ObjectDisposedException("ProcessLock");
            if (!hasAcquired)
                throw new InvalidOperationException();

            stream?.Unlock(0, 0);
            stream?.Close();
            stream?.Dispose();
            // Setting the stream to null makes a later Dispose skip the already released stream.
            stream = null;
            hasAcquired = false;
        }

        public void Dispose()
        {
            // Unlock and close errors are swallowed, so Dispose still completes when nothing is
            // locked. It then marks the instance so that TryLock and Unlock throw.
            try
            {
                stream?.Unlock(0, 0);
                stream?.Close();
            }
            catch
            {
            }

            stream?.Dispose();
            stream = null;
            disposed = true;
        }
    }
}

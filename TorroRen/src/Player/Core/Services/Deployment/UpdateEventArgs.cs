/*
 * Carries an update result, the installed version and path or the failure's exception; the
 * parameterless constructor leaves all three null.
 */
using System;

namespace Player.Core.Services.Deployment
{
    public class UpdateEventArgs : EventArgs
    {
        public Version Version { get; }
        public string Path { get; }
        public Exception Error { get; }

        public UpdateEventArgs()
        {
        }

        public UpdateEventArgs(Version version, string path, Exception error)
        {
            Version = version;
            Path = path;
            Error = error;
        }
    }
}

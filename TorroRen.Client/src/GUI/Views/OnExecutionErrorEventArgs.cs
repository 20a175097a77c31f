/*
 * Event data for an execution that failed: it carries the exception and reports progress as Before
 * with zero milliseconds played.
 */
using System;
using Elnero.Playback.Client.Shared.Enumerations;
using TorroRen.GUI.Controls;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.GUI.Views
{
    public class OnExecutionErrorEventArgs : BaseOnExecutionEventArgs
    {
        public Exception Error { get; }

        public OnExecutionErrorEventArgs(IExecution execution, Exception error) : base(execution, ExecutionProgress.Before, 0)
        {
            Error = error;
        }
    }
}

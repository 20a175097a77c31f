/*
 * Event data for execution progress. The base type carries the execution, the progress stage and
 * the milliseconds already played. The derived type adds the timer's execution state. The error
 * event arguments reuse the base type with progress Before and zero time.
 */
using System;
using Elnero.Playback.Client.Shared.Enumerations;
using TorroRen.GUI.Controls;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.GUI.Views
{
    public class BaseOnExecutionEventArgs : EventArgs
    {
        public IExecution Execution { get; }
        public ExecutionProgress Progress { get; }
        public double MillisecondsPlayed { get; }

        public BaseOnExecutionEventArgs(IExecution execution, ExecutionProgress progress, double millisecondsPlayed)
        {
            Execution = execution;
            Progress = progress;
            MillisecondsPlayed = millisecondsPlayed;
        }
    }

    public class OnExecutionProgressEventArgs : BaseOnExecutionEventArgs
    {
        /// <summary>
        /// Execution state taken from the media element timer when this progress was reported.
        /// </summary>
        public SimpleMediaElementTimer.ExecutionState State { get; }

        public OnExecutionProgressEventArgs(IExecution execution, ExecutionProgress progress, double millisecondsPlayed, SimpleMediaElementTimer.ExecutionState state) : base(execution, progress, millisecondsPlayed) {
            State = state;
        }
    }
}

using System;
using TorroRen.GUI.Views;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// Times one execution of a media element and raises its progress (started, every second,
    /// quartiles, designed end).
    /// </summary>
    public interface IMediaElementTimer : IDisposable
    {
        event OnExecutionProgressEventHandler OnExecutionProgress;

        event OnExecutionErrorHandler OnExecutionError;

        bool IsInfiniteInterruptTimer { get; }

        bool IsStarted { get; }

        void Set(IExecution execution);

        void Start();

        void Stop(bool forceTriggeringDesignEvents);

        void Resume();

        void TerminateTimer();

        void RaiseExecutionRecognized();

        void RaiseExecutionError(Exception error);
    }
}

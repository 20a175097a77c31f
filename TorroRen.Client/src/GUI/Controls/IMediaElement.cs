/*
 * Defines what a zone needs from a media element: identity and capability flags, a queue of
 * executions driven by Enqueue, Play, Pause, Resume and Stop, a timer that reports each
 * execution's progress, and the visibility and sizing of its control. Readiness and error state
 * are properties that callers check.
 */
using System;
using System.Drawing;
using TorroRen.GUI.Views;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// Plays one media type in a zone: executions are enqueued, then played, paused, resumed and
    /// stopped, while its timer reports their progress.
    /// </summary>
    public interface IMediaElement
    {
        string Name { get; }

        MediaType SourceType { get; }

        bool Supported { get; }

        bool SupportsDoubleBuffering { get; }

        int SourceRegistrationOrder { get; }

        IZone Zone { get; set; }

        bool Visible { get; set; }

        bool IsInitialised { get; }

        bool HasDeferredInitialisation { get; }

        bool DisableTransitions { get; }

        int TransitionDurationMs { get; set; }

        IMediaElementTimer Timer { get; }

        bool HasError { get; }

        Exception Error { get; }

        bool RequiresValidationBeforePlay { get; }

        MediaElementReadyState ReadyState { get; }

        IExecution CurrentExecution { get; }

        void Initialise();

        void ClearQueue();

        void Enqueue(IExecution execution);

        void Play();

        void RecognizeIsPlaying();

        /// <summary>
        /// The flag matches IMediaElementTimer.Stop's; on SimpleMediaElementTimer, true raises the
        /// outstanding quartile and Designed events, while false only pauses.
        /// </summary>
        void Stop(bool forceTriggeringDesignEvents = false);

        void StopTimers();

        void Pause();

        void Resume();

        void TerminatePlay();

        void Hide();

        void ShowElement();

        void ChangeSize(Size size);

        void Reposition();

        void SetNewTimer();

        void DisposeTimer();
    }
}

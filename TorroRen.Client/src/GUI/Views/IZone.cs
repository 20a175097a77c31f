/*
 * Declares what a zone view offers beyond IView's load, start and stop events: execution progress
 * and error events, the zone's WinForms Control, sizes and presenter, and members to queue
 * executions, play, pause, resize and switch hidden zones on and off. A zone is also an
 * IMediaElementContainable and an IDisposable, so its owner can dispose it. The default display
 * time of a first queued spot is not computed by the zone itself but comes from a delegate that
 * callers assign.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TorroRen.GUI.Controls;
using TorroRen.GUI.Presenters;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.GUI.Views
{
    /// <summary>
    /// A zone of a face: it queues executions on its media elements and plays them in turn.
    /// </summary>
    public interface IZone : IView, IMediaElementContainable, IDisposable
    {
        event OnExecutionProgressEventHandler OnExecutionProgress;

        event OnExecutionErrorHandler OnExecutionError;

        Guid ZoneID { get; }

        ZonePresenter Presenter { get; }

        Control Control { get; }

        int Width { get; }

        int Height { get; }

        Size OriginalSize { get; }

        bool IsHiddenZone { get; }

        object TimeCalculationLock { get; }

        IMediaElement PlayingNow { get; }

        IExecution PlayingNowExecution { get; }

        MediaElementReadyState MediaElementReadyState { get; }

        /// <summary>
        /// Write-only, so callers can hand the zone a delegate but cannot read back the one it
        /// holds.
        /// </summary>
        GetDefaultQueuedSpotDisplayTimeDelegate DefaultQueuedSpotDisplayTimeFunction { set; }

        void Initialise();

        void Start();

        void Stop();

        bool Play();

        void TerminatePlay();

        void ExternalPause();

        void ExternalResume();

        void PausePlay(bool hideScreen = false);

        void ResumePlay(bool showScreen = false);

        void ChangeSize(Rectangle newBounds, bool goingFullScreenChange, bool resizeElementNows);

        void ActivateHiddenZone();

        void DeactivateHiddenZone();

        int GetNextQueuedSpotDisplayTimeFromNow(int timeRemainingToQueueInMs);

        DateTime GetNextSpotDisplayTime();

        /// <summary>
        /// C# requires the out flag to be assigned whenever the method returns, false included; the
        /// last parameter may be left out and then defaults to false.
        /// </summary>
        bool Queue(IExecution execution, out bool requiresValidationBeforePlay, bool doNotDequeueMediaElement, bool onlyQueueIfNoValidationRequired = false);

        void InvalidateExecution();

        void RemoveFromQueue();

        void MovePendingValidationToQueue();

        void ConsumeMediaElement(IExecution execution);

        bool ConsumeQueuedMediaElement();

        void SetNewTimerAndEnqueue(IMediaElement mediaElement, IExecution execution);

        void PauseContentForInterrupt();

        void ResumeContentAfterInterrupt();
    }
}

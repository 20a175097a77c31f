/*
 * Defines the interrupt side of a zone: Interrupt starts an execution in a given interrupt state,
 * taking the execution due next and the current priority, InterruptWithQueuedSpot returns an
 * execution, and StopInterrupt, RemoveFromPlay and TerminatePausedInterrupt end interrupts by
 * different routes.
 */
using System;
using TorroRen.Management;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// Plays interrupts (takeovers, emergencies, TCP interrupts) over a zone's content and returns to
    /// the content afterwards.
    /// </summary>
    public interface IMediaInterrupter : IDisposable
    {
        bool InterruptMode { get; }

        InterruptState CurrentInterruptState { get; }

        IExecution InterruptExecution { get; }

        void Interrupt(IExecution execution, InterruptState interruptState, IExecution futureExecution, ExecutionPriority? currentExecutionPriority);

        IExecution InterruptWithQueuedSpot(IExecution futureExecution, ExecutionPriority priority);

        void StopInterrupt();

        void RemoveFromPlay(Guid? interruptSourceId);

        void TerminatePausedInterrupt(ExecutionPriority interruptPriority);

        void DoubleBufferInterruptMediaElements(bool isDoubleBuffered, DoubleBufferableInterruptType interruptType);

        bool IsDoubleBufferedForOverrides(DoubleBufferableInterruptType interruptType);
    }
}

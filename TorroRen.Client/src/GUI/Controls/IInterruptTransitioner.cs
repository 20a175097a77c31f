using System;
using TorroRen.GUI.Views;
using TorroRen.Library;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// Fades a zone's interrupt form in over the content and out again.
    /// </summary>
    public interface IInterruptTransitioner : IDisposable
    {
        void PerformTransitionToInterrupt(bool areTransitionDisabled);

        void PerformTransitionBackToRegularContent(bool areTransitionDisabled, Action<bool> stopInterruptMediaElement);

        void SkipTransition();

        IMediaElement InitialiseInterruptMediaElementForTransitions(IZone zone, MediaType type);

        void DisposeInterruptMediaElementsForTransition(IMediaElement me);

        void CenterInterruptFormInZone();
    }
}

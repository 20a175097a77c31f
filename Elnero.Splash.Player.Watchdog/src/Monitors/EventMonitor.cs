/*
 * Base for monitors that react to two event types: Start subscribes both payload handlers through
 * the shared aggregator, and subclasses supply the two OnEvent overloads, picked by payload type.
 */
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public abstract class EventMonitor<TEvent1, TPayload1, TEvent2, TPayload2> : IMonitor
        where TEvent1 : Event<TPayload1>, new()
        where TEvent2 : Event<TPayload2>, new()
    {
        public void Start()
        {
            EventAggregator.GetEvent<TEvent1>().Subscribe(OnEvent);
            EventAggregator.GetEvent<TEvent2>().Subscribe(OnEvent);
        }

        protected abstract void OnEvent(TPayload1 payload);

        protected abstract void OnEvent(TPayload2 payload);
    }
}

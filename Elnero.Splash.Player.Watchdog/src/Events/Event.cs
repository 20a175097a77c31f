/*
 * Typed publish/subscribe channel that each watchdog event derives from. Subscribe stores each
 * handler wrapped so that its exceptions are written to the console. Publish queues one
 * thread-pool work item per handler, so it returns before the handlers run, and they may run in
 * any order or at the same time. Both methods lock the handler list, so a subscription made during
 * a publish waits until every work item has been queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public abstract class Event<TPayload>
    {
        private readonly IList<Action<TPayload>> _subscriptions;

        protected Event()
        {
            _subscriptions = new List<Action<TPayload>>();
        }

        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(WrapAction(action));
            }
        }

        public virtual void Publish(TPayload payload)
        {
            lock (_subscriptions)
            {
                foreach (var subscription in _subscriptions)
                {
                    ThreadPool.QueueUserWorkItem(state => subscription.Invoke(payload));
                }
            }
        }

        private Action<TPayload> WrapAction(Action<TPayload> action)
        {
            return payload =>
            {
                try
                {
                    action(payload);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            };
        }
    }
}

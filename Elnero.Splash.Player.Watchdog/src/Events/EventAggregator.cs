/*
 * Hands out one shared instance per event type, created with its parameterless constructor on
 * first request and reused by every later caller.
 */
using System;
using System.Collections.Concurrent;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public static class EventAggregator
    {
        private static readonly ConcurrentDictionary<Type, object> Events = new ConcurrentDictionary<Type, object>();

        public static TEvent GetEvent<TEvent>() where TEvent : class, new()
        {
            return (TEvent)Events.GetOrAdd(typeof(TEvent), type => new TEvent());
        }
    }
}

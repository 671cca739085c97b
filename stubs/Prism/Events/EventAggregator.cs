// Stand-in for the Prism library, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    /// <summary>
    /// Holds one instance per event type. The SynchronizationContext current at construction (the
    /// UI thread's) is handed to each event for its UIThread subscribers.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEvent), out EventBase existing))
                {
                    existing = new TEvent { SynchronizationContext = synchronizationContext };
                    events[typeof(TEvent)] = existing;
                }
                return (TEvent)existing;
            }
        }
    }
}

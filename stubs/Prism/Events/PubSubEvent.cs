// Stand-in for the Prism library, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Prism.Events
{
    /// <summary>
    /// Where a subscriber runs: on the publishing thread, posted to the aggregator's UI context
    /// (on the publisher when there is none), or on the thread pool.
    /// </summary>
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    /// <summary>
    /// Base of all events; the aggregator sets the context UIThread subscribers are posted to.
    /// </summary>
    public abstract class EventBase
    {
        public SynchronizationContext SynchronizationContext { get; set; }
    }

    /// <summary>
    /// An event carrying one payload. Subscribers given keepSubscriberReferenceAlive = false (the
    /// default) are held weakly and dropped once collected.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public void Subscribe(Action<TPayload> action)
        {
            Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public void Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);
        }

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            var subscription = new Subscription
            {
                Action = new DelegateReference(action, keepSubscriberReferenceAlive),
                Filter = filter == null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive),
                ThreadOption = threadOption
            };
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
        }

        /// <summary>
        /// Removes every subscription of this delegate (same target and method).
        /// </summary>
        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => Equals(s.Action.Delegate, subscriber));
            }
        }

        /// <summary>
        /// Runs each live subscriber whose filter accepts the payload. Filters run on the
        /// publishing thread; collected weak subscribers are dropped.
        /// </summary>
        public void Publish(TPayload payload)
        {
            var calls = new List<(Action<TPayload> Action, Predicate<TPayload> Filter, ThreadOption Option)>();
            lock (subscriptions)
            {
                for (int i = subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = (Action<TPayload>)subscriptions[i].Action.Delegate;
                    var filter = (Predicate<TPayload>)subscriptions[i].Filter?.Delegate;
                    if (action == null || (subscriptions[i].Filter != null && filter == null))
                    {
                        subscriptions.RemoveAt(i);
                        continue;
                    }
                    calls.Insert(0, (action, filter, subscriptions[i].ThreadOption));
                }
            }
            foreach (var call in calls)
            {
                if (call.Filter != null && !call.Filter(payload))
                {
                    continue;
                }
                Action<TPayload> action = call.Action;
                switch (call.Option)
                {
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => action(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        ThreadPool.QueueUserWorkItem(_ => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }

        private class Subscription
        {
            public DelegateReference Action;
            public DelegateReference Filter;
            public ThreadOption ThreadOption;
        }

        /// <summary>
        /// Holds a delegate strongly, or only its target weakly and rebuilds the delegate on use.
        /// A delegate without a target (static method) is always held strongly.
        /// </summary>
        private class DelegateReference
        {
            private readonly Delegate strong;
            private readonly WeakReference weakTarget;
            private readonly MethodInfo method;
            private readonly Type delegateType;

            public DelegateReference(Delegate target, bool keepAlive)
            {
                if (keepAlive || target.Target == null)
                {
                    strong = target;
                }
                else
                {
                    weakTarget = new WeakReference(target.Target);
                    method = target.Method;
                    delegateType = target.GetType();
                }
            }

            /// <summary>
            /// The delegate, or null once its weakly held target has been collected.
            /// </summary>
            public Delegate Delegate
            {
                get
                {
                    if (strong != null)
                    {
                        return strong;
                    }
                    object target = weakTarget.Target;
                    return target == null ? null : method.CreateDelegate(delegateType, target);
                }
            }
        }
    }
}

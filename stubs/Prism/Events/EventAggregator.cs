// Stand-in for Prism 8 Prism.Events (IEventAggregator, EventAggregator, EventBase, PubSubEvent,
// PubSubEvent<T>, SubscriptionToken), written from this repo's callers. Publishing runs the
// subscribers on the publisher's thread and touches no WPF type, so events work under Mono.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Hands out one instance per event type.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType();
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// Identifies one subscription, for Unsubscribe.
    /// </summary>
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid _token = Guid.NewGuid();

        public bool Equals(SubscriptionToken other) => other != null && _token == other._token;

        public override bool Equals(object obj) => Equals(obj as SubscriptionToken);

        public override int GetHashCode() => _token.GetHashCode();
    }

    /// <summary>
    /// The subscriber list of one event. Subscribers are held by weak reference (as Prism does by
    /// default), so a subscriber that nothing else references stops receiving once collected.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        protected SubscriptionToken InternalSubscribe(Delegate action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var subscription = new Subscription(action);
            lock (_subscriptions) _subscriptions.Add(subscription);
            return subscription.Token;
        }

        protected void InternalUnsubscribe(Delegate action)
        {
            lock (_subscriptions)
            {
                int index = _subscriptions.FindIndex(s => s.Matches(action));
                if (index >= 0) _subscriptions.RemoveAt(index);
            }
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.Token.Equals(token));
        }

        /// <summary>
        /// The live subscribers in subscription order; subscribers already collected are dropped.
        /// </summary>
        protected List<Delegate> GetLiveSubscribers()
        {
            var live = new List<Delegate>();
            lock (_subscriptions)
            {
                for (int i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    Delegate target = _subscriptions[i].GetDelegate();
                    if (target == null) _subscriptions.RemoveAt(i);
                    else live.Insert(0, target);
                }
            }
            return live;
        }

        private sealed class Subscription
        {
            private readonly Type _delegateType;
            private readonly MethodInfo _method;
            private readonly WeakReference _target;
            private readonly Delegate _static;

            public Subscription(Delegate action)
            {
                _delegateType = action.GetType();
                _method = action.Method;
                if (action.Target == null) _static = action;
                else _target = new WeakReference(action.Target);
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public Delegate GetDelegate()
            {
                if (_static != null) return _static;
                object target = _target.Target;
                return target == null ? null : Delegate.CreateDelegate(_delegateType, target, _method);
            }

            public bool Matches(Delegate action)
            {
                if (_static != null) return _static.Equals(action);
                return action.Method == _method && ReferenceEquals(action.Target, _target.Target);
            }
        }
    }

    /// <summary>
    /// Event without a payload.
    /// </summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => InternalSubscribe(action);

        /// <summary>
        /// Calls each subscriber on this thread; an exception from a subscriber reaches the caller.
        /// </summary>
        public virtual void Publish()
        {
            foreach (Delegate subscriber in GetLiveSubscribers()) ((Action)subscriber)();
        }
    }

    /// <summary>
    /// Event carrying a payload of type TPayload.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => InternalSubscribe(action);

        public virtual void Unsubscribe(Action<TPayload> subscriber) => InternalUnsubscribe(subscriber);

        /// <summary>
        /// Calls each subscriber on this thread; an exception from a subscriber reaches the caller.
        /// </summary>
        public virtual void Publish(TPayload payload)
        {
            foreach (Delegate subscriber in GetLiveSubscribers()) ((Action<TPayload>)subscriber)(payload);
        }
    }
}

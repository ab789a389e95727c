// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): the event aggregator.
namespace Microsoft.Practices.Prism.Events
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Prism 4 also offers BackgroundThread, which runs the subscriber on a thread-pool thread;
    /// this stub has only these two options.
    /// </summary>
    public enum ThreadOption { PublisherThread, UIThread }

    public class SubscriptionToken { }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>One event instance per event type. UIThread subscribers run through the synchronization
    /// context of the thread that built the aggregator (the UI thread); without one they run at once.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                EventBase e;
                if (!events.TryGetValue(typeof(TEventType), out e))
                {
                    e = new TEventType { UIContext = uiContext };
                    events.Add(typeof(TEventType), e);
                }
                return (TEventType)e;
            }
        }
    }

    public abstract class EventBase
    {
        internal SynchronizationContext UIContext;
    }

    public class CompositePresentationEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false, null);
        }

        /// <summary>Without keepSubscriberReferenceAlive the event holds the subscriber weakly, and a
        /// collected subscriber drops out.</summary>
        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            if (action == null) throw new ArgumentNullException("action");
            Subscription s = new Subscription
            {
                Action = new DelegateReference(action, keepSubscriberReferenceAlive),
                Filter = filter == null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive),
                ThreadOption = threadOption,
                Token = new SubscriptionToken()
            };
            lock (subscriptions) subscriptions.Add(s);
            return s.Token;
        }

        /// <summary>
        /// Prism 4's event also unsubscribes by the action itself and answers Contains; here a
        /// subscription is found only by the token Subscribe returned.
        /// </summary>
        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (subscriptions) subscriptions.RemoveAll(s => s.Token == token);
        }

        public virtual void Publish(TPayload payload)
        {
            List<Subscription> live = new List<Subscription>();
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => s.Action.Target == null || (s.Filter != null && s.Filter.Target == null));
                live.AddRange(subscriptions);
            }
            foreach (Subscription s in live)
            {
                Action<TPayload> action = (Action<TPayload>)s.Action.Target;
                Predicate<TPayload> filter = s.Filter == null ? null : (Predicate<TPayload>)s.Filter.Target;
                if (action == null || (filter != null && !filter(payload))) continue;
                if (s.ThreadOption == ThreadOption.UIThread && UIContext != null)
                    UIContext.Post(_ => action(payload), null);
                else
                    action(payload);
            }
        }

        private class Subscription
        {
            public DelegateReference Action;
            public DelegateReference Filter;
            public ThreadOption ThreadOption;
            public SubscriptionToken Token;
        }
    }

    /// <summary>A delegate held strongly, or by a weak reference to its target object.</summary>
    internal class DelegateReference
    {
        private readonly Delegate strong;
        private readonly WeakReference weakTarget;
        private readonly MethodInfo method;
        private readonly Type delegateType;

        public DelegateReference(Delegate d, bool keepAlive)
        {
            if (keepAlive || d.Target == null) strong = d;
            else { weakTarget = new WeakReference(d.Target); method = d.Method; delegateType = d.GetType(); }
        }

        public Delegate Target
        {
            get
            {
                if (strong != null) return strong;
                object target = weakTarget.Target;
                return target == null ? null : Delegate.CreateDelegate(delegateType, target, method);
            }
        }
    }
}

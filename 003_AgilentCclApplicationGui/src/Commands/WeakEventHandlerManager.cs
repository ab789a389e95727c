/*
 * Keeps event handlers without keeping their targets alive: each entry holds the handler's target
 * through a weak reference together with its method, so a subscriber that is collected simply
 * drops out. Dead entries are removed whenever the list is walked; live handlers are called with
 * the sender.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Agilent.Ccl.Application.Gui
{
    /// <summary>
    /// Helper for events whose handlers are held through weak references.
    /// </summary>
    internal static class WeakEventHandlerManager
    {
        /// <summary>
        /// Adds a handler, creating the list on first use.
        /// </summary>
        public static void AddWeakReferenceHandler(ref List<WeakReference> handlers, EventHandler handler, int defaultListSize)
        {
            if (handler == null)
            {
                return;
            }

            if (handlers == null)
            {
                handlers = defaultListSize > 0 ? new List<WeakReference>(defaultListSize) : new List<WeakReference>();
            }

            foreach (EventHandler single in handler.GetInvocationList())
            {
                handlers.Add(new HandlerReference(single));
            }
        }

        /// <summary>
        /// Removes a handler together with any entry whose target has been collected.
        /// </summary>
        public static void RemoveWeakReferenceHandler(List<WeakReference> handlers, EventHandler handler)
        {
            if (handlers == null || handler == null)
            {
                return;
            }

            for (int i = handlers.Count - 1; i >= 0; i--)
            {
                var entry = (HandlerReference)handlers[i];
                EventHandler existing = entry.GetHandler();
                if (existing == null || existing == handler)
                {
                    handlers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Calls every live handler with the sender and empty event arguments.
        /// </summary>
        public static void CallWeakReferenceHandlers(object sender, List<WeakReference> handlers)
        {
            if (handlers == null)
            {
                return;
            }

            var live = new List<EventHandler>(handlers.Count);
            for (int i = 0; i < handlers.Count; )
            {
                EventHandler handler = ((HandlerReference)handlers[i]).GetHandler();
                if (handler == null)
                {
                    handlers.RemoveAt(i);
                    continue;
                }

                live.Add(handler);
                i++;
            }

            foreach (EventHandler handler in live)
            {
                handler(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A handler whose target is held weakly; a static handler has no target and is kept as is.
        /// </summary>
        private sealed class HandlerReference : WeakReference
        {
            private readonly MethodInfo _method;
            private readonly EventHandler _staticHandler;

            public HandlerReference(EventHandler handler)
                : base(handler.Target)
            {
                _method = handler.Method;
                if (handler.Target == null)
                {
                    _staticHandler = handler;
                }
            }

            public EventHandler GetHandler()
            {
                if (_staticHandler != null)
                {
                    return _staticHandler;
                }

                object target = Target;
                return target == null ? null : (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), target, _method);
            }
        }
    }
}

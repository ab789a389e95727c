/*
 * Keeps, per event type, a list of listeners for one session and delivers each event from a
 * VisaEventAdapter to them. The adapter is built with this object's DispatchEvent as its callback.
 * Its native handler for a type is installed when the first listener for that type arrives and
 * uninstalled when the last one leaves. One lock object guards the map in add, remove, close and
 * dispatch.
 */
using System;
using System.Collections.Generic;

using Ivi.Visa;

using static Keysight.Visa.NativeWrapper;

namespace Keysight.Visa
{
    internal sealed class VisaEventDispatcher : IDisposable
    {
        internal VisaEventDispatcher (IVisaSession session, UInt32 sessionHandle)
        {
            mSession = session;
            mSessionHandle = sessionHandle;
            // The adapter gets the session handle and DispatchEvent as its callback; the listener
            // map starts empty, so no native handler is installed yet.
            mEventAdapter = new VisaEventAdapter(sessionHandle, new VisaEventAdapter.VisaEventHandler(DispatchEvent));
            mEventListeners = new Dictionary<EventType, List<IVisaEventListener>>(); 
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Installs the native handler only when the list is empty before the add, so the second
        /// listener for a type reuses it. Adding the same listener twice stores two entries.
        /// </summary>
        internal void AddEventListener(EventType eventType, IVisaEventListener listener)
        {
            lock (mLockObject)
            {
                if (false == mEventListeners.ContainsKey(eventType))
                {
                    mEventListeners[eventType] = new List<IVisaEventListener>();
                }

                if (mEventListeners[eventType].Count == 0)
                {
                    InstallHandler(eventType);
                }

                mEventListeners[eventType].Add(listener);
            }
        }

        /// <summary>
        /// Removes only the first entry equivalent to the listener, so a listener added twice needs
        /// two calls. An event type with no list is ignored.
        /// </summary>
        internal void RemoveEventListener(EventType eventType, IVisaEventListener listener)
        {
            lock (mLockObject)
            {
                if (mEventListeners.ContainsKey(eventType))
                {
                    List<IVisaEventListener> listeners = mEventListeners[eventType];

                    for (int i = 0; i < listeners.Count; i++)
                    {
                        if (listener.IsEquivalent(listeners[i]))
                        {
                            listeners.RemoveAt(i);
                            break;
                        }
                    }

                    //uninstall native handler if no more listeners
                    if (listeners.Count == 0)
                    {
                        UninstallHandler(eventType);
                    }
                }
            }
        }


        /// <summary>
        /// Uninstalls only the types that still have listeners, then clears the map. A later
        /// AddEventListener creates a new list and installs the handler again.
        /// </summary>
        internal void Close()
        {
            lock (mLockObject)
            {
                //uninstall event handlers (along with their listeners... effectively clearing all)
                foreach (EventType eventType in mEventListeners.Keys)
                {
                    if (mEventListeners[eventType].Count > 0)
                    {
                        UninstallHandler(eventType);
                    }
                }

                mEventListeners.Clear();
            }
        }

        private void InstallHandler(EventType eventType)
        {
            mEventAdapter.InstallHandler(eventType);
        }

        private void UninstallHandler(EventType eventType)
        {
            mEventAdapter.UninstallHandler(eventType);
        }

        /// <summary>
        /// Runs the listeners while holding the lock. The lock is reentrant on the same thread, so
        /// a listener may remove itself during OnEvent; the ToArray snapshot keeps that change from
        /// breaking the loop.
        /// </summary>
        private void DispatchEvent(EventType eventType, UInt32 context)
        {
            lock (mLockObject)
            {
                if (mEventListeners.ContainsKey(eventType))
                {
                    foreach (IVisaEventListener eventListener in mEventListeners[eventType].ToArray())
                    {
                        eventListener.OnEvent(mSession, eventType, context);
                    }
                }
            }
        }

        private IVisaSession mSession;
        private UInt32 mSessionHandle;
        private VisaEventAdapter mEventAdapter;
        private Dictionary<EventType, List<IVisaEventListener>> mEventListeners;
        private object mLockObject = new object();
    }
}

/*
 * Two classes collect change notifications in concurrent queues and publish each batch as one
 * message through the publish handler. The first notification in a quiet period starts a one-shot
 * timer, and later notifications only enqueue until it fires. The timer callback drains the queues
 * under the shared lock, builds one payload and publishes it. It also disposes and clears the
 * timer, so the next notification opens a new window. If the buffer time is zero or negative, each
 * notification is published on the calling thread as soon as it arrives.
 */
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.Tlo.Kf.Comm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
namespace Agilent.ACE2.Shared.Kingfisher
{
    /// <summary>
    /// Used to buffer notifications from Aplet agents for device, chassis, and interface changes.
    /// Class purpose is to reduce the flow of notification events for quantities that change rapidly.
    /// </summary>
    public class BufferAceNotifications
    {
        Timer _bufferTimer;
        IPublishApiNotification _pub;
        object _lockObject;
        ConcurrentQueue<ArgMap> _devicesList = new ConcurrentQueue<ArgMap>();
        ConcurrentQueue<ArgMap> _chassisList = new ConcurrentQueue<ArgMap>();
        ConcurrentQueue<ArgMap> _interfaceList = new ConcurrentQueue<ArgMap>();
        /// <summary>
        /// The constructor overwrites this default with its bufferTime argument.
        /// </summary>
        int _bufferTime = 100;

        public BufferAceNotifications(IPublishApiNotification pubHandler, int bufferTime)
        {
            _pub = pubHandler;
            _lockObject = new object();
            _bufferTime = bufferTime;
        }

        public void DeviceNotification(ArgMap payload)
        {
            // Enqueueing and the timer check share one lock, so a notification cannot slip in
            // between the callback draining the queues and clearing the timer.
            lock (_lockObject)
            {
                _devicesList.Enqueue(payload);
                BeginBuffering();
            }
        }

        public void InterfaceNotification(ArgMap payload)
        {
            lock (_lockObject)
            {
                _interfaceList.Enqueue(payload);
                BeginBuffering();
            }
        }

        public void ChassisNotification(ArgMap payload)
        {
            lock (_lockObject)
            {
                _chassisList.Enqueue(payload);
                BeginBuffering();
            }
        }

        void BeginBuffering()
        {
            lock (_lockObject)
            {
                // TimerProc is called here while the caller's lock is still held, which works
                // because C# locks can be re-entered by the same thread.
                if (_bufferTime <= 0)
                {
                    // no timer to start publish immediately
                    TimerProc(null);
                }
                else if (_bufferTimer == null)
                {
                    // The period is Timeout.Infinite, so the timer fires only once, _bufferTime ms
                    // after the first queued notification. With 100 ms and notifications at 0, 30
                    // and 80 ms, one message carrying all three is published at about 100 ms.
                    _bufferTimer = new Timer(TimerProc, null, _bufferTime, Timeout.Infinite);
                }
            }

        }

        void TimerProc(object state)
        {
            lock (_lockObject)
            {
                // The count only grows when TryDequeue succeeds, so it can still be zero if a
                // queue that looked non-empty yields nothing.
                int count = 0;   // maintain a count of how many messages in the queue so we don't publish an empty list

                // A key such as "DeviceChanges" is added only when its queue had items, so a
                // published payload holds just the categories that changed.
                ArgMap payload = new ArgMap();
                if (_devicesList.Count > 0)
                {
                    ArgList arglist = new ArgList();
                    while (!_devicesList.IsEmpty)
                    {
                        ArgMap message;
                        if (_devicesList.TryDequeue(out message))
                        {
                            arglist.Add(message);
                            count++;
                        }
                    }
                    payload.Add("DeviceChanges", arglist);
                }

                if (_chassisList.Count > 0)
                {
                    ArgList arglist = new ArgList();
                    while (!_chassisList.IsEmpty)
                    {
                        ArgMap message;
                        if (_chassisList.TryDequeue(out message))
                        {
                            arglist.Add(message);
                            count++;
                        }
                    }
                    payload.Add("ChassisChanges", arglist);
                }

                if (_interfaceList.Count > 0)
                {
                    ArgList arglist = new ArgList();
                    while (!_interfaceList.IsEmpty)
                    {
                        ArgMap message;
                        if (_interfaceList.TryDequeue(out message))
                        {
                            arglist.Add(message);
                            count++;
                        }
                    }
                    payload.Add("InterfaceChanges", arglist);
                }

                // The timer is cleared before publishing, so any notification after this callback
                // starts a new window.
                if (_bufferTimer != null) _bufferTimer.Dispose();
                _bufferTimer = null;
                if ((count > 0) && (payload != null) && (payload.Count > 0))
                    _pub.PublishThis("AceApi_InstrumentChanges", payload);
            }
        }
    }


    /// <summary>
    /// Used to buffer device change notifications for the public API.
    /// Class purpose is to reduce the flow of notification events for quantities that change rapidly.
    /// Devices collected within the buffer time are grouped by instrument and published together.
    /// </summary>
    public class BufferPublicApiNotification
    {
        Timer _bufferTimer;
        IPublishApiNotification _pub;
        object _lockObject;
        ConcurrentQueue<ModelElement> _devicesList = new ConcurrentQueue<ModelElement>();
        int _bufferTime = 100;
        VisaAliases _aliases;
        IFavoriteSettings _favSettings;

        public BufferPublicApiNotification(IPublishApiNotification pubHandler, int bufferTime, VisaAliases aliases, IFavoriteSettings favoriteSettings)
        {
            _pub = pubHandler;
            _lockObject = new object();
            _bufferTime = bufferTime;
            _aliases = aliases;
            _favSettings = favoriteSettings;
        }

        public void DeviceNotification(ModelElement element)
        {
            lock (_lockObject)
            {
                _devicesList.Enqueue(element);
                BeginBuffering();
            }
        }


        void BeginBuffering()
        {

            lock (_lockObject)
            {
                if (_bufferTime <= 0)
                {
                    // no timer to start publish immediately
                    TimerProc(null);
                }
                else if (_bufferTimer == null)
                {
                    _bufferTimer = new Timer(TimerProc, null, _bufferTime, Timeout.Infinite);
                }
            }

        }

        void TimerProc(object state)
        {
            lock (_lockObject)
            {

                // Instrument keys are grouped without regard to case, so devices keyed "ABC1" and
                // "abc1" end up in one list.
                var instrumentKeys = new Dictionary<string, List<ModelDevice>>(StringComparer.OrdinalIgnoreCase);
                ArgList instrumentAL = new ArgList();
                while (!_devicesList.IsEmpty)
                {
                    ModelElement message;
                    if (_devicesList.TryDequeue(out message))
                    {
                        // Elements that are not ModelDevice are still removed from the queue but
                        // are dropped.
                        ModelDevice md = message as ModelDevice;
                        if (md != null)
                        {
                            if (!instrumentKeys.ContainsKey(md.InstrumentKey))
                            {
                                instrumentKeys[md.InstrumentKey] = new List<ModelDevice>();
                            }
                            instrumentKeys[md.InstrumentKey].Add(md);
                        }
                    }
                }
                // This call is made even when nothing was grouped. The message is then published
                // only if the call returns at least one instrument.
                instrumentAL = Agilent.ACE2.Shared.RemoteAPI.ApiDataRepresentation.MakePublicUniqueInstrumentRepresentation(instrumentKeys, _aliases, _favSettings);

                if (instrumentAL.Count > 0)
                {
                    ArgMap payload = new ArgMap();
                    payload["Instruments"] = instrumentAL;
                    _pub.PublishThis("InstrumentConnectionChanges", payload);
                }


                // Unlike the first class, this one clears the timer after publishing. A
                // notification that arrives during the publish call waits for the lock and then
                // starts a new timer.
                if (_bufferTimer != null) _bufferTimer.Dispose();
                _bufferTimer = null;
            }
        }
    }
}

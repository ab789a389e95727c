/*
 * Collects traced instrument I/O calls from a monitoring coordinator and passes them on to a
 * subscriber at a throttled rate. One lazily created instance routes the coordinator's callback
 * into MessageReceived. MessageReceived queues ClientSend messages by input timestamp and fills in
 * missing timing or program data from ClientReceive or ServerSend messages with the same key. A
 * timer only raises CatchMessage; the next incoming message then releases the smallest-keyed entry
 * through ActionMessageReceived. StartMonitoring starts both the engine and the timer, and
 * StopMonitoring halts both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    public class IOMonitorPublicAPIs
    {
        private static readonly object _syncLock = new object();
        private static IOMonitorPublicAPIs _instance;
        private IMessageEngine mMessageEngine;
        private readonly ESMonitoringCoordinator mCoordinator;
        private System.Timers.Timer aTimer;


        /// <summary>
        /// Keys use the default string comparer, so First() returns the smallest timestamp string;
        /// Shrink keeps the count near 1000.
        /// </summary>
        private SortedDictionary<String, SimpleMessage> mMessageQueue = new SortedDictionary<String, SimpleMessage>();

        /// <summary>
        /// The unlocked test skips locking once built; the second test inside the lock stops two
        /// racing first callers from each creating an instance.
        /// </summary>
        public  static IOMonitorPublicAPIs Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new IOMonitorPublicAPIs();
                        }
                    }
                }

                return _instance;
            }
        }

        private IOMonitorPublicAPIs()
        {
            var iOMonitorSettings = new IOMonitorSettings((CallingProgram) 0);

            mCoordinator = new ESMonitoringCoordinator(iOMonitorSettings);
            mCoordinator.ActionMessageReceived = (s, e) => MessageReceived(s, e);
            mMessageEngine = new MessageEngine(iOMonitorSettings, mCoordinator);

            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            
            // The auto-property is still 0 here, so this always sets it to 1, giving a 1000 ms
            // interval.
            if (ReceiveIntervalSecond == 0 || ReceiveIntervalSecond < 0)
            {
                ReceiveIntervalSecond = 1;
            }

            aTimer.Interval = ReceiveIntervalSecond * 1000;
        }

        /// <summary>
        /// No message is released here, so with no incoming traffic nothing is emitted however many
        /// ticks pass.
        /// </summary>
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            CatchMessage = true;
        }

        public void StartMonitoring()
        {
            mMessageEngine.Start();
            aTimer.Enabled = true;
        }

        public void StopMonitoring()
        {
            mMessageEngine.Stop();
            aTimer.Enabled = false;
        }

        /// <summary>
        /// Reads the global trace switch, not whether this instance's engine or timer was started.
        /// </summary>
        public bool IsMonitoring()
        {
            return AgtTraceHelper.GlobalEnabled == true;
        }

        private void MessageReceived(object source, MessageReceivedEventArgs args)
        {
            // A repeated key makes Add throw, and the catch drops that message.
            if (args.message.Type == MessageType.ClientSend)
            {
                try
                {
                    var m = args.message as VisaSiclMessage;
                    var simpleMessage = new SimpleMessage();
                    simpleMessage.Address = m.EventServerMessage.Address;
                    simpleMessage.ElapsedTime = m.EventServerMessage.ElapsedNS;
                    simpleMessage.MethodName = m.EventServerMessage.MethodName;
                    simpleMessage.Program = m.EventServerMessage.AppName;
                    simpleMessage.TimeStamp = m.EventServerMessage.TimeStamp.TimeStamp;
                    mMessageQueue.Add(args.message.TimeStamp.InputTimeStampString, simpleMessage);
                    Shrink();
                }
                catch (Exception e)
                {
                }
            }
            else if (args.message.Type == MessageType.ClientReceive ||
                     args.message.Type == MessageType.ServerSend)
            {
                try
                {
                    // Only fills an existing entry whose key matches this message's input
                    // timestamp string.
                    if (mMessageQueue.Count != 0)
                        UpdateMessage(args.message);
                }
                catch (Exception e)
                {
                }
            }


            if (mMessageQueue.Count == 0)
                return;

            // At most one entry leaves per tick, because the flag is cleared after release; with a
            // 1 s interval and ten sends a second, nine stay queued each second.
            if (CatchMessage)
            {
                // Reassigning picks up any ReceiveIntervalSecond value set after construction.
                aTimer.Interval = ReceiveIntervalSecond * 1000;
                // Copies the smallest-keyed entry into a new SimpleMessage, removes it, then hands
                // the copy on.
                var kv = mMessageQueue.First();
                var m = kv.Value;

                var s = kv.Key;
                var sim = new SimpleMessage();
                sim.MethodName = m.MethodName;
                sim.Address = m == null ? "NULL" : m.Address;
                sim.Program = m.Program;
                sim.ElapsedTime = m.ElapsedTime;
                sim.TimeStamp = m.TimeStamp;
                mMessageQueue.Remove(s);

                ActionMessageReceived(source, sim);

                CatchMessage = false;

            }
        }

        public Action<object, SimpleMessage> ActionMessageReceived { get; set; }

        /// <summary>
        /// Runs after each Add, so the count reaches at most 1001 and drops back to 1000 by
        /// removing the smallest key.
        /// </summary>
        private void Shrink()
        {
            if (mMessageQueue.Count > 1000)
            {
                mMessageQueue.Remove(mMessageQueue.First().Key);
            }
        }

        /// <summary>
        /// Fills only fields still at defaults (ElapsedTime 0, Program null); any exception, such
        /// as from a message that is not a VisaSiclMessage, is swallowed.
        /// </summary>
        private void UpdateMessage(IMessage message)
        {
            try
            {
                SimpleMessage s = null;
                if (mMessageQueue.TryGetValue(message.TimeStamp.InputTimeStampString, out s))
                {
                    var m = message as VisaSiclMessage;
                    if (s.ElapsedTime == 0)
                    {
                        s.ElapsedTime = m.EventServerMessage.ElapsedNS;
                    }

                    if (s.Program == null)
                    {
                        s.Program = m.EventServerMessage.AppName;
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Only the constructor replaces a non-positive value with 1.
        /// </summary>
        public int ReceiveIntervalSecond { get; set; }
        
        /// <summary>
        /// Set on the timer's thread, read and cleared in MessageReceived.
        /// </summary>
        private bool CatchMessage;
    }
}

/*
 * Receiving trace messages: the engine switches global tracing on, connects to the trace event
 * server and hands each record to the coordinator, which turns it into a message for its receiver.
 */
using System;
using IoTraceEventServer;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>Whether the I/O libraries trace their calls.</summary>
    public static class AgtTraceHelper
    {
        public static bool GlobalEnabled { get; set; }
    }

    public interface IMessageEngine
    {
        void Start();
        void Stop();
    }

    public class MessageEngine : IMessageEngine
    {
        private readonly IOMonitorSettings mSettings;
        private readonly ESMonitoringCoordinator mCoordinator;
        private TraceListener mListener;

        public MessageEngine(IOMonitorSettings settings, ESMonitoringCoordinator coordinator)
        {
            mSettings = settings;
            mCoordinator = coordinator;
        }

        public void Start()
        {
            if (mListener != null)
                return;
            mListener = new TraceListener(mSettings.EventServerPort);
            mListener.RecordReceived += mCoordinator.Dispatch;
            mListener.Start();
            AgtTraceHelper.GlobalEnabled = true;
        }

        public void Stop()
        {
            AgtTraceHelper.GlobalEnabled = false;
            if (mListener != null)
                mListener.Stop();
            mListener = null;
        }
    }

    public class ESMonitoringCoordinator
    {
        public ESMonitoringCoordinator(IOMonitorSettings settings)
        {
        }

        public Action<object, MessageReceivedEventArgs> ActionMessageReceived { get; set; }

        /// <summary>Turns one event-server record into a message and passes it on.</summary>
        public void Dispatch(TraceRecord record)
        {
            var message = new VisaSiclMessage((MessageType)Enum.Parse(typeof(MessageType), record.Kind.ToString()), new EventServerMessage
            {
                Address = record.Address,
                MethodName = record.MethodName,
                AppName = record.AppName,
                ElapsedNS = record.ElapsedNS,
                TimeStamp = new MessageTimeStamp(record.InputTime, record.Time)
            });
            var receiver = ActionMessageReceived;
            if (receiver != null)
                receiver(this, new MessageReceivedEventArgs(message));
        }
    }
}

/*
 * The trace messages the monitor receives: a VISA/SICL call entering the I/O library (ClientSend) or
 * its reply, with the event server's fields. A reply's InputTimeStampString is that of the call it
 * answers, which pairs the two; the string sorts in time order.
 */
using System;
using System.Globalization;
using IoTraceEventServer;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    public enum CallingProgram { PublicApi }

    public class IOMonitorSettings
    {
        public IOMonitorSettings(CallingProgram callingProgram)
        {
            EventServerPort = TraceEventServer.Port;
        }

        /// <summary>Loopback port of the trace event server.</summary>
        public int EventServerPort { get; private set; }
    }

    public enum MessageType { ClientSend, ClientReceive, ServerSend }

    public class MessageTimeStamp
    {
        public MessageTimeStamp(DateTime inputTime, DateTime timeStamp)
        {
            InputTimeStampString = inputTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            TimeStamp = timeStamp;
        }

        /// <summary>When the traced call entered the library.</summary>
        public string InputTimeStampString { get; private set; }

        /// <summary>When this message was traced.</summary>
        public DateTime TimeStamp { get; private set; }
    }

    public interface IMessage
    {
        MessageType Type { get; }
        MessageTimeStamp TimeStamp { get; }
    }

    public class EventServerMessage
    {
        public string Address { get; set; }
        public string MethodName { get; set; }
        public string AppName { get; set; }
        public double ElapsedNS { get; set; }
        public MessageTimeStamp TimeStamp { get; set; }
    }

    public class VisaSiclMessage : IMessage
    {
        public VisaSiclMessage(MessageType type, EventServerMessage eventServerMessage)
        {
            Type = type;
            EventServerMessage = eventServerMessage;
        }

        public MessageType Type { get; private set; }
        public EventServerMessage EventServerMessage { get; private set; }
        public MessageTimeStamp TimeStamp { get { return EventServerMessage.TimeStamp; } }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public readonly IMessage message;

        public MessageReceivedEventArgs(IMessage message) { this.message = message; }
    }
}

// Stand-in for the IVI VISA.NET shared components (Ivi.Visa): parse result, exception and event data classes.
using System;

namespace Ivi.Visa
{
    public class ParseResult
    {
        public ParseResult(string originalResourceName, HardwareInterfaceType interfaceType, short interfaceNumber, string resourceClass, string expandedUnaliasedName, string aliasIfExists)
        {
            OriginalResourceName = originalResourceName;
            InterfaceType = interfaceType;
            InterfaceNumber = interfaceNumber;
            ResourceClass = resourceClass;
            ExpandedUnaliasedName = expandedUnaliasedName;
            AliasIfExists = aliasIfExists;
        }

        public string OriginalResourceName { get; private set; }
        public HardwareInterfaceType InterfaceType { get; private set; }
        public short InterfaceNumber { get; private set; }
        public string ResourceClass { get; private set; }
        public string ExpandedUnaliasedName { get; private set; }
        public string AliasIfExists { get; private set; }
    }

    /// <summary>An error status returned by the native VISA library.</summary>
    public class NativeVisaException : Exception
    {
        /// <summary>
        /// This stub derives NativeVisaException straight from Exception. In the VISA.NET shared
        /// components it derives from VisaException, so code that catches VisaException does not
        /// catch this stub's exception.
        /// </summary>
        public NativeVisaException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class VisaEventArgs : EventArgs
    {
        public VisaEventArgs(EventType eventType)
        {
            EventType = eventType;
        }

        public EventType EventType { get; private set; }
    }

    public class VxiTriggerEventArgs : VisaEventArgs
    {
        public VxiTriggerEventArgs(TriggerLine line) : base(EventType.Trigger)
        {
            Line = line;
        }

        public TriggerLine Line { get; private set; }
    }

    public class GpibControllerInChargeEventArgs : VisaEventArgs
    {
        public GpibControllerInChargeEventArgs(bool isControllerInCharge) : base(EventType.GpibControllerInCharge)
        {
            IsControllerInCharge = isControllerInCharge;
        }

        public bool IsControllerInCharge { get; private set; }
    }

    public class PxiInterruptEventArgs : VisaEventArgs
    {
        public PxiInterruptEventArgs(int sequence, int data) : base(EventType.PxiInterrupt)
        {
            Sequence = sequence;
            Data = data;
        }

        public int Sequence { get; private set; }
        public int Data { get; private set; }
    }

    public class UsbInterruptEventArgs : VisaEventArgs
    {
        public UsbInterruptEventArgs(byte[] data) : base(EventType.UsbInterrupt)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public class VxiInterruptEventArgs : VisaEventArgs
    {
        public VxiInterruptEventArgs(short level, int statusId) : base(EventType.VxiVmeInterrupt)
        {
            Level = level;
            StatusId = statusId;
        }

        public short Level { get; private set; }
        public int StatusId { get; private set; }
    }

    public class VxiSignalProcessorEventArgs : VisaEventArgs
    {
        public VxiSignalProcessorEventArgs(int statusId) : base(EventType.VxiSignalProcessor)
        {
            StatusId = statusId;
        }

        public int StatusId { get; private set; }
    }
}

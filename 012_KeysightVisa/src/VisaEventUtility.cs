using System;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Builds the typed event arguments from the attributes of a native event context.
    /// </summary>
    internal static class VisaEventUtility
    {
        internal static GpibControllerInChargeEventArgs CreateGpibControllerInChargeEventArgs(UInt32 context)
        {
            return new GpibControllerInChargeEventArgs(NativeWrapper.GetAttributeBoolean(context, (int)NativeVisaAttribute.GpibReceivedControllerInChargeState));
        }

        internal static PxiInterruptEventArgs CreatePxiInterruptEventArgs(UInt32 context)
        {
            return new PxiInterruptEventArgs(
                NativeWrapper.GetAttributeInt32(context, (int)NativeVisaAttribute.PxiReceivedInterruptSequence),
                NativeWrapper.GetAttributeInt32(context, (int)NativeVisaAttribute.PxiReceivedInterruptData));
        }

        internal static UsbInterruptEventArgs CreateUsbInterruptEventArgs(UInt32 context)
        {
            int size = (ushort)NativeWrapper.GetAttributeInt16(context, (int)NativeVisaAttribute.UsbReceivedInterruptSize);
            return new UsbInterruptEventArgs(NativeWrapper.GetAttributeBytes(context, (int)NativeVisaAttribute.UsbReceivedInterruptData, size));
        }

        internal static VxiInterruptEventArgs CreateVxiInterruptEventArgs(UInt32 context)
        {
            return new VxiInterruptEventArgs(
                NativeWrapper.GetAttributeInt16(context, (int)NativeVisaAttribute.ReceivedInterruptLevel),
                NativeWrapper.GetAttributeInt32(context, (int)NativeVisaAttribute.InterruptStatusId));
        }

        internal static VxiSignalProcessorEventArgs CreateVxiSignalProcessorEventArgs(UInt32 context)
        {
            return new VxiSignalProcessorEventArgs((ushort)NativeWrapper.GetAttributeInt16(context, (int)NativeVisaAttribute.SignalProcessorStatusId));
        }

        internal static VxiTriggerEventArgs CreateVxiTriggerEventArgs(UInt32 context)
        {
            return new VxiTriggerEventArgs((TriggerLine)NativeWrapper.GetAttributeInt16(context, (int)NativeVisaAttribute.ReceivedTriggerId));
        }
    }
}

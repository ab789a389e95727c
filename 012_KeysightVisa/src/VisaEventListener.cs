/*
 * Turns the dispatcher's untyped callback (session, event type, context) into a call to a typed
 * EventHandler<T>. The generic base does the invoking and the equivalence test. Each subclass only
 * decides how to build its event args, in most cases from the context value alone. Equivalence
 * compares the wrapped delegates, so a new wrapper around the same handler matches the one that
 * was registered.
 */
using System;

using Ivi.Visa;

using static Keysight.Visa.NativeWrapper;
namespace Keysight.Visa
{
    internal abstract class AbstractVisaEventListener<T> : IVisaEventListener where T : VisaEventArgs 
    {
        /// <summary>
        /// Called only when a handler is set, once for each delivered event, so every handler call
        /// gets a newly built args object.
        /// </summary>
        protected abstract T CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context);
        protected EventHandler<T> mHandler;

        #region Constructors

        internal AbstractVisaEventListener(EventHandler<T> handler)
        {
            mHandler = handler;
        }
        #endregion

        #region IVisaEventListener Members

        /// <summary>
        /// With a null handler nothing is built and the event is dropped. The session is passed as
        /// the sender of the handler.
        /// </summary>
        void IVisaEventListener.OnEvent(IVisaSession session, EventType eventType, UInt32 context)
        {
            if (mHandler != null)
            {
                T eventArgs = CreateEventArgs(session, eventType, context);
                mHandler(session, eventArgs);
            }
        }

        /// <summary>
        /// Listeners of different T never match; for example, a VisaEventListener and a
        /// PxiInterruptEventListener are never equivalent. For the same T, delegate equality
        /// decides, so two wrappers that each hold null handlers also count as equivalent.
        /// </summary>
        bool IVisaEventListener.IsEquivalent(IVisaEventListener listener)
        {
            if (listener is AbstractVisaEventListener<T>)
            {
                return this.mHandler == (listener as AbstractVisaEventListener<T>).mHandler;
            }

            return false;
        }

        #endregion
    }

    internal class VisaEventListener : AbstractVisaEventListener<VisaEventArgs>
    {
        #region Constructors

        internal VisaEventListener(EventHandler<VisaEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        /// <summary>
        /// Ignores the session and the context; the args carry the event type only.
        /// </summary>
        protected override VisaEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            return new VisaEventArgs(eventType);
        }
    }

    internal class GpibControllerInChargeEventListener : AbstractVisaEventListener<GpibControllerInChargeEventArgs>
    {
        #region Constructors

        internal GpibControllerInChargeEventListener(EventHandler<GpibControllerInChargeEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        protected override GpibControllerInChargeEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            // Only the context goes to the utility; the session and event type are not passed on.
            return VisaEventUtility.CreateGpibControllerInChargeEventArgs(context);
        }
    }

    internal class PxiInterruptEventListener : AbstractVisaEventListener<PxiInterruptEventArgs>
    {
        #region Constructors

        internal PxiInterruptEventListener(EventHandler<PxiInterruptEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        protected override PxiInterruptEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            // Builds the args from the context alone, as the sibling listeners do.
            return VisaEventUtility.CreatePxiInterruptEventArgs(context);
        }
    }

    internal class UsbInterruptEventListener : AbstractVisaEventListener<UsbInterruptEventArgs>
    {
        #region Constructors

        internal UsbInterruptEventListener(EventHandler<UsbInterruptEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        protected override UsbInterruptEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            // The context is the only input to the args; the event type goes unused here.
            return VisaEventUtility.CreateUsbInterruptEventArgs(context);
        }
    }

    internal class VxiInterruptEventListener : AbstractVisaEventListener<VxiInterruptEventArgs>
    {
        #region Constructors

        internal VxiInterruptEventListener(EventHandler<VxiInterruptEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        protected override VxiInterruptEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            // Same pattern: the context is passed through and the session is ignored.
            return VisaEventUtility.CreateVxiInterruptEventArgs(context);
        }
    }

    internal class VxiSignalProcessorEventListener : AbstractVisaEventListener<VxiSignalProcessorEventArgs>
    {
        #region Constructors

        internal VxiSignalProcessorEventListener(EventHandler<VxiSignalProcessorEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        protected override VxiSignalProcessorEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            // The args come from the context only.
            return VisaEventUtility.CreateVxiSignalProcessorEventArgs(context);
        }
    }

    internal class VxiTriggerEventListener : AbstractVisaEventListener<VxiTriggerEventArgs>
    {
        #region Constructors

        internal VxiTriggerEventListener(EventHandler<VxiTriggerEventArgs> handler)
            : base(handler)
        {
        }
        #endregion

        protected override VxiTriggerEventArgs CreateEventArgs(IVisaSession session, EventType eventType, UInt32 context)
        {
            // Builds the args from the context alone; the event type and session are not used.
            return VisaEventUtility.CreateVxiTriggerEventArgs(context);
        }
    }
}

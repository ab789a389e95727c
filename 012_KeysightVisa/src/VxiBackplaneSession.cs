using System;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// An interface to the VXI backplane to provides explicit information about certain VXI backplane functionalities.
    /// </summary>
    /// <overloads>
    /// Initializes a new instance of the VxiBackplaneSession class indicating the resource to open, the access mode,
    /// and open timeout value.
    /// </overloads>
    public sealed class VxiBackplaneSession : VisaSession, IVxiBackplaneSession
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the VxiBackplaneSession class indicating the resource
        /// to open with no <see cref="Ivi.Visa.AccessModes">access mode</see> and
        /// an infinite timeout value.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <paramref name="resourceName">resource name is not a valid VXI backplane name</paramref>.
        /// </exception>
        /// <exception cref="NativeVisaException">
        /// The <paramref name="resourceName">resource</paramref> could not be opened.
        /// </exception>
        public VxiBackplaneSession(string resourceName)
            : this(resourceName, AccessModes.None, -1)
        {

        }

        /// <summary>
        /// Initializes a new instance of the VxiBackplaneSession class indicating
        /// the resource to open, the <see cref="Ivi.Visa.AccessModes">access mode</see> to use, and
        /// the <see cref="Timeout"/> value.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies the <see cref="Ivi.Visa.AccessModes">access mode</see>.</param>
        /// <param name="timeout"><see cref="TimeSpan">Timeout</see> for opening the session.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <paramref name="resourceName">resource name is not a valid VXI backplane name</paramref>.
        /// </exception>
        /// <exception cref="NativeVisaException">
        /// The <paramref name="resourceName">resource</paramref> could not be opened.
        /// </exception>
        public VxiBackplaneSession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : this(resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        {
        }

        /// <summary>
        /// Initializes a new instance of the VxiBackplaneSession class indicating
        /// the resource to open, the <see cref="Ivi.Visa.AccessModes">access mode</see> to use, and
        /// the <see cref="Timeout"/> value.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies the <see cref="Ivi.Visa.AccessModes">access mode</see>.</param>
        /// <param name="timeoutMilliseconds">Timeout, as a millisecond time span, for opening the session.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <paramref name="resourceName">resource name is not a valid VXI backplane name</paramref>.
        /// </exception>
        /// <exception cref="NativeVisaException">
        /// The <paramref name="resourceName">resource</paramref> could not be opened.
        /// </exception>
        public VxiBackplaneSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.VxiBackplaneSession, resourceName, accessModes, timeoutMilliseconds)
        {

        }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when a local controller in slot 0 detects a trigger interrupt on the VXI backplane.
        /// </summary>
        public event EventHandler<VxiTriggerEventArgs> Trigger
        {
            add
            {
                AddEventListener(EventType.Trigger, new VxiTriggerEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.Trigger, new VxiTriggerEventListener(value));
            }
        }

#pragma warning disable 0419
        /// <summary>
        /// Occurs when a local controller in slot 0 detects a signal on the SYSFAIL* line.
        /// </summary>
        public event EventHandler<VisaEventArgs> SystemFailure
        {
            add
            {
                AddEventListener(EventType.VxiVmeSystemFailure, new VisaEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.VxiVmeSystemFailure, new VisaEventListener(value));
            }
        }

        /// <summary>
        /// Occurs when a local controller in slot 0 detects a signal on the SYSRESET* line.
        /// </summary>
        public event EventHandler<VisaEventArgs> SystemReset
        {
            add
            {
                AddEventListener(EventType.VxiVmeSystemReset, new VisaEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.VxiVmeSystemReset, new VisaEventListener(value));
            }
        }
        #endregion

        #region Public Properties

#pragma warning restore 0419

        /// <summary>
        /// Gets the mainframe’s Logical Address for a VXI instrument.
        /// </summary>
        public short ChassisLogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.MainframeLogicalAddress); }
        }
        /// <summary>
        /// Gets the state of each VXI TTLtrg* line: ASSERTED (-1), UNASSERTED (0), or UNKNOWN (-1).
        /// VPP-4.3: The VISA Library Specification, Section C.12.
        /// </summary>
        public TriggerLines TriggerStatus
        {
            get { CheckDisposed(); return NativeWrapper.GetTriggerLines(InternalHandle, KeysightAttributeInt32.VxiTriggerStatus); }
        }

        /// <summary>
        /// Gets the state of each VXI TTLtrg* line: ASSERTED (-1), UNASSERTED (0), or UNKNOWN (-1).
        /// IEEE-1014.1-2000: The VME64 Standard, Section 3.28-9.3.
        /// </summary>
        public TriggerLines TriggerSupport
        {
            get { CheckDisposed(); return NativeWrapper.GetTriggerLines(InternalHandle, KeysightAttributeInt32.VxiTriggerSupport); }
        }

        /// <summary>
        /// Gets the ID of an interrupt.
        /// IEEE-1014.1-2000: The VME64 Standard, Section 3.10-4.10.
        /// </summary>
        public short InterruptStatus
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.VxiVmeInterruptStatus); }
        }

        /// <summary>
        /// Gets the state of the SYSFAIL* line.
        /// </summary>
        public LineState SystemFailureStatus
        {
            get { CheckDisposed(); return NativeWrapper.GetLineState(InternalHandle, KeysightAttributeInt16.VxiVmeSystemFailureState); }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Asserts the specified message based interrupt.
        /// </summary>
        /// <param name="irqLevel">Specifies the IRQ signal line to assert on the VXI bus.</param>
        /// <param name="statusId">The Status/ID value that will be returned during an interrupt acknowledge cycle.</param>
        public void AssertInterrupt(short irqLevel, int statusId)
        {
            CheckDisposed(); NativeWrapper.AssertIntrSignal(InternalHandle, irqLevel, statusId);
        }

        /// <summary>
        /// Asserts the specific trigger line (TTL or ECL, depending on the specified protocol).
        /// </summary>
        /// <param name="line">Specifies the trigger line on which to assert the trigger.
        /// <see cref="TriggerLine.Tll0"/>, <see cref="TriggerLine.Tll1"/>, <see cref="TriggerLine.Tll2"/>,
        /// <see cref="TriggerLine.Tll3"/>, <see cref="TriggerLine.Tll4"/>, <see cref="TriggerLine.Tll5"/>,
        /// <see cref="TriggerLine.Tll6"/>, and <see cref="TriggerLine.Tll7"/></param>
        /// <param name="protocol">Specifies the protocol to use when asserting the trigger.
        /// One of the <see cref="VxiTriggerProtocol">VxiTriggerProtocol</see> enumeration values.</param>
        public void AssertTrigger(TriggerLine line, VxiTriggerProtocol protocol)
        {
            CheckDisposed(); _native.SetAttributeInt16(KeysightAttributeInt16.TriggerId, (short)line); NativeWrapper.AssertTrigger(InternalHandle, protocol);
        }

        /// <summary>
        /// Asserts or deasserts the specified utility bus signal.
        /// </summary>
        /// <param name="signal">Specifies the utility bus signal to assert or deassert
        /// VxiUtilitySignal.Sysreset    VxiUtilitySignal.Sysreadify    VxiUtilitySignal.Sysfail</param>
        public void AssertUtilitySignal(VxiUtilitySignal signal)
        {
            CheckDisposed(); NativeWrapper.AssertUtilSignal(InternalHandle, signal);
        }

        /// <summary>
        /// Maps the specified trigger source line to the destination line.
        /// </summary>
        /// <param name="sourceLine">The trigger line that will be routed to the specified
        /// single destination. The source can be <see cref="TriggerLine.Reserved"/> to route the
        /// signal to Destination.
        /// TriggerLine.Reserved   <see cref="TriggerLine.Tll0"/>
        /// <see cref="TriggerLine.Tll1"/>   <see cref="TriggerLine.Tll2"/>    <see cref="TriggerLine.Tll3"/>
        /// <see cref="TriggerLine.Tll4"/>   <see cref="TriggerLine.Tll5"/>    <see cref="TriggerLine.Tll6"/>
        /// <see cref="TriggerLine.Tll7"/>   <see cref="TriggerLine.Ecl0"/>    <see cref="TriggerLine.Ecl1"/></param>
        /// <param name="destinationLine">Specifies the destination for all triggers which arrive
        /// on the line Source.
        /// <see cref="TriggerLine.Tll0"/>   <see cref="TriggerLine.Tll1"/>     <see cref="TriggerLine.Tll2"/>
        /// <see cref="TriggerLine.Tll3"/>   <see cref="TriggerLine.Tll4"/>     <see cref="TriggerLine.Tll5"/>
        /// <see cref="TriggerLine.Tll6"/>   <see cref="TriggerLine.Tll7"/>     <see cref="TriggerLine.Ecl0"/>
        /// <see cref="TriggerLine.Ecl1"/>   <see cref="TriggerLine.ExtTllPulse"/></param>
        /// <exception cref="ArgumentException">
        /// If the trigger is already mapped. For example, when trying to map
        /// TLL0 to TLL1 when TLL0 is already mapped to TLL2 and TLL1 is already
        /// mapped to TLL0, an exception is thrown.
        /// </exception>
        public void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine)
        {
            CheckDisposed(); bool alreadyMapped; MapTrigger(sourceLine, destinationLine, out alreadyMapped);
        }

        /// <summary>
        /// Maps the specified trigger source line to the destination line.
        /// </summary>
        /// <param name="sourceLine">The trigger line that will be routed to the specified
        /// single destination. The source can be <see cref="TriggerLine.Reserved"/> to route the
        /// signal to Destination.
        /// TriggerLine.Reserved   <see cref="TriggerLine.Tll0"/>
        /// <see cref="TriggerLine.Tll1"/>   <see cref="TriggerLine.Tll2"/>    <see cref="TriggerLine.Tll3"/>
        /// <see cref="TriggerLine.Tll4"/>   <see cref="TriggerLine.Tll5"/>    <see cref="TriggerLine.Tll6"/>
        /// <see cref="TriggerLine.Tll7"/>   <see cref="TriggerLine.Ecl0"/>    <see cref="TriggerLine.Ecl1"/></param>
        /// <param name="destinationLine">Specifies the destination for all triggers which arrive
        /// on the line Source.
        /// <see cref="TriggerLine.Tll0"/>   <see cref="TriggerLine.Tll1"/>     <see cref="TriggerLine.Tll2"/>
        /// <see cref="TriggerLine.Tll3"/>   <see cref="TriggerLine.Tll4"/>     <see cref="TriggerLine.Tll5"/>
        /// <see cref="TriggerLine.Tll6"/>   <see cref="TriggerLine.Tll7"/>     <see cref="TriggerLine.Ecl0"/>
        /// <see cref="TriggerLine.Ecl1"/>   <see cref="TriggerLine.ExtTllPulse"/></param>
        /// <param name="alreadyMapped">True if trigger is already mapped; otherwise false.</param>
        /// <exception cref="ArgumentException">
        /// If the trigger is already mapped. For example, when trying to map
        /// TLL0 to TLL1 when TLL0 is already mapped to TLL2 and TLL1 is already
        /// mapped to TLL0, an exception is thrown.
        /// </exception>
        public void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine, out bool alreadyMapped)
        {
            CheckDisposed();
            alreadyMapped = NativeWrapper.MapTrigger(InternalHandle, sourceLine, destinationLine);
        }

        /// <summary>
        /// Cancel the specified trigger source.  Changes the triggering state of the destination
        /// lines to <see cref="State.Deasserted"/>. 
        /// </summary>
        /// <param name="sourceLine">The trigger line to be disabled. The source can be <see cref="TriggerLine.Reserved"/>.  All the
        /// existing mappings with the given <see cref="TriggerLine.Reserved"/> source are disabled.
        /// <see cref="TriggerLine.Reserved"/>   <see cref="TriggerLine.Tll0"/>    <see cref="TriggerLine.Tll1"/>
        /// <see cref="TriggerLine.Tll2"/>       <see cref="TriggerLine.Tll3"/>    <see cref="TriggerLine.Tll4"/>
        /// <see cref="TriggerLine.Tll5"/>       <see cref="TriggerLine.Tll6"/>    <see cref="TriggerLine.Tll7"/>
        /// <see cref="TriggerLine.Ecl0"/>       <see cref="TriggerLine.Ecl1"/>     <see cref="TriggerLine.ExtTllPulse"/></param>
        /// <exception cref="ArgumentException">
        /// The trigger is not mapped.  This is also the case when <see cref="TriggerLine.All"/>
        /// is specified and no lines are mapped.
        /// </exception>
        public void UnmapTrigger(TriggerLine sourceLine)
        {
            UnmapTrigger(sourceLine, TriggerLine.All);
        }

        /// <summary>
        /// Cancels the mapping the specified trigger source line to destination.
        /// Sets the state of the destination line to <see cref="State.Deasserted"/>.
        /// </summary>
        /// <param name="sourceLine">The trigger line to be disabled.  The source can be <see cref="TriggerLine.Reserved"/>.  All the
        /// existing mappings with the given Reserved source are disabled.
        /// <see cref="TriggerLine.Reserved"/>   <see cref="TriggerLine.Tll0"/>    <see cref="TriggerLine.Tll1"/>
        /// <see cref="TriggerLine.Tll2"/>       <see cref="TriggerLine.Tll3"/>    <see cref="TriggerLine.Tll4"/>
        /// <see cref="TriggerLine.Tll5"/>       <see cref="TriggerLine.Tll6"/>    <see cref="TriggerLine.Tll7"/>
        /// <see cref="TriggerLine.Ecl0"/>       <see cref="TriggerLine.Ecl1"/>     <see cref="TriggerLine.ExtTllPulse"/></param>
        /// <param name="destinationLine">Specifies the destination to which <paramref name="sourceLine"/> is mapped.</param>
        /// <exception cref="ArgumentException">
        /// The trigger is not mapped.  This is also the case when <see cref="TriggerLine.All"/>
        /// is specified and more than one line is mapped.
        /// </exception>
        public void UnmapTrigger(TriggerLine sourceLine, TriggerLine destinationLine)
        {
            CheckDisposed(); NativeWrapper.UnmapTrigger(InternalHandle, sourceLine, destinationLine);
        }
        #endregion
    } // end of the VxiBackplaneSession class
}

namespace Keysight.Visa
{
    using System;

    using Ivi.Visa;

    /// <summary>
    /// Defines the type that represents a PXI session to communicate with I/O devices using VISA.
    /// </summary>
    /// <remarks><para> Use a PXI (PCI Extensions for Instrumentation) session when communicating with a PXI device.
    /// </para></remarks>
    public sealed class PxiBackplaneSession : VisaSession, IPxiBackplaneSession
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PxiBackplaneSession"/> class using the given resource name.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        public PxiBackplaneSession(string resourceName)
            : base(SessionType.PxiBackplaneSession, resourceName, AccessModes.None, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PxiBackplaneSession"/> class using the given resource name, 
        /// access mode, and timeout.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeout">Specifies the timeout.</param>
        public PxiBackplaneSession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : base(SessionType.PxiBackplaneSession, resourceName, accessModes, timeout)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PxiBackplaneSession"/> class using the given resource name, 
        /// access mode, and timeout.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeoutMilliseconds">Specifies the timeout in milliseconds.</param>
        public PxiBackplaneSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.PxiBackplaneSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
		
        #region Public members
		
		/// <summary>
		/// Gets the logical chassis number of a device.
		/// </summary>
		/// <returns> Returns the logical chassis number of the device specified in the resource name of this session.</returns>
		public short ChassisNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiChassis); }
		}
		
		/// <summary>
		/// Gets the manufacturer name of this object.
		/// </summary>
		/// <returns>The manufacturer name of resource .</returns>
		public string ManufacturerName
		{
			get { return _native.GetAttributeString(KeysightAttributeString.ManufacturerName); }
		}
		
		/// <summary>
		/// Gets the model name of this object.
		/// </summary>
		/// <returns>The model name of resource .</returns>
		public string ModelName
		{
			get { return _native.GetAttributeString(KeysightAttributeString.ModelName); }
		}
        #endregion
    		
        #region IPxiBackplaneSession Members

		/// <summary>
		/// Reserves a PXI TRIG (trigger) line for private use of this session.
		/// </summary>
		/// <param name="bus">The bus number in which the trigger is located.</param>
		/// <param name="line">Specifies the trigger line to reserve for private use of this session.</param>
		public void ReserveTrigger(short bus, TriggerLine line)
		{
			ReserveTriggers(new short[]{bus}, new TriggerLine[]{line});
		}
		
		/// <summary>Reserves PXI TRIG (trigger) lines for private use of this session.</summary>
		/// <param name="buses">Array of buses where the triggers are located.</param>
		/// <param name="lines">Array of trigger lines to reserve for private use of this session.</param>
		public void ReserveTriggers(short[] buses, TriggerLine[] lines)
		{
			// Session must not be closed
			CheckDisposed();

			short[] nLines = new short[lines.Length];
			for (short i = 0; i < lines.Length; i++) nLines[i] = (short) lines[i];
			
			NativeWrapper.PxiReserveTriggers(InternalHandle, (short) buses.Length, buses, nLines);
		}

        /// <summary>
        /// Unreserves a PXI TRIG (trigger) line previously reserved by viPXIReserveTrigger() or viPXIReserveTriggers().
        /// </summary>
        /// <param name="bus">The bus number in which the trigger is located.</param>
        /// <param name="line">The line number of the PXI TRIG (trigger) line to unreserve.</param>
		public void UnreserveTrigger(short bus, TriggerLine line)
		{
			// Session must not be closed
			CheckDisposed();
			
			NativeWrapper.PxiUnreserveTrigger(InternalHandle, bus, (short) line);
		}

		/// <summary>
		/// Map a trigger to another.
		/// </summary>
		/// <param name="sourceBus">Bus number of the source trigger.</param>
		/// <param name="sourceLine">Line to map from.</param>
		/// <param name="destinationBus">Bus number of the destination trigger.</param>
		/// <param name="destinationLine">Line to map to.</param>
        public void MapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine)
        {
			bool alreadyMapped;
			
			MapTrigger(sourceBus, sourceLine, destinationBus, destinationLine, out alreadyMapped);
        }
		
		/// <summary>
		/// Map a trigger to another.
		/// </summary>
		/// <param name="sourceBus">Bus number of the source trigger.</param>
		/// <param name="sourceLine">Line to map from.</param>
		/// <param name="destinationBus">Bus number of the destination trigger.</param>
		/// <param name="destinationLine">Line to map to.</param>
		/// <param name="alreadyMapped">True if this mapping has already been made, otherwise false.</param>
		public void MapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine, out bool alreadyMapped)
		{
			// session must not be closed
			CheckDisposed();

			_native.SetAttributeInt16(KeysightAttributeInt16.PxiBackplaneSourceTriggerBus, sourceBus);
			_native.SetAttributeInt16(KeysightAttributeInt16.PxiBackplaneDestinationTriggerBus, destinationBus);

			alreadyMapped = NativeWrapper.MapTrigger(InternalHandle, sourceLine, destinationLine); 
		}

		/// <summary>
		/// Unmap the trigger lines between source trigger line and its destination trigger line.
		/// </summary>
		/// <param name="sourceBus">Bus number of the source trigger.</param>
		/// <param name="sourceLine">Line to map from.</param>
		public void UnmapTrigger(short sourceBus, TriggerLine sourceLine)
		{
			var destinationBus = _native.GetAttributeInt16(KeysightAttributeInt16.PxiBackplaneDestinationTriggerBus);
			
			UnmapTrigger(sourceBus, sourceLine, destinationBus, TriggerLine.All);
		}

		/// <summary>
		/// Unmap the trigger lines between source trigger line and its destination trigger line.
		/// </summary>
		/// <param name="sourceBus">Bus number of the source trigger.</param>
		/// <param name="sourceLine">Line to map from.</param>
		/// <param name="destinationBus">Bus number of the destination trigger.</param>
		/// <param name="destinationLine">Line to map to.</param>
		public void UnmapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine)
		{
			// session must not be closed
			CheckDisposed();

			_native.SetAttributeInt16(KeysightAttributeInt16.PxiBackplaneSourceTriggerBus, sourceBus);
			_native.SetAttributeInt16(KeysightAttributeInt16.PxiBackplaneDestinationTriggerBus, destinationBus);

			NativeWrapper.UnmapTrigger(InternalHandle, sourceLine, destinationLine); 
		}
		
        #endregion

    }
}

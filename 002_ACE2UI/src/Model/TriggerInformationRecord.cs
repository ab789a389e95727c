namespace ACE2_UI.Model
{
    /// <summary>
    /// A model of the ACE system trigger info
    /// </summary>
    public class TriggerInformationRecord
    {
        /// <summary>
        /// Initializes a new instance of the TriggerInformationRecord
        /// </summary>
        /// <param name="chassisNumber">chassis number</param>
        /// <param name="triggerBusses">trigger busses</param>
        public TriggerInformationRecord(int chassisNumber, TriggerBusRecord[] triggerBusses)
        {
            this.ChassisNumber = chassisNumber;
            this.TriggerBusses = triggerBusses;
        }

        /// <summary>
        /// Gets the chassis number
        /// </summary>
        public int ChassisNumber { get; private set; }

        /// <summary>
        /// Gets trigger busses
        /// </summary>
        public TriggerBusRecord[] TriggerBusses { get; private set; }
    }
}

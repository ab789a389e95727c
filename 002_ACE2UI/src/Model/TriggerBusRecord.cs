namespace ACE2_UI.Model
{
    /// <summary>
    /// A model for the ACE system trigger bus
    /// </summary>
    public class TriggerBusRecord
    {
        /// <summary>
        /// Initializes a new instance of the TriggerBusRecord class
        /// </summary>
        /// <param name="busNumber">Bus number</param>
        /// <param name="triggerLineCount">Number of trigger lines</param>
        public TriggerBusRecord(int busNumber, int triggerLineCount)
        {
            this.BusNumber = busNumber;
            this.ReservedLines = new bool[triggerLineCount];
        }

        /// <summary>
        /// Gets bus number
        /// </summary>
        public int BusNumber { get; private set; }

        /// <summary>
        /// Gets reserved lines
        /// </summary>
        public bool[] ReservedLines { get; private set; }

        /// <summary>
        /// Set reserved line
        /// </summary>
        /// <param name="index">the line index</param>
        /// <param name="reserved">whether the line is reserved or not</param>
        public void SetReservedLine(int index, bool reserved)
        {
            if (this.ReservedLines != null && index >= 0 && index < this.ReservedLines.Length)
            {
                this.ReservedLines[index] = reserved;
            }
        }
    }
}

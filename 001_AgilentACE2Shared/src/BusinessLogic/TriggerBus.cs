using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    /// This class holds the information for a single trigger bus.
    /// It contains the bus, how many lines has, the accupied lines
    /// and resourses and who are the owners.
    /// </summary>
    public class TriggerBus
    {
        /// <summary>
        /// Clones this instance.
        /// </summary>
        public TriggerBus Clone()
        {
            TriggerBus newtb = new TriggerBus(1, 8);
            newtb.BusNum = this.BusNum;
            newtb.NumOfLines = this.NumOfLines;
            newtb.TriggerResvData = new List<int>(this.TriggerResvData);
            newtb.TriggerRoutingSrcBus = new List<int>(this.TriggerRoutingSrcBus);
            newtb.TriggerRoutingSrcLine = new List<int>(this.TriggerRoutingSrcLine);
            newtb.SlotList = new List<int>(this.SlotList);
            newtb.TriggerOwners = new List<string>(this.TriggerOwners);
            newtb.Errors = new List<string>(this.Errors);
            newtb.KCEChangeable = new List<int>(this.KCEChangeable);
            return newtb;
        }

        /// <summary> The number of the bus. </summary>
        private int m_busNum;
        /// <summary> The number of lines this bus holds. </summary>
        private int m_numOfLines;
        /// <summary> The resource list. </summary>
        private List<int> m_triggerResvData;
        /// <summary> The source bus for each line. </summary>
        private List<int> m_triggerRoutingSrcBus;
        /// <summary> The source line for each line. </summary>
        private List<int> m_triggerRoutingSrcLine;
        /// <summary> The owners of each line. </summary>
        private List<string> m_triggerOwners;
        /// <summary> Hold any errors that might have happened. </summary>
        private List<string> m_errors;
        /// <summary> The KCE changeable flags. </summary>
        private List<int> m_kCEChangeable;
        /// <summary> The slot list. </summary>
        private List<int> m_slotList;

        /// <summary>
        /// Error list.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        public List<string> Errors
        {
            get { return this.m_errors; }
            set
            {
                if (value != null)
                {
                    this.m_errors = new List<string>(value);
                }
            }
        }

        /// <summary>
        /// KCEs the changeable.
        /// </summary>
        /// <value>
        /// The KCE changeable.
        /// </value>
        public List<int> KCEChangeable
        {
            get { return this.m_kCEChangeable; }
            set
            {
                if (value != null)
                {
                    this.m_kCEChangeable = new List<int>(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the slot list.
        /// </summary>
        /// <value>
        /// The slot list.
        /// </value>
        public List<int> SlotList
        {
            get { return this.m_slotList; }
            set
            {
                if (value != null)
                {
                    this.m_slotList = new List<int>(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the trigger owners.
        /// </summary>
        /// <value>
        /// The trigger owners.
        /// </value>
        public List<string> TriggerOwners
        {
            get { return this.m_triggerOwners; }
            set
            {
                if (value != null
                    && value.Count == this.m_numOfLines)
                {
                    this.m_triggerOwners = new List<string>(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the trigger routing source line.
        /// </summary>
        /// <value>
        /// The trigger routing source line.
        /// </value>
        public List<int> TriggerRoutingSrcLine
        {
            get { return this.m_triggerRoutingSrcLine; }
            set
            {
                if (value != null
                    && value.Count == this.m_numOfLines)
                {
                    this.m_triggerRoutingSrcLine = new List<int>(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the trigger routing source bus.
        /// </summary>
        /// <value>
        /// The trigger routing source bus.
        /// </value>
        public List<int> TriggerRoutingSrcBus
        {
            get { return this.m_triggerRoutingSrcBus; }
            set
            {
                if (value != null
                    && value.Count == this.m_numOfLines)
                {
                    this.m_triggerRoutingSrcBus = new List<int>(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the trigger resv data.
        /// </summary>
        /// <value>
        /// The trigger resv data.
        /// </value>
        public List<int> TriggerResvData
        {
            get { return this.m_triggerResvData; }
            set
            {
                if (value != null
                    && value.Count == this.m_numOfLines)
                {
                    this.m_triggerResvData = new List<int>(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the num of lines.
        /// </summary>
        /// <value>
        /// The num of lines.
        /// </value>
        public int NumOfLines
        {
            get { return this.m_numOfLines; }
            set
            {
                if (value > 0) //All bus types have at least 1 line.
                {
                    this.m_numOfLines = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the bus num.
        /// </summary>
        /// <value>
        /// The bus num.
        /// </value>
        public int BusNum
        {
            get { return this.m_busNum; }
            set
            {
                if (value >= 1)
                {
                    this.m_busNum = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TriggerBus" /> class.
        /// </summary>
        /// <param name="busNum">The m_bus num.</param>
        /// <param name="lines">The m_num of lines.</param>
        public TriggerBus(int busNum, int lines = 8)
        {
            if (busNum >= 2)
            {
                this.m_busNum = busNum;
            }
            else
            {
                this.m_busNum = 1;
            }
            if (lines > 0)
            {
                this.m_numOfLines = lines;
            }
            else
            {
                this.m_numOfLines = 8;
            }
            this.m_triggerResvData = Enumerable.Repeat(0, this.m_numOfLines).ToList();
            this.m_triggerRoutingSrcBus = Enumerable.Repeat(0, this.m_numOfLines).ToList();
            this.m_triggerRoutingSrcLine = Enumerable.Repeat(0, this.m_numOfLines).ToList();
            this.m_triggerOwners = Enumerable.Repeat(string.Empty, this.m_numOfLines).ToList();
            this.m_errors = Enumerable.Repeat(string.Empty, this.m_numOfLines).ToList();
            this.m_kCEChangeable = Enumerable.Repeat(0, this.m_numOfLines).ToList();
            this.m_slotList = new List<int>();

        }

        /// <summary>
        /// Equalses the specified another_tb.
        /// </summary>
        /// <param name="another_tb">Another_ TB.</param>
        public bool Equals(TriggerBus another_tb)
        {
            bool result = false;

            if (this.BusNum == another_tb.BusNum
                && this.NumOfLines == another_tb.NumOfLines)
            {
                if (this.SlotList.Count == another_tb.SlotList.Count)
                {
                    for (int j = 0; j < this.SlotList.Count; j++)
                    {
                        if (this.SlotList[j] != another_tb.SlotList[j])
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                if (this.TriggerOwners.Count == another_tb.TriggerOwners.Count
                    && this.Errors.Count == another_tb.Errors.Count
                    && this.TriggerResvData.Count == another_tb.TriggerResvData.Count
                    && this.TriggerRoutingSrcBus.Count == another_tb.TriggerRoutingSrcBus.Count
                    && this.TriggerRoutingSrcLine.Count == another_tb.TriggerRoutingSrcLine.Count
                    && this.KCEChangeable.Count == another_tb.KCEChangeable.Count
                    && this.TriggerRoutingSrcLine.Count == this.NumOfLines
                    && this.TriggerRoutingSrcBus.Count == this.NumOfLines
                    && this.TriggerResvData.Count == this.m_numOfLines
                    && this.TriggerOwners.Count == this.m_numOfLines
                    && this.Errors.SequenceEqual(another_tb.Errors)
                    && this.KCEChangeable.SequenceEqual(another_tb.KCEChangeable))
                {
                    for (int i = 0; i < this.m_numOfLines; i++)
                    {
                        if (this.TriggerOwners[i] != another_tb.TriggerOwners[i]
                            || this.TriggerResvData[i] != another_tb.TriggerResvData[i]
                            || this.TriggerRoutingSrcBus[i] != another_tb.TriggerRoutingSrcBus[i]
                            || this.TriggerRoutingSrcLine[i] != another_tb.TriggerRoutingSrcLine[i])
                        {
                            return false;
                        }
                    }
                    result = true;
                }
            }
            return result;
        }
    }
}

using System.Collections.Generic;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class ChassisInfo
    {
        /// <summary> The chassis num. </summary>
        private int m_chassisNum;
        /// <summary> The vendor. </summary>
        private string m_vendor;
        /// <summary> The model. </summary>
        private string m_model;
        /// <summary> The S n. </summary>
        private string m_sN;
        /// <summary> The PCI bus1. </summary>
        private int m_pCIBus1;
        /// <summary> The trig bus list. </summary>
        private List<TriggerBus> m_trigBusList;

        /// <summary>
        /// Gets or sets the vendor.
        /// </summary>
        /// <value>
        /// The vendor.
        /// </value>
        public string Vendor
        {
            get { return this.m_vendor; }
            set { this.m_vendor = value; }
        }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>
        /// The model.
        /// </value>
        public string Model
        {
            get { return this.m_model; }
            set { this.m_model = value; }
        }

        /// <summary>
        /// Gets or sets the S n.
        /// </summary>
        /// <value>
        /// The S n.
        /// </value>
        public string SN
        {
            get { return this.m_sN; }
            set { this.m_sN = value; }
        }

        /// <summary>
        /// Gets or sets the PCI bus1.
        /// </summary>
        /// <value>
        /// The PCI bus1.
        /// </value>
        public int PCIBus1
        {
            get { return this.m_pCIBus1; }
            set { this.m_pCIBus1 = value; }
        }

        /// <summary>
        /// Gets or sets the trig bus list.
        /// </summary>
        /// <value>
        /// The trig bus list.
        /// </value>
        public List<TriggerBus> TrigBusList
        {
            get { return this.m_trigBusList; }
            set { this.m_trigBusList = value; }
        }

        /// <summary>
        /// Gets or sets the chassis num.
        /// </summary>
        /// <value>
        /// The chassis num.
        /// </value>
        public int ChassisNum
        {
            get { return this.m_chassisNum; }
            set { this.m_chassisNum = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChassisInfo" /> class.
        /// </summary>
        public ChassisInfo()
        {
            this.m_chassisNum = 0;
            this.m_vendor = string.Empty;
            this.m_model = string.Empty;
            this.m_sN = string.Empty;
            this.m_pCIBus1 = -1;
            this.m_trigBusList = new List<TriggerBus>();
        }



        /// <summary>
        /// Makes a copy.
        /// </summary>
        public ChassisInfo MakeCopy()
        {
            ChassisInfo ci = new ChassisInfo();

            ci.ChassisNum = this.ChassisNum;
            ci.Vendor = this.Vendor;
            ci.Model = this.Model;
            ci.SN = this.SN;
            ci.PCIBus1 = this.PCIBus1;
            ci.TrigBusList = new List<TriggerBus>(this.TrigBusList);

            return ci;
        }
    }
}

/*
 * Model element for a GPIB interface reached over USB, identified by USB vendor id, model id and
 * serial number. The constructor fills every setting with defaults; IsEquivalent matches two
 * interfaces on the USB identity alone, while IsSameState also requires all timing, buffer, bus
 * and 488 settings and the base state to agree. MakeCopy builds a default instance and overwrites
 * it via CopyDataTo, base fields first.
 */
namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceGpibUsb : ModelInterface
    {
        /// <summary>
        /// These defaults are applied only in the constructor; a copy made by MakeCopy starts with
        /// them but has each overwritten by CopyDataTo.
        /// </summary>
        private const int vendorId_Default = 0;
        private const int modelId_Default = 0;
        private const string serialNumber_Default = "";
        private const int busAddress_Default = 21;
        private const int timeoutFloorMsec_Default = 2000;
        private const int timeoutUsbFlushMsec_Default = 2000;
        private const int timeoutWrCompleteFlushMsec_Default = 15000;
        private const int ioBufferSizeKb_Default = 64;
        private const int deviceCapacity_Default = 930;

        /// <summary>
        /// Agent name, driver name and the export flag come from the GPIB-USB agent module, so
        /// interfaces of this type share the same agent identity from creation.
        /// </summary>
        public ModelInterfaceGpibUsb() : base()
        {
            this.AgentName = IoAgents.IoAgentGpibUsb.IoAgentModuleGpibUsb.GetAgentId();
            this.TulipDriverName = IoAgents.IoAgentGpibUsb.IoAgentModuleGpibUsb.GetTulipDriverName();
            this.Exported = IoAgents.IoAgentGpibUsb.IoAgentModuleGpibUsb.GetEnableExportDefault();
            this.AutoDiscoverDevices = true;
            this.AutoPollForDevices = true;
            this.PNPvid = vendorId_Default;
            this.PNPmodel = modelId_Default;
            this.PNPsn = serialNumber_Default;
            this.BusAddress = busAddress_Default;
            this.TimeoutFloorMsec = timeoutFloorMsec_Default;
            this.TimeoutUsbFlushMsec = timeoutUsbFlushMsec_Default;
            this.TimeoutWrCompleteFlushMsec = timeoutWrCompleteFlushMsec_Default;
            this.IoBufferSizeKb = ioBufferSizeKb_Default;
            this.NewlyConfigured = false;
            this.Agilent488AUTOPOLL = true;
            this.Agilent488EOSChar = 0;
            this.Agilent488EOSrd = false;
            this.Agilent488EOSwrt = false;
            this.Agilent488EOT = true;
            this.Agilent488PPollTime = SharedNames.AgentKeys.Agilent488PPollTime_default;
            this.Agilent488SRE = false;
            this.Agilent488Timing = SharedNames.AgentKeys.Agilent488Timing_default;
            this.Agilent488TMO = SharedNames.AgentKeys.Agilent488TMO_default;
            this.DeviceCapacity = deviceCapacity_Default;
            this.SystemController = true;
        }
        public int PNPvid { get; set; }
        public int PNPmodel { get; set; }
        public string PNPsn { get; set; }
        public int BusAddress { get; set; }
        public int TimeoutFloorMsec { get; set; }
        public int TimeoutUsbFlushMsec { get; set; }
        public int TimeoutWrCompleteFlushMsec { get; set; }
        public int IoBufferSizeKb { get; set; }
        public bool SystemController { get; set; }
        public bool NewlyConfigured { get; set; }
        public bool Agilent488AUTOPOLL { get; set; }
        /// <summary>
        /// Read-only alias for MainBoardNumber, so CopyDataTo and IsSameState do not handle it
        /// separately.
        /// </summary>
        public int Agilent488BoardNumber
        {
            get { return (MainBoardNumber); }
        }
        public int Agilent488EOSChar { get; set; }
        public bool Agilent488EOSrd { get; set; }
        public bool Agilent488EOSwrt { get; set; }
        public bool Agilent488EOT { get; set; }
        public string Agilent488PPollTime { get; set; }
        public bool Agilent488SRE { get; set; }
        public string Agilent488Timing { get; set; }
        public string Agilent488TMO { get; set; }

        /// <summary>
        /// Reported as a plain GPIB interface type; the USB transport is not visible through this
        /// property.
        /// </summary>
        public override CommonUtilities.VisaInterfaceType VisaInterfaceType
        {
            get { return (CommonUtilities.VisaInterfaceType.Gpib); }
        }

        /// <summary>
        /// Bus address, timeouts and 488 settings are ignored here: two interfaces with the same
        /// vendor, model and serial but bus addresses 21 and 5 are equivalent.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            bool retVal = false;

            ModelInterfaceGpibUsb iface = element as ModelInterfaceGpibUsb;
            if ((iface != null) && (this.PNPvid == iface.PNPvid) && (this.PNPmodel == iface.PNPmodel) && (this.PNPsn == iface.PNPsn))
            {
                retVal = true;
            }
            return (retVal);
        }
        /// <summary>
        /// The base comparison always runs, even when element is of another type; the result is
        /// true only if both the base check and every field listed here agree. For example,
        /// identical USB identity with bus addresses 21 and 5 gives true from IsEquivalent but
        /// false here.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            bool baseIsSameState = base.IsSameState(element);
            ModelInterfaceGpibUsb iface = element as ModelInterfaceGpibUsb;
            bool isSameState = (iface != null) && (this.PNPvid == iface.PNPvid) && (this.PNPmodel == iface.PNPmodel)
                && (this.PNPsn == iface.PNPsn) && (this.DeviceCapacity == iface.DeviceCapacity) && (this.BusAddress == iface.BusAddress)
                && (this.TimeoutFloorMsec == iface.TimeoutFloorMsec) && (this.TimeoutUsbFlushMsec == iface.TimeoutUsbFlushMsec)
                && (this.TimeoutWrCompleteFlushMsec == iface.TimeoutWrCompleteFlushMsec)
                && (this.IoBufferSizeKb == iface.IoBufferSizeKb)
                && (this.Agilent488AUTOPOLL == iface.Agilent488AUTOPOLL)
                && (this.Agilent488EOSChar == iface.Agilent488EOSChar)
                && (this.Agilent488EOSrd == iface.Agilent488EOSrd)
                && (this.Agilent488EOSwrt == iface.Agilent488EOSwrt)
                && (this.Agilent488EOT == iface.Agilent488EOT)
                && (this.Agilent488PPollTime == iface.Agilent488PPollTime)
                && (this.Agilent488SRE == iface.Agilent488SRE)
                && (this.Agilent488Timing == iface.Agilent488Timing)
                && (this.Agilent488TMO == iface.Agilent488TMO)
                && (this.SystemController == iface.SystemController)
                && (this.NewlyConfigured == iface.NewlyConfigured);

            return (baseIsSameState ? isSameState : false);
        }
        /// <summary>
        /// Starting from a fresh instance means fields not handled by this class or its base
        /// CopyDataTo keep constructor defaults.
        /// </summary>
        public override ModelElement MakeCopy()
        {
            ModelInterfaceGpibUsb mi = new ModelInterfaceGpibUsb();
            this.CopyDataTo(mi);
            return (mi);
        }
        /// <summary>
        /// The base part is copied for any element; the GPIB-USB fields are copied only when the
        /// target is this type, otherwise they are silently skipped.
        /// </summary>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelInterfaceGpibUsb iface = element as ModelInterfaceGpibUsb;
            if (iface != null)
            {
                iface.PNPvid = this.PNPvid;
                iface.PNPmodel = this.PNPmodel;
                iface.PNPsn = this.PNPsn;
                iface.BusAddress = this.BusAddress;
                iface.TimeoutFloorMsec = this.TimeoutFloorMsec;
                iface.TimeoutUsbFlushMsec = this.TimeoutUsbFlushMsec;
                iface.TimeoutWrCompleteFlushMsec = this.TimeoutWrCompleteFlushMsec;
                iface.IoBufferSizeKb = this.IoBufferSizeKb;
                iface.NewlyConfigured = this.NewlyConfigured;
                iface.Agilent488AUTOPOLL = this.Agilent488AUTOPOLL;
                iface.Agilent488EOSChar = this.Agilent488EOSChar;
                iface.Agilent488EOSrd = this.Agilent488EOSrd;
                iface.Agilent488EOSwrt = this.Agilent488EOSwrt;
                iface.Agilent488EOT = this.Agilent488EOT;
                iface.Agilent488PPollTime = this.Agilent488PPollTime;
                iface.Agilent488SRE = this.Agilent488SRE;
                iface.Agilent488Timing = this.Agilent488Timing;
                iface.Agilent488TMO = this.Agilent488TMO;
                iface.SystemController = this.SystemController;
            }
        }
    }
}

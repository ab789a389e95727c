using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// This class models the UsbRemote interface.
    /// </summary>
    public class ModelInterfaceUsbRemote : ModelInterface
    {
        private const string Hostname_Default = "";
        private const string LANName_Default = "lan";
        private const string LocalLANName_Default = "lan";
        private const string RemoteSiclIntf_Default = "usb0";
        private const string VisaInterfaceId_Default = "USB1";
        private const string TcpipInterfaceId_Default = "TCPIP0";
        private const int deviceCapacity_Default = 256;

        /// <summary>
        /// This constructor will create a ModelInterfaceUsbRemote preset with usb0 and lan
        /// </summary>
        public ModelInterfaceUsbRemote()
        {
            AgentName = IoAgentModuleUsbRemote.GetAgentId();
            TulipDriverName = IoAgentModuleUsbRemote.GetTulipDriverName();
            Exported = IoAgentModuleUsbRemote.GetEnableExportDefault();
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;
            IsRemoteInterface = true;
            VisaInterfaceId = VisaInterfaceId_Default;
            Hostname = Hostname_Default;
            LANName = LANName_Default;
            LocalLANName = LocalLANName_Default;
            RemoteSiclIntf = RemoteSiclIntf_Default;
            TcpipInterfaceId = TcpipInterfaceId_Default;
            DeviceCapacity = deviceCapacity_Default;
        }

        /// <summary>
        /// Hostname of remote interface.
        /// </summary>
        /// <value>
        /// The hostname.
        /// </value>
        public string Hostname { get; set; }

        /// <summary>
        /// LAN name of the instrument.
        /// </summary>
        /// <value>
        /// The name of the lan.
        /// </value>
        public string LANName { get; set; }

        /// <summary>
        /// Parent LAN of remote interface.
        /// </summary>
        /// <value>
        /// The local name of the lan.
        /// </value>
        public string LocalLANName { get; set; }

        /// <summary>
        /// The name of the remote SICL interface to connect through ("usb0")
        /// </summary>
        /// <value>
        /// The remote sicl intf.
        /// </value>
        public string RemoteSiclIntf { get; set; }

        /// <summary>
        /// The id of the VISA interface with which to connect to the remote equipment ("TCPIP0")
        /// </summary>
        /// <value>
        /// The tcpip interface id.
        /// </value>
        public string TcpipInterfaceId { get; set; }

        /// <summary>
        /// Get VISA interface type (GPIB/TCPIP/USB/VXI)
        /// </summary>
        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.USB; }
        }

        /// <summary>
        /// Get VISA interface id that must exist in order to connect to other instruments via the remote interface
        /// </summary>
        public override string RequiredParentInterfaceId
        {
            get { return TcpipInterfaceId; }
        }

        /// <summary>
        /// Check if two ModelElements equal in their properties
        /// </summary>
        /// <param name="element">Element to check.</param>
        /// <returns>
        ///   <c>true</c> if the specified element is equivalent; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceUsbRemote remoteInterface = element as ModelInterfaceUsbRemote;
            bool areEqual = (remoteInterface != null && PersistentId == remoteInterface.PersistentId);
            return areEqual;
        }

        /// <summary>
        /// Check if two ModelElements equal in their values of contained properties
        /// </summary>
        /// <param name="element">Element to check.</param>
        /// <returns>
        ///   <c>true</c> if [is same state] [the specified element]; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsSameState(ModelElement element)
        {
            bool baseIsSameState = base.IsSameState(element);

            ModelInterfaceUsbRemote lanInterface = element as ModelInterfaceUsbRemote;
            bool specificIsSameState = lanInterface != null && Hostname == lanInterface.Hostname &&
                                       LANName == lanInterface.LANName && LocalLANName == lanInterface.LocalLANName &&
                                       RemoteSiclIntf == lanInterface.RemoteSiclIntf &&
                                       TcpipInterfaceId == lanInterface.TcpipInterfaceId &&
                                       DeviceCapacity == lanInterface.DeviceCapacity;
            if (baseIsSameState)
            {
                return specificIsSameState;
            }
            return false;
        }

        /// <summary>
        /// Make a copy of this element
        /// </summary>
        /// <returns>A copy of this element</returns>
        public override ModelElement MakeCopy()
        {
            ModelInterfaceUsbRemote copy = new ModelInterfaceUsbRemote();
            CopyDataTo(copy);
            return copy;
        }

        /// <summary>
        /// Copies the data fields of this element to the element parameter.
        /// </summary>
        /// <param name="element">Element to copy data fields to.</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelInterfaceUsbRemote lanInterface = element as ModelInterfaceUsbRemote;

            if (lanInterface == null)
            {
                return;
            }

            lanInterface.Hostname = string.Copy(Hostname);
            lanInterface.LANName = string.Copy(LANName);
            lanInterface.LocalLANName = string.Copy(LocalLANName);
            lanInterface.RemoteSiclIntf = string.Copy(RemoteSiclIntf);
            lanInterface.TcpipInterfaceId = string.Copy(TcpipInterfaceId);
        }
    }
}

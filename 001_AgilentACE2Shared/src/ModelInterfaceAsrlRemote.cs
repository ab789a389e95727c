using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceAsrlRemote : ModelInterface
    {
        #region Default values

        private const string Hostname_Default = "";
        private const string LANName_Default = "lan";
        private const string LocalLANName_Default = "lan";
        private const string RemoteSiclIntf_Default = "COM1";
        private const string TcpipInterfaceId_Default = "TCPIP0";
        private const string VisaInterfaceId_Default = "ASRL2";
        private const int deviceCapacity_Default = 1;

        #endregion

        public ModelInterfaceAsrlRemote()
        {
            this.AgentName = IoAgentModuleAsrlRemote.GetAgentId();
            this.TulipDriverName = IoAgentModuleAsrlRemote.GetTulipDriverName();
            this.Exported = IoAgentModuleAsrlRemote.GetEnableExportDefault();

            AutoDiscoverDevices = false;

            this.IsRemoteInterface = true;
            this.VisaInterfaceId = VisaInterfaceId_Default;
            this.Hostname = Hostname_Default;
            this.LANName = LANName_Default;
            this.LocalLANName = LocalLANName_Default;
            this.RemoteSiclIntf = RemoteSiclIntf_Default;
            this.TcpipInterfaceId = TcpipInterfaceId_Default;
            this.DeviceAutoIdentify = false;
            this.DeviceStaticallyDefined = false;
            this.DeviceCapacity = deviceCapacity_Default;
        }


        #region General Settings

        /// <summary>
        /// Defines the hostname of the remote agent, to which the interface belongs to
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Defines the LAN prefix of the interface
        /// </summary>
        public string LANName { get; set; }

        /// <summary>
        /// Defines the LAN name of the interface on the local computer
        /// </summary>
        public string LocalLANName { get; set; }

        /// <summary>
        /// Defines the sicl address
        /// </summary>
        public string RemoteSiclIntf { get; set; }

        /// <summary>
        /// Defines the VISA name of the tcpip interface, associated with this interface
        /// </summary>
        public string TcpipInterfaceId { get; set; }

        /// <summary>
        /// Indicates if the contents of an associated device descriptor
        /// will be overwritten by what is returned by IDN? commands.
        /// </summary>
        public bool DeviceAutoIdentify { get; set; }

        /// <summary>
        /// Indicates if contents of an associated device descriptor
        /// are unknown to the servers (e.g. not in 1409)
        /// </summary>
        public bool DeviceStaticallyDefined { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return VisaInterfaceType.VISA_INTERFACE_ASRLRemote;
            }
        }

        /// <summary>
        /// This returns the parent model interface needed for this interface
        /// </summary>
        public override string RequiredParentInterfaceId
        {
            get
            {
                return TcpipInterfaceId;
            }
        }

        #endregion

        #region ModelElement overrides

        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceAsrlRemote intfc = element as ModelInterfaceAsrlRemote;
            bool ret = (intfc != null
                && this.PersistentId == intfc.PersistentId // Agent created
                );
            return ret;
        }

        public override bool IsSameState(ModelElement element)
        {
            bool retBase = base.IsSameState(element);
            bool retCurrent = false;

            ModelInterfaceAsrlRemote intfc = element as ModelInterfaceAsrlRemote;
            retCurrent = (intfc != null
                && this.IsEquivalent(element)
                // LanRemote info
                && this.Hostname == intfc.Hostname
                && this.LANName == intfc.LANName
                && this.LocalLANName == intfc.LocalLANName
                && this.RemoteSiclIntf == intfc.RemoteSiclIntf
                && this.TcpipInterfaceId == intfc.TcpipInterfaceId
                && this.DeviceAutoIdentify == intfc.DeviceAutoIdentify
                && this.DeviceStaticallyDefined == intfc.DeviceStaticallyDefined
                );

            if (retBase)
            {
                return retCurrent;
            }
            return false;
        }

        public override ModelElement MakeCopy()
        {
            ModelInterfaceAsrlRemote copyElement = new ModelInterfaceAsrlRemote();
            this.CopyDataTo(copyElement);
            return copyElement;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelInterfaceAsrlRemote copyElement = element as ModelInterfaceAsrlRemote;
            if (copyElement == null)
            {
                return;
            }

            copyElement.Hostname = String.Copy(this.Hostname);
            copyElement.LANName = String.Copy(this.LANName);
            copyElement.LocalLANName = String.Copy(this.LocalLANName);
            copyElement.RemoteSiclIntf = String.Copy(this.RemoteSiclIntf);
            copyElement.TcpipInterfaceId = String.Copy(this.TcpipInterfaceId);
            copyElement.DeviceAutoIdentify = this.DeviceAutoIdentify;
            copyElement.DeviceStaticallyDefined = this.DeviceStaticallyDefined;
        }

        #endregion
    }
}

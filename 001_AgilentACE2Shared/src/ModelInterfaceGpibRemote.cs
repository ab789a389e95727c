/*
 * Describes, as a model element, a GPIB interface that is reached through a remote LAN host. The
 * constructor gives every setting a default, and the overrides let the model compare, copy and
 * place the element. Identity rests on PersistentId alone. State comparison covers the base state
 * plus the LAN and 488 settings, and copying fills a fresh default instance field by field.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.SharedNames;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibRemote;

namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceGpibRemote : ModelInterface
    {
        /// <summary>
        /// These defaults are applied by the constructor; Hostname starts empty, so a new instance
        /// names no remote host.
        /// </summary>
        private const string Hostname_Default = "";
        private const string LANName_Default = "lan";
        private const string LocalLANName_Default = "lan";
        private const string RemoteSiclIntf_Default = "gpib0";
        private const string TcpipInterfaceId_Default = "TCPIP0";
        private const string VisaInterfaceId_Default = "GPIB2";
        private const string SiclInterfaceId_Default = "gpib2";
        private const string LogicalUnit_Default = "10";
        private const int deviceCapacity_Default = 30;

        public ModelInterfaceGpibRemote() 
            : base()
        {
            // The agent ID, driver name and export default come from the remote GPIB agent module,
            // which ties the element to that agent.
            AgentName = IoAgentModuleGpibRemote.GetAgentId();
            TulipDriverName = IoAgentModuleGpibRemote.GetTulipDriverName();
            Exported = IoAgentModuleGpibRemote.GetEnableExportDefault();
            IsRemoteInterface = true;

            VisaInterfaceId = VisaInterfaceId_Default;
            SiclInterfaceId = SiclInterfaceId_Default;
            LogicalUnit = LogicalUnit_Default;
            Hostname = Hostname_Default;
            LANName = LANName_Default;
            LocalLANName = LocalLANName_Default;
            RemoteSiclIntf = RemoteSiclIntf_Default;
            TcpipInterfaceId = TcpipInterfaceId_Default;

            // By default, auto-discovery is on while auto-polling and device auto-identification
            // are off.
            DeviceAutoIdentify = false;
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;
            DeviceCapacity = deviceCapacity_Default;

            Agilent488AUTOPOLL = true;
            Agilent488EOSChar = 0;
            Agilent488EOSrd = false;
            Agilent488EOSwrt = false;
            Agilent488EOT = true;
            Agilent488SRE = false;
            Agilent488PPollTime = AgentKeys.Agilent488PPollTime_default;
            Agilent488Timing = AgentKeys.Agilent488Timing_default;
            Agilent488TMO = AgentKeys.Agilent488TMO_default;
        }

        public string Hostname { get; set; }
        public string LANName { get; set; }
        public string LocalLANName { get; set; }
        public string RemoteSiclIntf { get; set; }
        public string TcpipInterfaceId { get; set; }
        public bool DeviceAutoIdentify { get; set; }
        public bool DeviceStaticallyDefined { get; set; }

        public bool Agilent488AUTOPOLL { get; set; }
        /// <summary>
        /// This property is read-only and always mirrors MainBoardNumber from the base class, so it
        /// is not copied or compared separately.
        /// </summary>
        public int Agilent488BoardNumber { get { return MainBoardNumber; } }
        public int Agilent488EOSChar { get; set; }
        public bool Agilent488EOSrd { get; set; }
        public bool Agilent488EOSwrt { get; set; }
        public bool Agilent488EOT { get; set; }
        public string Agilent488PPollTime { get; set; }
        public bool Agilent488SRE { get; set; }
        public string Agilent488Timing { get; set; }
        public string Agilent488TMO { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get 
            { 
                return VisaInterfaceType.Gpib;
            }
        }

        /// <summary>
        /// The VISA interface ID of the interface that this interface needs to be mounted on in the agent model.
        ///  If null or empty, device can be mounted on any suitable interface. 
        /// </summary>
        public override string RequiredParentInterfaceId
        {
            get
            {
                // With the default settings this returns TCPIP0, so the element must be mounted
                // under that TCPIP interface.
                return TcpipInterfaceId;
            }
        }

        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceGpibRemote mif = element as ModelInterfaceGpibRemote;
            // Two elements are equivalent when they share a PersistentId, even if their settings
            // differ; a null or differently typed element is never equivalent.
            bool result = (mif != null) && (this.PersistentId == mif.PersistentId);
            return result;
        }

        public override bool IsSameState(ModelElement element)
        {
            bool inherittedResult = base.IsSameState(element);
            ModelInterfaceGpibRemote gpibIntf = element as ModelInterfaceGpibRemote;
            // DeviceAutoIdentify and DeviceStaticallyDefined are not part of this comparison,
            // although CopyDataTo copies them.
            bool result = (gpibIntf != null) &&
                    Hostname == gpibIntf.Hostname &&
                    LANName == gpibIntf.LANName &&
                    LocalLANName == gpibIntf.LocalLANName &&
                    RemoteSiclIntf == gpibIntf.RemoteSiclIntf &&
                    TcpipInterfaceId == gpibIntf.TcpipInterfaceId &&
                    DeviceCapacity == gpibIntf.DeviceCapacity &&

                    Agilent488AUTOPOLL == gpibIntf.Agilent488AUTOPOLL &&
                    Agilent488EOSChar == gpibIntf.Agilent488EOSChar &&
                    Agilent488EOSrd == gpibIntf.Agilent488EOSrd &&
                    Agilent488EOSwrt == gpibIntf.Agilent488EOSwrt &&
                    Agilent488EOT == gpibIntf.Agilent488EOT &&
                    Agilent488PPollTime == gpibIntf.Agilent488PPollTime &&
                    Agilent488SRE == gpibIntf.Agilent488SRE &&
                    Agilent488Timing == gpibIntf.Agilent488Timing &&
                    Agilent488TMO == gpibIntf.Agilent488TMO;
            // Both the base comparison and the checks for this type must pass.
            return inherittedResult && result;
        }

        /// <summary>
        /// Create a copy of the state of this object.
        /// </summary>
        /// <returns>A copy of the state of this object</returns>
        public override ModelElement MakeCopy()
        {
            // CopyDataTo overwrites the constructor's defaults, so the copy ends up with this
            // instance's values.
            ModelInterfaceGpibRemote element = new ModelInterfaceGpibRemote();
            this.CopyDataTo(element);
            return element;
        }

        /// <summary>
        /// Retrieve a copy of the data state in this instance.
        /// </summary>
        /// <param name="element">The element to receive the copy of this instances' state.</param>
        protected override void CopyDataTo(ModelElement element)
        {
            // The base state is copied first, so an element of another type receives only that
            // base state.
            base.CopyDataTo(element);
            ModelInterfaceGpibRemote gpibIntf = element as ModelInterfaceGpibRemote;
            if (gpibIntf == null)
            {
                return;
            }
            // string.Copy throws on null, so these five strings must not be null when copying.
            gpibIntf.Hostname = string.Copy(Hostname);
            gpibIntf.LANName = string.Copy(LANName);
            gpibIntf.LocalLANName = string.Copy(LocalLANName);
            gpibIntf.RemoteSiclIntf = string.Copy(RemoteSiclIntf);
            gpibIntf.TcpipInterfaceId = string.Copy(TcpipInterfaceId);

            gpibIntf.DeviceAutoIdentify = DeviceAutoIdentify;
            gpibIntf.DeviceStaticallyDefined = DeviceStaticallyDefined;

            gpibIntf.Agilent488AUTOPOLL = Agilent488AUTOPOLL;
            gpibIntf.Agilent488EOSChar = Agilent488EOSChar;
            gpibIntf.Agilent488EOSrd = Agilent488EOSrd;
            gpibIntf.Agilent488EOSwrt = Agilent488EOSwrt;
            gpibIntf.Agilent488EOT = Agilent488EOT;
            gpibIntf.Agilent488PPollTime = Agilent488PPollTime;
            gpibIntf.Agilent488SRE = Agilent488SRE;
            gpibIntf.Agilent488Timing = Agilent488Timing;
            gpibIntf.Agilent488TMO = Agilent488TMO;
        }
    }
}

using System;
using System.Resources;

using System.Text;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// Provides a model for the data associated with an ACE Interface.  
    /// All the Interface associated data should be in here (except the ones in the base class)
    /// </summary>

    public class ModelInterface : ModelElement
    {
#region Defaults/Constants
        protected const int s_deviceCapacity_DefaultValue = 1;
        protected const int s_logicalUnit_NullValue = 0;
        private const bool s_rebootRequiredDefault = false;
#endregion

#region Private fields

        /// <summary>
        /// The visa interface id
        /// </summary>
        protected string _visaInterfaceId = string.Empty;
        private string _siclInterfaceId = string.Empty;
        private int _logicalUnit = 0;
        private string _driverName = String.Empty;
        private bool _agentFound = false;
        private bool _exported = false;
        private int _autoConfigPriority = 0;
        private int _deviceCapacity = s_deviceCapacity_DefaultValue;
        private bool _remotelyShared = false;
        private bool _rebootRequired = s_rebootRequiredDefault;
        private int _mainBoardNumber = -1;
        private bool _isRemoteInterface = false;
#endregion

#region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ModelInterface()
        {
            ElementType = "Interface";
            SupportsBackplane = false;
            SupportsIntfc = false;
            SupportsMemacc = false;
            AutoDiscoverDevices = false;
            AutoPollForDevices = true;
            ExplicitUserAutoPollOverride = false;
            SpecialHandlingNeedToClaimVisaIdInUse = false;
            SpecialHandlingPersistentIdOfConflictWinner = string.Empty;
            SpecialHandlingPersistentIdOfConflictLoser = string.Empty;
        }
#endregion

#region Static/Virtual Properties, Methods

        /// <summary>
        /// Whether this interface can manually add devices (true by default unless overriden)
        /// </summary>
        public virtual bool ManuallyAddingDevicesAllowed
        {
            get { return true; }
        }

        /// <summary>
        /// Whether the interface is a computer-standard interface
        /// </summary>
        public virtual bool ComputerStandardInterface
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ModelInterface"/> is warning.
        /// </summary>
        /// <value>
        /// <c>true</c> if warning; otherwise, <c>false</c>.
        /// </value>
        public override bool Warning
        {
            get
            {
                if (RebootRequired)
                {
                    return true;
                }
                return base.Warning;
            }
            set
            {
                base.Warning = value;
            }
        }

        /// <summary>
        /// Gets or sets the warning reason.
        /// </summary>
        /// <value>
        /// The warning reason.
        /// </value>
        public override string WarningReason
        {
            get
            {
                if (RebootRequired)
                {
                    return String.Format("{0}\n{1}", ResMgr.GetString("Interface_Warnings_RebootRequired", base.Warning), base.WarningReason);
                }
                return base.WarningReason;
            }
            set
            {
                base.WarningReason = value;
            }
        }

        /// <summary>
        /// Gets or sets the visa interface id.
        /// </summary>
        /// <value>
        /// The visa interface id.
        /// </value>
        public virtual string VisaInterfaceId
        {
            get { return _visaInterfaceId; }
            set
            {
                _visaInterfaceId = value.ToUpperInvariant();
                MainBoardNumber = -1;
                if (!string.IsNullOrEmpty(value))
                {
                    VisaName = _visaInterfaceId;
                    int interfaceTypeLength = VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType).Length;
                    string mainBoardNumberText = _visaInterfaceId.Substring(interfaceTypeLength);
                    int mainBoardNumber = -1;
                    if (Int32.TryParse(mainBoardNumberText, out mainBoardNumber))
                    {
                        MainBoardNumber = mainBoardNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the type of the visa interface.
        /// </summary>
        /// <value>
        /// The type of the visa interface.
        /// </value>
        public virtual VisaInterfaceType VisaInterfaceType
        {
            get { return Agilent.ACE2.CommonUtilities.VisaInterfaceType.Gpib; }
        }

        /// <summary>
        /// Gets the parent interface ID required for a given interface.
        /// If it returns a string.Empty, no parent interface is required.
        /// If it returns a non string.Empty string, it will match it against
        /// existing interface(s), and perform any special combining/hiding/other
        /// operations required to manage the device display and association with
        /// an existing parent interface and its new required parent interface.
        /// </summary>
        /// <value>
        /// The id of the parent interface required, or string.Empty if none required
        /// </value>
        public virtual string RequiredParentInterfaceId
        {
            get { return String.Empty; }
        }
        /// <summary>
        /// Gets or sets the special handling need to claim visa id in use.
        /// </summary>
        /// <value>
        /// The special handling need to claim visa id in use.
        /// </value>
        public bool SpecialHandlingNeedToClaimVisaIdInUse { get; set; }
        /// <summary>
        /// Gets or sets the special handling persistent id of conflict winner.
        /// </summary>
        /// <value>
        /// The special handling persistent id of conflict winner.
        /// </value>
        public string SpecialHandlingPersistentIdOfConflictWinner { get; set; }
        /// <summary>
        /// Gets or sets the special handling persistent id of conflict loser.
        /// </summary>
        /// <value>
        /// The special handling persistent id of conflict loser.
        /// </value>
        public string SpecialHandlingPersistentIdOfConflictLoser { get; set; }

#endregion

#region Access to member variables
        /// <summary>
        /// Unique id for a SICL identifier 
        /// </summary>
        public string SiclInterfaceId
        {
            get { return _siclInterfaceId; }
            set { _siclInterfaceId = value; }
        }
        /// <summary>
        /// Logical unit number if any for the SICl interface
        /// </summary>
        public string LogicalUnit
        {
            get { return _logicalUnit.ToString(); }
            set
            {
                int logicalUnit = 0;
                if ((value != null) && (value != string.Empty) && (Int32.TryParse(value, out logicalUnit)))
                {
                    if (logicalUnit < 0 || 32767 < logicalUnit) logicalUnit = 0;
                }
                _logicalUnit = logicalUnit;
            }
        }
        /// <summary>
        /// Contains the Tulip Plugin driver name of the interface
        /// </summary>
        public string TulipDriverName
        {
            get { return _driverName; }
            set { _driverName = value; }
        }
        /// <summary>
        /// whether the interface exported data
        /// </summary>
        public bool Exported
        {
            get { return _exported; }
            set { _exported = value; }
        }
        /// <summary>
        /// The auto-configuration priority of the interface
        /// </summary>
        public int AutoConfigPriority
        {
            get { return _autoConfigPriority; }
            set { _autoConfigPriority = value; }
        }
        /// <summary>
        /// Is a reboot of the PC required for the full functioning of this interface?
        /// </summary>
        public bool RebootRequired
        {
            get { return _rebootRequired; }
            set { _rebootRequired = value; }
        }
        /// <summary>
        /// For backplane-type interfaces, gets or sets the device capacity.
        /// </summary>
        /// <value>
        /// The device capacity.
        /// </value>
        public int DeviceCapacity
        {
            get { return _deviceCapacity; }
            set { _deviceCapacity = value; }
        }
        /// <summary>
        /// Gets or sets whether this interface is remotely shared.
        /// </summary>
        public bool RemotelyShared
        {
            get { return _remotelyShared; }
            set { _remotelyShared = value; }
        }

        /// <summary>
        /// If the interface's visa name meets a pre-defined formatting structure, this will
        /// show the main board number of this interface
        /// Example: DAQ0 -> 0, VXI100 -> 100
        /// </summary>
        public int MainBoardNumber
        {
            get { return _mainBoardNumber; }
            set { _mainBoardNumber = value; }
        }

        /// <summary>
        /// Indicates whether this interface is remote (and likely present as a child of another interface) or not
        /// </summary>
        public bool IsRemoteInterface
        {
            get { return _isRemoteInterface; }
            set { _isRemoteInterface = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [supports backplane].
        /// </summary>
        /// <value>
        /// <c>true</c> if [supports backplane]; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsBackplane { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [supports intfc].
        /// </summary>
        /// <value>
        /// <c>true</c> if [supports intfc]; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsIntfc { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [supports memacc].
        /// </summary>
        /// <value>
        /// <c>true</c> if [supports memacc]; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsMemacc { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [automatically discover devices].
        /// </summary>
        /// <value>
        /// <c>true</c> if [automatically discover devices]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoDiscoverDevices { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [automatically poll for devices].
        /// </summary>
        /// <value>
        /// <c>true</c> if [automatically poll for devices]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoPollForDevices { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [explicit user automatic poll override].
        /// </summary>
        /// <value>
        /// <c>true</c> if [explicit user automatic poll override]; otherwise, <c>false</c>.
        /// </value>
        public bool ExplicitUserAutoPollOverride { get; set; }
#endregion

#region Methods

        /// <summary>
        /// Determines whether this instance is remotely sharable.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is remotely sharable; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsRemotelySharable()
        {
            if (String.IsNullOrEmpty(SiclInterfaceId))
                return false;
            
            return true;
        }

        /// <summary>
        /// Determines whether this instance is dependent on the specified element.
        /// </summary>
        /// <param name="element">The element to check for dependency.</param>
        /// <returns>
        ///   <c>true</c> if this instance is dependent on the specified element; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsDependentOn(ModelElement element)
        {
            return false;
        }

        /// <summary>
        /// Updates itself from given interface.  i.e if its chassis ID happen to change from hidden to visible.
        /// Be sure to inherit any dependencies as well since it will hold onto new UpdateDependencies data until
        /// the next ApplyChanges.
        /// </summary>
        /// <param name="sourceInterface">The source interface.</param>
        public virtual void UpdateDependencies(ModelElement sourceInterface)
        {
        }

        /// <summary>
        /// Checks to see if the warning for this element is clearable.
        /// </summary>
        /// <returns></returns>
        public override bool IsWarningClearable()
        {
            if (RebootRequired)
            {
                return false;
            }
            return base.IsWarningClearable();
        }

        /// <summary>
        /// Tests whether the given element is equivalen to this element.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            bool baseIsEquivalent = base.IsEquivalent(element);
            bool derivedIsEquivalent = false;
            ModelInterface mi = element as ModelInterface;
            if (mi != null)
            {
                derivedIsEquivalent = _visaInterfaceId == mi._visaInterfaceId &&
                                      _isRemoteInterface == mi._isRemoteInterface && 
                                      _mainBoardNumber == mi._mainBoardNumber;
            }
            return baseIsEquivalent && derivedIsEquivalent;
        }
        /// <summary>
        /// Tells whether the state of this element is the same as this one.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            bool baseIsSameState = base.IsSameState(element);
            bool derivedIsSameState = false;
            if (element is ModelInterface)
            {
                ModelInterface mi = element as ModelInterface;
                derivedIsSameState =    _visaInterfaceId == mi._visaInterfaceId &&
                                     _siclInterfaceId == mi._siclInterfaceId &&
                                     _logicalUnit == mi._logicalUnit &&
                                     _driverName == mi._driverName &&
                                     _exported == mi._exported &&
                                     _remotelyShared == mi._remotelyShared &&
                                     _mainBoardNumber == mi._mainBoardNumber &&
                                     _isRemoteInterface == mi._isRemoteInterface &&
                                     _agentFound == mi._agentFound &&
                                     _rebootRequired == mi._rebootRequired &&
                                     AutoDiscoverDevices == mi.AutoDiscoverDevices &&
                                     AutoPollForDevices == mi.AutoPollForDevices &&
                                     ExplicitUserAutoPollOverride == mi.ExplicitUserAutoPollOverride;
            }

            return baseIsSameState && derivedIsSameState;
        }

        /// <summary>
        /// Makes a copy of itself
        /// </summary>
        /// <returns>A copy of itself</returns>
        public override ModelElement MakeCopy()
        {
            ModelInterface newCopy = new ModelInterface();
            this.CopyDataTo(newCopy);
            return newCopy;
        }

        /// <summary>
        /// Creates a new device.
        /// </summary>
        /// <returns></returns>
        public virtual ModelDevice NewDevice()
        {
            ModelDevice device = new ModelDevice();
            InitializeNewDevice(device);
            return device;
        }
        /// <summary>
        /// Initializes the new device.
        /// </summary>
        /// <param name="device">The device.</param>
        protected virtual void InitializeNewDevice(ModelDevice device)
        {
            device.ParentId = this.ParentId;
        }
        /// <summary>
        /// Copies its data to the given element
        /// </summary>
        /// <param name="element">The element to copy to.</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelInterface modelInterface = element as ModelInterface;
            if (modelInterface == null) return;
            
            modelInterface._visaInterfaceId = _visaInterfaceId;
            modelInterface._siclInterfaceId = _siclInterfaceId;
            modelInterface._logicalUnit = _logicalUnit;
            modelInterface._driverName = _driverName;
            modelInterface._agentFound = _agentFound;
            modelInterface._exported = _exported;
            modelInterface._autoConfigPriority = _autoConfigPriority;
            modelInterface._deviceCapacity = _deviceCapacity;
            modelInterface._remotelyShared = _remotelyShared;
            modelInterface._rebootRequired = _rebootRequired;
            modelInterface._mainBoardNumber = _mainBoardNumber;
            modelInterface._isRemoteInterface = _isRemoteInterface;
            modelInterface.SupportsBackplane = SupportsBackplane;
            modelInterface.SupportsIntfc = SupportsIntfc;
            modelInterface.SupportsMemacc = SupportsMemacc;
            modelInterface.AutoDiscoverDevices = AutoDiscoverDevices;
            modelInterface.AutoPollForDevices = AutoPollForDevices;
            modelInterface.ExplicitUserAutoPollOverride = ExplicitUserAutoPollOverride;
            modelInterface.SpecialHandlingNeedToClaimVisaIdInUse = SpecialHandlingNeedToClaimVisaIdInUse;
            modelInterface.SpecialHandlingPersistentIdOfConflictLoser = SpecialHandlingPersistentIdOfConflictLoser;
            modelInterface.SpecialHandlingPersistentIdOfConflictWinner = SpecialHandlingPersistentIdOfConflictWinner;
        }

#endregion
    }
}

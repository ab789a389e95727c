using Agilent.ACE2.Public;
using Agilent.ACE2.Shared.IoAgents.IoAgentSdi;
using Agilent.ACE2.Shared.Sdi;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// The Device representation for an SDI/PXI instrument
    /// </summary>
    public class ModelDeviceSdi : ModelDevice
    {
        private ICustomDevice _customDevice;       

        /// <summary>Initializes a new instance of the <see cref="ModelDeviceSdi" /> class.</summary>
        public ModelDeviceSdi()
        {
            this.AgentName = IoAgentModuleSdi.GetAgentId();
            this.ElementType = "SDI";
            this.FavoriteConnection = true;
        }

        public ICustomDevice CustomDevice
        {
            get
            {
                return _customDevice;
            }
        }

        public string SoftFrontPanelPath
        {
            get
            {
                if(_customDevice != null)
                {
                    return _customDevice.SoftFrontPanelPath;
                }

                return string.Empty;
            }
        }

        public string SoftFrontPanelArguments
        {
            get
            {
                if(_customDevice != null)
                {
                    return _customDevice.SoftFrontPanelArguments;
                }

                return string.Empty;
            }
        }

        public override string VisaName
        {
            get
            {
                return BuildVisaAddress();
            }
        }

        public override string SiclAddress
        {
            get
            {
                return BuildSiclAddress();
            }
        }

        /// <summary>Gets or sets the model number of the device.</summary>
        /// <value>The model number.</value>
        public override string ModelNumber
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.ModelNumber;
                }

                return base.ModelNumber;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.ModelNumber = value;
                }
            }
        }

        /// <summary>Gets or sets the firmware revision number or version number of the device.</summary>
        /// <value>The firmware revision.</value>
        public override string FirmwareRevision
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.FirmwareRevision;
                }

                return base.FirmwareRevision;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.FirmwareRevision = value;
                }
            }
        }

        /// <summary>Gets or sets who the manufacturer of the device is.</summary>
        /// <value>The manufacturer.</value>
        public override string Manufacturer
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.Manufacturer;
                }

                return base.Manufacturer;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.Manufacturer = value;
                }
            }
        }

        /// <summary>Gets or sets the serial number of the instrument.</summary>
        /// <value>The serial number.</value>
        public override string SerialNumber
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.DeviceId;
                }

                return base.SerialNumber;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.SerialNumber = value;
                }
            }
        }

        public string SdiViewName
        {
            get
            {                
                if (_customDevice == null)
                {
                    return string.Empty;
                }

                return string.Format("{0} instrument {1}", _customDevice.ViewName, _customDevice.DeviceId);
            }
        }

        public void Customize(ICustomDevice customDevice, string agentName)
        {
            _customDevice = customDevice;
            this.AgentName = agentName;
        }        

        /// <summary>Compares two elements in the Model tree to determine if they represent the same aspect of a configuration and if all the device specific state is identical</summary>
        /// <param name="element">The model element to compare to</param>
        /// <returns>true if the configuration and state is the same</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            var modelDeviceSdi = element as ModelDeviceSdi;
            bool isEquivalent = (modelDeviceSdi != null)
                && (this.AgentName == modelDeviceSdi.AgentName)
                && (this.Manufacturer == modelDeviceSdi.Manufacturer)
                && (this.ModelNumber == modelDeviceSdi.ModelNumber)
                && (this.SerialNumber == modelDeviceSdi.SerialNumber)
                && ((this.CustomDevice != null && this.CustomDevice.IsEquivalent(modelDeviceSdi.CustomDevice)) || (this.CustomDevice == null && modelDeviceSdi.CustomDevice == null));
            return isEquivalent;
        }

        /// <summary>Compares two elements in the Model tree to determine if the configuration and current state are the same for all properties</summary>
        /// <param name="element">The model element to compare to</param>
        /// <returns>Returns bool true if the state of the device is the same</returns>
        public override bool IsSameState(ModelElement element)
        {            
            bool baseSameState = base.IsSameState(element);
            ModelDeviceSdi deviceToCompare = element as ModelDeviceSdi;
            bool sameCustomDeviceState = deviceToCompare != null && ((this.CustomDevice != null && this.CustomDevice.ISameState(deviceToCompare.CustomDevice)) || (this.CustomDevice == null && deviceToCompare.CustomDevice == null));

            if (baseSameState)
            {
                return sameCustomDeviceState;
            }

            return false;
        }

        public override ModelElement MakeCopy()
        {
            var copy = new ModelDeviceSdi();
            CopyDataTo(copy);
            return copy;
        }

        /// <summary>
        /// Copies the data of the current <see cref="ModelDevice"/> to another
        /// </summary>
        /// <param name="element">the new <see cref="ModelDevice"/> object</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            var newDevice = element as ModelDeviceSdi;
            if (newDevice == null)
            {
                return;
            }

            ICustomDevice newCustomDevice = null;
            if (CustomDevice != null)
            {
                newCustomDevice = CustomDevice.MakeCopy();
            }

            newDevice.Customize(newCustomDevice, newDevice.AgentName);
        }

        /// <summary>
        /// Builds the SICL address
        /// </summary>
        /// <returns>Agilent SICL instrument address</returns>
        private string BuildSiclAddress()
        {
            string siclAddress = string.Empty;

            return siclAddress;
        }

        /// <summary>
        /// Builds the VISA address
        /// </summary>
        /// <returns>Agilent VISA instrument address</returns>
        private string BuildVisaAddress()
        {
            string visaAddress = string.Empty;

            if (_customDevice != null)
            {
                visaAddress = string.Format("{0}", _customDevice.DeviceId);
            }

            return visaAddress;
        }
    }
}

/*
 * Models a USB instrument identified by vendor id, model id, USB interface number and serial
 * number. Its VISA and SICL addresses are derived from those fields and the parent USB interface.
 * VisaName is rebuilt on every read, while SiclAddress is cached after its first non-empty build
 * and can be reset with ClearDeviceSiclAddress.
 */
using System;
using System.Globalization;
using System.Text;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Shared.IoAgents.IoAgentUsb;

namespace Agilent.ACE2.Shared
{
    public class ModelDeviceUsb : ModelDevice
    {
        /// <summary>
        /// Cache for SiclAddress, where empty means not yet built. CopyDataTo does not copy it, so
        /// every copy builds its own.
        /// </summary>
        private string _deviceSiclAddress = string.Empty;

        public ModelDeviceUsb()
            : base()
        {
            this.AgentName = IoAgentModuleUsb.GetAgentId();

            this.VendorId = string.Empty;
            this.ModelId = string.Empty;
            this.UsbInterfaceNumber = string.Empty;

            this.FavoriteConnection = true;
            this.AutoAddAlias = true;
        }

        public string VendorId { get; set; }
        public string ModelId { get; set; }
        public string UsbInterfaceNumber { get; set; }
        /// <summary>
        /// Example: parent VisaInterfaceId USB0, VendorId "4660", ModelId "255", serial S1 and
        /// interface "0" give USB0::0x1234::0x00FF::S1::0::INSTR.
        /// </summary>
        public override string VisaName
        {
            get { return BuildVisaAddress(); }
        }
        public override string SiclAddress
        {
            get
            {
                // Without a USB parent the build gives an empty string, which is not kept, so a
                // later read retries once a parent is set.
                if (string.IsNullOrEmpty(_deviceSiclAddress))
                {
                    _deviceSiclAddress = BuildSiclAddressFromParentSiclInterfaceId();
                }
                return _deviceSiclAddress;
            }
        }

        public override string DefaultAliasBase
        {
            get { return Properties.Resources.ResourceManager.GetString("UsbInstrument_DefaultAliasBase", CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Equivalence ignores addresses and parent and compares only agent name, the three USB ids
        /// and the serial number; IsSameState adds the SICL address to this.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceUsb usbDevice = element as ModelDeviceUsb;

            bool isEquivalent = (usbDevice != null
                        && (this.AgentName == usbDevice.AgentName)
                        && (this.VendorId == usbDevice.VendorId)
                        && (this.ModelId == usbDevice.ModelId)
                        && (this.UsbInterfaceNumber == usbDevice.UsbInterfaceNumber)
                        && (this.SerialNumber == usbDevice.SerialNumber));

            return isEquivalent;
        }

        public override bool IsSameState(ModelElement element)
        {
            ModelDeviceUsb usbDevice = element as ModelDeviceUsb;

            bool isSame = (IsEquivalent(element)
                        && (usbDevice != null)
                        && (this.SiclAddress == usbDevice.SiclAddress));

            return isSame;
        }

        public override ModelElement MakeCopy()
        {
            ModelDeviceUsb returnedCopy = new ModelDeviceUsb();
            CopyDataTo(returnedCopy);

            return returnedCopy;
        }

        public void ClearDeviceSiclAddress()
        {
            _deviceSiclAddress = string.Empty;
        }
        
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelDeviceUsb usbDevice = element as ModelDeviceUsb;

            if (usbDevice == null)
            {
                return;
            }

            usbDevice.VendorId = this.VendorId;
            usbDevice.ModelId = this.ModelId;
            usbDevice.UsbInterfaceNumber = this.UsbInterfaceNumber;
        }

        string BuildSiclAddressFromParentSiclInterfaceId()
        {
            string addr = string.Empty;

            ModelInterfaceUsb intfc = this.Parent as ModelInterfaceUsb;

            if (intfc != null)
            {
                object v;
                object m;
                object i;
                // Ids appear in decimal here, unlike the hex VISA form: the device from the
                // VisaName example gives usb0[4660::255::S1::0] under a usb0 parent.
                v = TryParse(VendorId);
                m = TryParse(ModelId);
                i = TryParse(UsbInterfaceNumber);
                addr = string.Format("{0}[{1}::{2}::{3}::{4}]", intfc.SiclInterfaceId, v, m, SerialNumber, i);
            }
            return addr;
        }

        string BuildVisaAddress()
        {
            string addr = String.Empty;
            
            ModelInterfaceUsb intfc = this.Parent as ModelInterfaceUsb;

            if (intfc != null)
            {   // Non-Agilent USB instruments may use decimal dataIds in their visa addresses.
                int vendorId = TryParse(VendorId);
                int modelId = TryParse(ModelId);
                int intfcNum = TryParse(UsbInterfaceNumber);

                addr = string.Format("{0}::0x{1:X4}::0x{2:X4}::{3}::{4}::INSTR",
                    intfc.VisaInterfaceId, vendorId, modelId, SerialNumber, intfcNum);
            }
            return addr;
        }

        /// <summary>
        /// Parses decimal text only; empty, non-numeric, hex-prefixed or out-of-range text gives
        /// defaultValue, which is 0 in every call here.
        /// </summary>
        int TryParse(string stringValue, int defaultValue = 0)
        {
            int retVal = defaultValue;
            int parsedVal;
            bool result = Int32.TryParse(stringValue, out parsedVal);
            if (result)
            {
                retVal = parsedVal;
            }
            return retVal;
        }

    }
}

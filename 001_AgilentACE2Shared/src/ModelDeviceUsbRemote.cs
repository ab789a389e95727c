using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote;
using Agilent.ACE2.Shared.Properties;
using System.Globalization;
using System.Text;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// This class models devices connected to the USB remote interface.
    /// </summary>
    public class ModelDeviceUsbRemote : ModelDevice
    {
        /// <summary>
        /// This constructor will create a ModelDeviceUsbRemote preset with empty USB identifiers.
        /// </summary>
        public ModelDeviceUsbRemote()
        {
            AgentName = IoAgentModuleUsbRemote.GetAgentId();
            VendorId = string.Empty;
            ModelId = string.Empty;
            UsbInterfaceNumber = string.Empty;
            FavoriteConnection = true;
            LastKnownParentVisaName = string.Empty;
            LastKnownParentSiclInterfaceId = string.Empty;
            AutoAddAlias = true;
        }

        /// <summary>
        /// USB vendor id of the device.
        /// </summary>
        /// <value>
        /// The vendor identifier.
        /// </value>
        public string VendorId { get; set; }

        /// <summary>
        /// USB model identifier.
        /// </summary>
        /// <value>
        /// The model identifier.
        /// </value>
        public string ModelId { get; set; }

        /// <summary>
        /// USB interface number.
        /// </summary>
        /// <value>
        /// The usb interface number.
        /// </value>
        public string UsbInterfaceNumber { get; set; }

        /// <summary>
        /// Build  VISA address of device.
        /// </summary>
        public override string VisaName
        {
            get { return BuildVisaAddress(); }
        }

        /// <summary>
        /// Build SICL address of device.
        /// </summary>
        public override string SiclAddress
        {
            get { return BuildSiclAddress(); }
        }

        /// <summary>
        /// Default device name used to uniquely identify devices in graphical elements.
        /// </summary>
        public override string DefaultAliasBase
        {
            get { return Resources.ResourceManager.GetString("UsbInstrument_DefaultAliasBase", CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Last known parent VISA name: the VISA name to use as a parent instead of the ParentElement relationship's PersistentId.
        /// </summary>
        public override string LastKnownParentVisaName
        {
            get;
            set;
        }

        /// <summary>
        /// Last known parent SICL interface ID: the SICL interface ID to use as a parent instead of the ParentElement relationship's PersistentId.
        /// </summary>
        public override string LastKnownParentSiclInterfaceId
        {
            get;
            set;
        }

        /// <summary>
        /// Check if two ModelElements refer to the same device.
        /// </summary>
        /// <param name="element">Element to check.</param>
        /// <returns>
        ///   <c>true</c> if the specified element is equivalent; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceUsbRemote remoteDevice = element as ModelDeviceUsbRemote;
            // If the parents both exist and are found to be not equal, then return not equal:
            ModelInterface thisParent = Parent as ModelInterface;
            ModelInterface otherParent = element.Parent as ModelInterface;
            bool areEqual = (remoteDevice != null &&
                             remoteDevice.UsbInterfaceNumber == UsbInterfaceNumber &&
                             remoteDevice.ModelId == ModelId && remoteDevice.VendorId == VendorId &&
                             remoteDevice.SerialNumber == SerialNumber &&
                             (thisParent == null || otherParent == null ||
                              thisParent.VisaInterfaceId == otherParent.VisaInterfaceId));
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

            bool specificIsSameState = false;

            ModelDeviceUsbRemote otherDevice = element as ModelDeviceUsbRemote;
            specificIsSameState = (otherDevice != null && otherDevice.UsbInterfaceNumber == UsbInterfaceNumber &&
                                   otherDevice.ModelId == ModelId && otherDevice.VendorId == VendorId &&
                                   otherDevice.LastKnownParentVisaName == LastKnownParentVisaName &&
                                   otherDevice.LastKnownParentSiclInterfaceId == LastKnownParentSiclInterfaceId);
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
            ModelDeviceUsbRemote copy = new ModelDeviceUsbRemote();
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

            ModelDeviceUsbRemote otherUsbDevice = element as ModelDeviceUsbRemote;

            if (otherUsbDevice == null)
            {
                return;
            }

            otherUsbDevice.VendorId = VendorId;
            otherUsbDevice.ModelId = ModelId;
            otherUsbDevice.UsbInterfaceNumber = UsbInterfaceNumber;
        }

        /// <summary>
        /// Build the SICL address of the device.
        /// </summary>
        /// <returns>The SICL address of the device.</returns>
        private string BuildSiclAddress()
        {
            string siclAddress = string.Empty;

            ModelInterfaceUsbRemote remoteInterface = Parent as ModelInterfaceUsbRemote;

            if (remoteInterface != null)
            {
                int iVendorId = TryParse(VendorId, 0);
                int iModelId = TryParse(ModelId, 0);
                int iUsbInterfaceNumber = TryParse(UsbInterfaceNumber, 0);

                siclAddress = string.Format("{0}[{1}::{2}::{3}::{4}]", remoteInterface.LANName, iVendorId, iModelId, SerialNumber, iUsbInterfaceNumber);
            }

            return siclAddress;
        }

        /// <summary>
        /// Build the VISA address of the device.
        /// </summary>
        /// <returns>The VISA address of the device.</returns>
        private string BuildVisaAddress()
        {
            string visaAddress = string.Empty;

            ModelInterfaceUsbRemote remoteInterface = Parent as ModelInterfaceUsbRemote;
            if (remoteInterface != null)
            {
                int iVendorId = TryParse(VendorId, 0);
                int iModelId = TryParse(ModelId, 0);
                int iUsbInterfaceNumber = TryParse(UsbInterfaceNumber, 0);

                visaAddress =
                    string.Format("{0}::0x{1:x4}::0x{2:x4}::{3}::{4}::INSTR", remoteInterface.VisaInterfaceId, iVendorId,
                                  iModelId, SerialNumber, iUsbInterfaceNumber);
            }

            return visaAddress;
        }


        /// <summary>
        /// Tries to parse the string as an integer and returns the default value if the parse failed.
        /// </summary>
        /// <param name="stringValue">The string value.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>
        /// The string value parsed as an integer or the default value if the parse fails.
        /// </returns>
        private int TryParse(string stringValue, int defaultValue = 0)
        {
            int value = defaultValue;

            int returnedValue;
            bool success = int.TryParse(stringValue, out returnedValue);

            if (success)
            {
                value = returnedValue;
            }

            return value;
        }
    }
}

/*
 * Models a device on a remote serial interface, deriving its VISA name, SICL address and
 * auto-identify flag from the parent ModelInterfaceAsrlRemote rather than keeping its own. The
 * AutoIdentify and StaticallyDefined setters write through to the parent, so Parent should be set
 * before they are assigned. Equivalence compares only VISA names, while IsSameState also checks
 * address, flags and last-known parent names on top of the base check. MakeCopy and CopyDataTo
 * carry the two flags over to the copy.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote;

namespace Agilent.ACE2.Shared
{
    public class ModelDeviceAsrlRemote : ModelDevice
    {
        public ModelDeviceAsrlRemote()
        {

            this.AgentName = IoAgentModuleAsrlRemote.GetAgentId();
            FavoriteConnection = true;
        }

        #region ModelDevice overrides

        public override string VisaName
        {
            get
            {
                string visaName = String.Empty;

                ModelInterfaceAsrlRemote parentInterface = Parent as ModelInterfaceAsrlRemote;
                if (parentInterface != null)
                {
                    // Example: a parent VisaInterfaceId of "ASRL2" gives "ASRL2::INSTR"; with no
                    // remote parent the name is empty.
                    visaName = string.Format("{0}::INSTR", parentInterface.VisaInterfaceId);
                }
                // The computed name is written into the base property on every read, so
                // base.VisaName follows the parent's current id.
                base.VisaName = visaName;
                return base.VisaName;
            }
        }
        public override string SiclAddress
        {
            get
            {
                string address = String.Empty;
                ModelInterfaceAsrlRemote parentInterface = Parent as ModelInterfaceAsrlRemote;
                if (parentInterface != null)
                {
                    // The port part is the fixed value 488, so the default LANName "lan" gives
                    // "lan,488"; with no remote parent the address is empty.
                    address = string.Format("{0},{1}", parentInterface.LANName, 488);
                }
                return address;
            }
        }
        public override bool AutoIdentify
        {
            get
            {
                bool autoIdentify = base.AutoIdentify;

                ModelInterfaceAsrlRemote parentInterface = Parent as ModelInterfaceAsrlRemote;
                if (parentInterface != null)
                {
                    // The parent's DeviceAutoIdentify takes precedence over the base value
                    // whenever a remote parent is present.
                    autoIdentify = parentInterface.DeviceAutoIdentify;
                }
                return autoIdentify;
            }
            set
            {
                // With no ModelInterfaceAsrlRemote parent the assigned value is dropped and the
                // base value is left unchanged.
                ModelInterfaceAsrlRemote parentInterface = Parent as ModelInterfaceAsrlRemote;
                if (parentInterface != null)
                {
                    parentInterface.DeviceAutoIdentify = value;

                    base.AutoIdentify = value;
                }
            }

        }
        public override bool StaticallyDefined
        {
            get
            {
                // If it's in the model it is statically defined.
                bool isDeviceStaticallyDefined = true;

                // The getter always returns true, and reading it sets DeviceStaticallyDefined on a
                // parent that is a ModelInterfaceAsrl.
                ModelInterfaceAsrl parentInterface = Parent as ModelInterfaceAsrl;
                if (parentInterface != null)
                {
                    parentInterface.DeviceStaticallyDefined = isDeviceStaticallyDefined;
                }
                return isDeviceStaticallyDefined;
            }
            set
            {
                base.StaticallyDefined = value;

                ModelInterfaceAsrl parentInterface = Parent as ModelInterfaceAsrl;
                if (parentInterface != null)
                {
                    parentInterface.DeviceStaticallyDefined = value;
                }
            }
        }

        #endregion

        #region ModelElement overrides

        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceAsrlRemote device = element as ModelDeviceAsrlRemote;
            bool ret = false;
            // Because VisaName comes from the parent, devices under interfaces with the same
            // VisaInterfaceId match, and so do two parentless devices, since both names are empty.
            if (device != null && (this.VisaName == device.VisaName))
            {
                ret = true;
            }
            return ret;
        }

        public override bool IsSameState(ModelElement element)
        {
            bool retBase = base.IsSameState(element);
            bool retCurrent = false;

            ModelDeviceAsrlRemote device = element as ModelDeviceAsrlRemote;
            retCurrent = (device != null // This isn't the type we expected
                && this.VisaName == device.VisaName // Need to be the same device
                && this.SiclAddress == device.SiclAddress // All other setup properties
                && this.AutoIdentify == device.AutoIdentify
                && this.StaticallyDefined == device.StaticallyDefined
                && device.LastKnownParentVisaName == this.LastKnownParentVisaName
                && device.LastKnownParentSiclInterfaceId == this.LastKnownParentSiclInterfaceId
                );

            // The base check is always evaluated, and both it and the type-specific check must
            // hold.
            if (retBase)
            {
                return retCurrent;
            }
            return false;
        }

        public override ModelElement MakeCopy()
        {
            ModelDeviceAsrlRemote copyElement = new ModelDeviceAsrlRemote();
            this.CopyDataTo(copyElement);
            return copyElement;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelDeviceAsrlRemote copyElement = element as ModelDeviceAsrlRemote;
            if (copyElement == null)
            {
                // If the target is not a remote device, only the base data is copied.
                return;
            }

            // These assignments go through the overridden setters, so AutoIdentify reaches the
            // copy only if the copy already has a remote parent.
            copyElement.AutoIdentify = this.AutoIdentify;
            copyElement.StaticallyDefined = this.StaticallyDefined;
        }

        #endregion
    }
}

/*
 * Represents a serial (ASRL) device in the model. Its identify and static-definition flags live on
 * its parent ModelInterfaceAsrl, and it is matched to other devices by that parent's port number.
 * It also builds SICL and VISA address strings from the parent interface's identifiers.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared
{
	public class ModelDeviceAsrl : ModelDevice
	{
		string _deviceSiclAddress = string.Empty;

		public ModelDeviceAsrl()
		{
			AgentName = IoAgents.IoAgentAsrl.IoAgentModuleAsrl.GetAgentId();
			OpenSessionCount = 0;
			FavoriteConnection = true;
		}

		public int OpenSessionCount {get; set;}

		public override bool AutoIdentify
		{
			get
			{
				// When the parent is a ModelInterfaceAsrl, its DeviceAutoIdentify is returned;
				// otherwise the base value is.
				bool value = base.AutoIdentify;
				ModelInterfaceAsrl intface = this.Parent as ModelInterfaceAsrl;
				if (intface != null)
				{
					value = intface.DeviceAutoIdentify;
				}
				return value;
			}
			set
			{
				// Without a ModelInterfaceAsrl parent the assignment is ignored: neither the
				// parent nor the base value changes.
				ModelInterfaceAsrl intface = this.Parent as ModelInterfaceAsrl;
				if (intface != null)
				{
					intface.DeviceAutoIdentify = value;
                    base.AutoIdentify = value;
				}
			}
		}

		public override bool StaticallyDefined
		{
			get
			{
				// Always returns true, and reading it also writes true into the parent's
				// DeviceStaticallyDefined.
				bool value = true;
				ModelInterfaceAsrl intface = this.Parent as ModelInterfaceAsrl;
				if (intface != null)
				{
					intface.DeviceStaticallyDefined = value;
				}
				return value;
			}
			set
			{
				base.StaticallyDefined = value;
				ModelInterfaceAsrl intface = this.Parent as ModelInterfaceAsrl;
				if (intface != null)
				{
					intface.DeviceStaticallyDefined = value;
				}
			}
		}

		public override bool IsEquivalent(ModelElement element)
		{
			// Two devices are equivalent when both have ModelInterfaceAsrl parents with equal
			// AsrlPortNumber strings; no other fields are compared.
			ModelDeviceAsrl dev = element as ModelDeviceAsrl;
			bool isEqui = false;
			if (dev != null)
			{
				ModelInterfaceAsrl thisIntface = this.Parent as ModelInterfaceAsrl;
				ModelInterfaceAsrl devIntface = dev.Parent as ModelInterfaceAsrl;
				if (thisIntface != null && devIntface != null && thisIntface.AsrlPortNumber == devIntface.AsrlPortNumber)
				{
					isEqui = true;	
				}
			}
			return isEqui;
		}

		public override bool IsSameState(ModelElement element)
		{
			bool basicEquivalency = base.IsSameState(element);
			
			bool isEqui = false;
			ModelDeviceAsrl dev = element as ModelDeviceAsrl;
			if (dev != null)
			{
				isEqui = (VisaName == dev.VisaName &&
				   SiclAddress == dev.SiclAddress &&
				   AutoIdentify == dev.AutoIdentify &&
				   StaticallyDefined == dev.StaticallyDefined &&
				   Parent is ModelInterfaceAsrl && Parent.IsSameState(dev.Parent)
				  );
			}
			if (basicEquivalency)
			{
				return isEqui;
			}
			else
			{
				return false;
			}
		}

		public override ModelElement MakeCopy()
		{
			ModelDeviceAsrl newModelDeviceAsrl = new ModelDeviceAsrl();
			CopyDataTo(newModelDeviceAsrl);
			return newModelDeviceAsrl;
		}

		public void ClearSiclAddress()
		{
			_deviceSiclAddress = string.Empty;
		}

		public string BuildSiclAddress()
		{
			// A parent SiclInterfaceId of "asrl1" gives "asrl1,488"; with no ModelInterface parent
			// the result is an empty string.
			string siclAddress = string.Empty;

			ModelInterface modInter = Parent as ModelInterface;
			if (modInter != null)
			{
				siclAddress = string.Format("{0},488", modInter.SiclInterfaceId);
			}

			return siclAddress;
		}

		public string BuildVisaAddress()
		{
			// A parent VisaInterfaceId of "ASRL1" gives "ASRL1::INSTR"; with no ModelInterface
			// parent the result is an empty string.
			string visaAddress = string.Empty;

			ModelInterface modInter = Parent as ModelInterface;
			if (modInter != null)
			{
				visaAddress = string.Format("{0}::INSTR", modInter.VisaInterfaceId);
			}

			return visaAddress;
		}

		protected override void CopyDataTo(ModelElement element)
		{
			base.CopyDataTo(element);
			//cast to derived type
			ModelDeviceAsrl device = element as ModelDeviceAsrl;
			if (device == null) return;

			device.OpenSessionCount = OpenSessionCount;
			// This assignment runs through the overridden setter, so it only takes effect if the
			// copy already has a ModelInterfaceAsrl parent.
			device.AutoIdentify = AutoIdentify;
		}
    }
}

using System;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared;
using Microsoft.Practices.Unity;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    /// Provides an implementation of IDeviceChangeListener that looks for device address changes to
    /// refresh any alias that is associated with the old address to point at the new address.
    /// </summary>
    public class AliasDeviceAddressChangeListener : IDeviceChangeListener
    {
        private readonly IUnityContainer mContainer;
        private readonly AceModel mGoldenModel;
        private readonly IRequestService mService;

        /// <summary>
        /// Initializes a new instance of the <see cref="AliasDeviceAddressChangeListener"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="goldenModel">The golden model.</param>
        public AliasDeviceAddressChangeListener(IUnityContainer container, AceModel goldenModel)
        {
            if (container == null) throw new ArgumentNullException("container");
            mContainer = container;
            mGoldenModel = goldenModel;
            mService = mContainer.Resolve<IRequestService>();
        }

        private void DeviceUpdatedRefreshAliases(ModelDevice beforeUpdate, ModelDevice afterUpdate)
        {
            if (StringComparer.InvariantCultureIgnoreCase.Compare(beforeUpdate.VisaName, afterUpdate.VisaName) != 0)
            {
                if (mService.UpdateVisaAlias(beforeUpdate, afterUpdate))
                {
                    IPublishApiNotification publisher = mContainer.Resolve<IPublishApiNotification>();
                    if (publisher != null)
                    {
                        ModelVisaAlias[] aliases = mService.GetVisaAliases().GetVisaAliases();

                        ArgMap dataMap = new ArgMap();
                        ArgMap visaMap = new ArgMap();
                        ArgMap siclMap = new ArgMap();
                        foreach (ModelVisaAlias eachAlias in aliases)
                        {
                            visaMap.Add(eachAlias.Name, eachAlias.VisaTarget);
                            if (!string.IsNullOrEmpty(eachAlias.SiclTarget))
                            {
                                siclMap.Add(eachAlias.Name, eachAlias.SiclTarget);
                            }
                        }
                        dataMap.Add("AliasVisaAliases", visaMap);
                        dataMap.Add("AliasSiclAliases", siclMap);
                        publisher.PublishThis("Ace-AliasUpdated", dataMap);
                    }
                }
            }
        }

        /// <summary>
        /// Tries to process the given device.
        /// </summary>
        /// <param name="device">The device.</param>
        public void TryProcess(ModelDevice device)
        {
            if (device == null)
            {
                return;
            }
            ModelElement me = mGoldenModel.FindElementById(device.PersistentId);
            if (me == null)
            {
                me = mGoldenModel.FindEquivalentElement(device);
            }
            if (me == null)
            {
                // this is a new device, so there's no sense in finding alias data referencing it
                return;
            }
            ModelDevice myBeforeUpdate = me.MakeCopy() as ModelDevice;
            DeviceUpdatedRefreshAliases(myBeforeUpdate, device);
        }
    }
}

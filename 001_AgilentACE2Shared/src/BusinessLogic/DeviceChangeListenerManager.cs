/*
 * Keeps a fixed set of device-change listeners and fans out each change to them. At construction
 * it creates an alias listener and a favorite listener, both sharing the given container and
 * golden model. TryProcessChange skips null devices and calls each listener in that order.
 */
using System.Collections.Generic;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class DeviceChangeListenerManager
    {
        readonly IList<IDeviceChangeListener> mListeners = new List<IDeviceChangeListener>();
        readonly IUnityContainer mContainer;
        readonly AceModel mGoldenModel;

        public DeviceChangeListenerManager(IUnityContainer container, AceModel goldenModel)
        {
            mContainer = container;
            mGoldenModel = goldenModel;
            InitializeListeners();
        }

        void InitializeListeners()
        {
            // Listener order here sets the order in which TryProcessChange notifies them.
            mListeners.Add(new AliasDeviceAddressChangeListener(mContainer, mGoldenModel));
            mListeners.Add(new FavoriteDeviceAddressChangeListener(mContainer, mGoldenModel));
        }

        // Passes the changed device to each registered listener (aliases, favorites).
        public void TryProcessChange(ModelDevice device)
        {
            if (device == null)
                return;

            foreach (IDeviceChangeListener listener in mListeners)
            {
                listener.TryProcess(device);
            }
        }
    }
}

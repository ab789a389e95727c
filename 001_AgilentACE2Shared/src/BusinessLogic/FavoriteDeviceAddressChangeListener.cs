/*
 * Carries an instrument's favorite setting across a device update that changes its instrument key.
 * TryProcess finds the stored version of the incoming device in the golden model and goes on only
 * when that version is a ModelDevice. DeviceUpdatedRefreshFavorites copies the value stored under
 * the old key to the new key and announces it with an Ace-FavoritesUpdated notification.
 */
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class FavoriteDeviceAddressChangeListener : IDeviceChangeListener
    {
        private readonly IUnityContainer mContainer;
        private readonly AceModel mGoldenModel;

        public FavoriteDeviceAddressChangeListener(IUnityContainer container, AceModel goldenModel)
        {
            mContainer = container;
            mGoldenModel = goldenModel;
        }

        private void DeviceUpdatedRefreshFavorites(ModelDevice beforeUpdate, ModelDevice afterUpdate)
        {
            var favoriteSetting = mContainer.Resolve<IFavoriteSettings>();
            // The value under the old key is copied to the new key, and the old key's entry is not
            // removed.
            var favoriteValue = favoriteSetting.GetInstrumentFavoriteSettingValue(beforeUpdate.InstrumentKey);
            favoriteSetting.SetInstrumentFavoriteSetting(afterUpdate.InstrumentKey, favoriteValue);
            var publishAgent = mContainer.Resolve<IPublishApiNotification>();
            if (publishAgent != null)
            {
                ArgMap favoritesUpdatedNotificationArgMap = new ArgMap();
                favoritesUpdatedNotificationArgMap.Add("FavoriteID", afterUpdate.InstrumentKey);
                favoritesUpdatedNotificationArgMap.Add("FavoriteValue", favoriteValue.ToString());
                publishAgent.PublishThis("Ace-FavoritesUpdated", favoritesUpdatedNotificationArgMap);
            }
        }

        public void TryProcess(ModelDevice device)
        {
            if (device == null)
                return;

            // A persistent-id match is preferred, and equivalence is the fallback. When neither
            // matches there is no prior key to copy from, so nothing changes.
            var element = mGoldenModel.FindElementById(device.PersistentId);
            if (element == null)
                element = mGoldenModel.FindEquivalentElement(device);

            if (element == null)
                return;

            var priorDevice = element.MakeCopy() as ModelDevice;
            if (priorDevice != null)
                DeviceUpdatedRefreshFavorites(priorDevice, device);
        }
    }
}

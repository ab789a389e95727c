/*
 * Keeps instrument favorite flags in an in-memory dictionary loaded from the nonconfig data, which
 * it reaches through the Unity container. Reads are served from the cache and fall back to
 * NOT_FAVORITE for unknown ids. Writes save to the nonconfig data first and then update the cache.
 * The cache is loaded in the constructor and, if that load did not complete, on the next get or
 * set.
 */
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.SharedNames;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class FavoriteSettings : IFavoriteSettings
    {
        #region private members
        private IUnityContainer _container;
        private Dictionary<string, FavoriteValue> _settingsCache = new Dictionary<string, FavoriteValue>();
        /// <summary>
        /// Set only after a load finishes, so a failed or skipped load is retried on the next
        /// access.
        /// </summary>
        private bool _cached = false;
        #endregion

        #region constructor
        public FavoriteSettings(IUnityContainer container)
        {
            _container = container;
            if (_container == null)
                return;
            // Exceptions from the load are ignored so that construction still succeeds.
            try
            {
                _container = container;
                InitializeCache();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region implementation of IFavoriteSettings
        public FavoriteValue GetInstrumentFavoriteSettingValue(string id)
        {
            if (!_cached) 
                InitializeCache();
            FavoriteValue favoriteValue = FavoriteValue.NOT_FAVORITE;
            if (_settingsCache.ContainsKey(id))
                favoriteValue = _settingsCache[id];
            return favoriteValue;
        }

        public void SetInstrumentFavoriteSetting(string id, FavoriteValue favorite)
        {
            if (!_cached)
                InitializeCache();

            var nonconfigDataManager = _container.Resolve<INonconfigDataManager>();
            // Without a data manager nothing is saved, and the cache is left unchanged too.
            if (nonconfigDataManager == null)
                return;
            var nonconfigData = nonconfigDataManager.GetNonconfigData();
            nonconfigData.AddInstrumentFavoritesInfo(id, favorite);
            nonconfigDataManager.SaveNonconfigData(nonconfigData);
            // The cache is updated only after the save returns, so a save that throws leaves the
            // cached value as it was.
            _settingsCache[id] = favorite;
        }

        public void SetInstrumentFavoriteSetting(string id, string favorite)
        {
            // The string form is converted first, so both overloads end in the same
            // save-then-cache path.
            var favoriteValue = FavoriteConversion.DetermineInstrumentFavoriteSetting(favorite);
            SetInstrumentFavoriteSetting(id, favoriteValue);
        }
        #endregion

        #region private helpers

        private void InitializeCache()
        {
            if (_container == null)
                return;
            var nonconfigDataManager = _container.Resolve<INonconfigDataManager>();
            // Clearing first lets a reload replace the old entries instead of failing on duplicate
            // keys in Add.
            _settingsCache.Clear();
            // With no data manager the cache stays empty but is still marked loaded, so every id
            // reads as NOT_FAVORITE.
            if (nonconfigDataManager != null)
            {
                var nnd = nonconfigDataManager.GetNonconfigData();
                foreach (string key in nnd.AllInstrumentFavoritesInfoKeys())
                {
                    _settingsCache.Add(key, nnd.GetInstrumentFavoritesInfo(key, FavoriteValue.NOT_FAVORITE));
                }
            }
            _cached = true;
        }

        #endregion
    }
}

/*
 * Reads and writes NonconfigData through an IPersistedDataAccess, resolved from the Unity
 * container on each call and disposed afterwards. It handles IOLs info, visa info and tulip
 * params; instrument favorites are neither loaded nor saved here. Saving upserts each entry and
 * leaves stored entries that are absent from the data untouched. As a Prism module, Initialize
 * registers ConfigDataManagerSqlite as the IConfigDataManager. The database path comes from
 * IAppConfig at construction and can be replaced through DatabasePath.
 */
namespace Agilent.ACE2.Shared.DataStore
{
    using System.Collections.Generic;
    using System.IO;
    using Agilent.ACE2.Branding;
    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.CommonUtilities.Settings;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Unity;

    public class NonconfigDataManagerSqlite : INonconfigDataManager, IModule
    {
        private IUnityContainer _container;
        private string _databasePath = string.Empty;
        private IAppConfig _settings;

        public NonconfigDataManagerSqlite(IUnityContainer container)
        {
            this._container = container;

            // If IAppConfig resolves to null, the path stays empty and DatabaseExists reports
            // false.
            this._settings = this._container.Resolve<IAppConfig>();
            if (this._settings != null)
            {
                this._databasePath = this._settings.DataStorePath;
            }
        }

        public string DatabasePath
        {
            get
            {
                return this._databasePath;
            }

            set
            {
                this._databasePath = value;
            }
        }

        /// <summary>
        /// Example: an empty path gives false without touching the disk. A path to a file that
        /// exists but holds 0 bytes also gives false; only an existing, non-empty file gives true.
        /// </summary>
        public bool DatabaseExists
        {
            get
            {
                bool exists = false;

                if (this._databasePath != string.Empty)
                {
                    var fileInfo = new FileInfo(this._databasePath);
                    exists = (fileInfo.Exists) && (fileInfo.Length > 0);
                }

                return exists;
            }
        }

        public void Initialize()
        {
            // ContainerControlledLifetimeManager makes the container hand out a single shared
            // ConfigDataManagerSqlite for every IConfigDataManager request.
            this._container.RegisterType<IConfigDataManager, ConfigDataManagerSqlite>(
                new ContainerControlledLifetimeManager());
        }

        public NonconfigData GetNonconfigData()
        {
            var persistentData = new NonconfigData();

            // A fresh data-access object is resolved per call and disposed by the using block.
            // When it is null the caller gets empty data instead of an error.
            using (var database = this._container.Resolve<IPersistedDataAccess>())
            {
                if (database != null)
                {
                    this.GetIolsInfo(persistentData, database);
                    this.GetVisaInfo(persistentData, database);
                    this.GetTulipParamInfo(persistentData, database);
                }
            }

            return persistentData;
        }

        public void SaveNonconfigData(NonconfigData elements)
        {
            // The same per-call resolve and dispose applies here; when the data access is null,
            // nothing is saved and no error is raised.
            using (var database = this._container.Resolve<IPersistedDataAccess>())
            {
                if (database != null)
                {
                    // add all IOLs info
                    var iolsKeys = elements.AllIolsInfoKeys();
                    foreach (var entry in iolsKeys)
                    {
                        this.SaveIolsInfo(entry, elements.GetIolsInfo(entry), database);
                    }

                    // add all Visa info
                    var visaKeys = elements.AllVisaInfoKeys();
                    foreach (var entry in visaKeys)
                    {
                        this.SaveVisaInfo(entry, elements.GetVisaInfo(entry), database);
                    }

                    // add all tulip params info
                    var paramKeys = elements.AllTulipParamKeys();
                    foreach (var entry in paramKeys)
                    {
                        this.SaveTulipParamInfo(entry, elements.GetTulipParam(entry), database);
                    }
                }
            }
        }

        private void GetIolsInfo(NonconfigData persistentData, IPersistedDataAccess database)
        {
            // Each name/value pair from the store is copied into the data in the order the store
            // returns it.
            List<NameValueElement> list = database.GetIolsInfo();
            foreach (var nameValuePair in list)
            {
                persistentData.AddIolsInfo(nameValuePair.Name, nameValuePair.Value);
            }
        }

        private void SaveIolsInfo(string name, string value, IPersistedDataAccess database)
        {
            NameValueElement element = new NameValueElement(name, value);
            database.SaveOrUpdateIolsInfo(element);
        }

        private void DeleteIolsInfo(string name, IPersistedDataAccess database)
        {
            // The delete request carries the name with an empty value.
            NameValueElement element = new NameValueElement(name, string.Empty);
            database.DeleteIolsInfo(element);
        }

        private void GetVisaInfo(NonconfigData persistentData, IPersistedDataAccess database)
        {
            List<NameValueElement> list = database.GetVisaInfo();
            foreach (var nameValuePair in list)
            {
                persistentData.AddVisaInfo(nameValuePair.Name, nameValuePair.Value);
            }
        }

        private void SaveVisaInfo(string name, string value, IPersistedDataAccess database)
        {
            NameValueElement element = new NameValueElement(name, value);
            database.SaveOrUpdateVisaInfo(element);
        }

        private void DeleteVisaInfo(string name, IPersistedDataAccess database)
        {
            NameValueElement element = new NameValueElement(name, string.Empty);
            database.DeleteVisaInfo(element);
        }

        private void GetTulipParamInfo(NonconfigData persistentData, IPersistedDataAccess database)
        {
            List<NameValueElement> list = database.GetTulipParamInfo();
            foreach (var nameValuePair in list)
            {
                persistentData.AddTulipParam(nameValuePair.Name, nameValuePair.Value);
            }
        }

        private void SaveTulipParamInfo(string name, string value, IPersistedDataAccess database)
        {
            NameValueElement element = new NameValueElement(name, value);
            database.SaveOrUpdateTulipParamInfo(element);
        }

        private void DeleteTulipParamInfo(string name, IPersistedDataAccess database)
        {
            NameValueElement element = new NameValueElement(name, string.Empty);
            database.DeleteTulipParamInfo(element);
        }
    }
}

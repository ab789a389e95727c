// Stand-in for the IVI Configuration Server's COM interop (Ivi.ConfigServer.Interop): reads the configuration store's XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Ivi.ConfigServer.Interop
{
    /// <summary>A software module (driver) registered in the configuration store.</summary>
    public interface IIviSoftwareModule2
    {
        string Description { get; }
        string ProgID { get; }
        string ModulePath32 { get; }
        string ModulePath64 { get; }
        string SupportedInstrumentModels { get; }
    }

    /// <summary>The IVI configuration store.</summary>
    public interface IviConfigStore
    {
        /// <summary>The store file in use: the IVI_CONFIG_STORE setting, else the standard file (it need not exist yet).</summary>
        string MasterLocation { get; }

        /// <summary>Loads the store's contents from an XML file.</summary>
        void Deserialize(string location);

        IEnumerable<IIviSoftwareModule2> SoftwareModules { get; }
    }

    public class IviConfigStoreClass : IviConfigStore
    {
        public const string StoreSetting = "IVI_CONFIG_STORE";

        private readonly List<IIviSoftwareModule2> _modules = new List<IIviSoftwareModule2>();

        public string MasterLocation
        {
            get
            {
                string location = Environment.GetEnvironmentVariable(StoreSetting);
                if (string.IsNullOrEmpty(location))
                {
                    location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            "IVI Foundation", "IVI", "IviConfigurationStore.xml");
                }
                return location;
            }
        }

        public IEnumerable<IIviSoftwareModule2> SoftwareModules
        {
            get { return _modules; }
        }

        /// <summary>Loads the store's contents from an XML file; a store file not written yet holds no module.</summary>
        public void Deserialize(string location)
        {
            _modules.Clear();
            if (!File.Exists(location))
            {
                return;
            }
            XmlDocument document = new XmlDocument();
            document.Load(location);
            foreach (XmlElement module in document.GetElementsByTagName("IviSoftwareModule"))
            {
                _modules.Add(new SoftwareModule(module));
            }
        }

        private class SoftwareModule : IIviSoftwareModule2
        {
            private readonly XmlElement _element;

            public SoftwareModule(XmlElement element)
            {
                _element = element;
            }

            public string Description { get { return Child("Description"); } }
            public string ProgID { get { return Child("ProgID"); } }
            public string ModulePath32 { get { return Child("ModulePath32"); } }
            public string ModulePath64 { get { return Child("ModulePath64"); } }
            public string SupportedInstrumentModels { get { return Child("SupportedInstrumentModels"); } }

            private string Child(string name)
            {
                XmlNode node = _element[name];
                return node == null ? string.Empty : node.InnerText.Trim();
            }
        }
    }
}

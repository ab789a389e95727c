// Stand-in for the IVI Foundation's VISA conflict manager (Ivi.Visa.ConflictManager, not served): the conflict table kept in an XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Ivi.Visa.ConflictManager
{
    public enum ApiType
    {
        CApi,
        DotNetApi
    }

    /// <summary>Whether a VISA implementation serves an interface.</summary>
    public enum HandlerType
    {
        Disabled = 0,
        Enabled = 1
    }

    public enum FlushBehavior
    {
        Overwrite
    }

    /// <summary>An installed VISA implementation.</summary>
    public class VisaImplementation
    {
        public VisaImplementation(string friendlyName, ApiType apiType, bool enabled)
        {
            FriendlyName = friendlyName;
            ApiType = apiType;
            Enabled = enabled;
        }

        public string FriendlyName { get; private set; }

        public ApiType ApiType { get; private set; }

        public bool Enabled { get; private set; }
    }

    /// <summary>A VISA resource kind: interface type (VI_INTF_*), board number and resource class.</summary>
    public class HardwareInterface
    {
        public HardwareInterface(int type, short number, string suffix)
        {
            Type = type;
            Number = number;
            Suffix = suffix;
        }

        public int Type { get; private set; }

        public short Number { get; private set; }

        public string Suffix { get; private set; }
    }

    /// <summary>
    /// The conflict table: which VISA implementation serves which resources, and the preferred one per API. It is
    /// loaded from <see cref="TableFile"/> when created and written back by <see cref="FlushConflictFile"/>.
    /// </summary>
    public class ConflictManager
    {
        private readonly List<VisaImplementation> _installed = new List<VisaImplementation>();
        private readonly Dictionary<ApiType, VisaImplementation> _preferred = new Dictionary<ApiType, VisaImplementation>();
        private readonly List<Tuple<HardwareInterface, VisaImplementation, HandlerType>> _handlers = new List<Tuple<HardwareInterface, VisaImplementation, HandlerType>>();

        /// <summary>The table's file; the installed implementations are listed in it too.</summary>
        public static string TableFile { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IVI Foundation", "VISA", "ConflictTable.xml");

        public ConflictManager()
        {
            if (!File.Exists(TableFile))
            {
                return;
            }
            XElement root = XElement.Load(TableFile);
            foreach (XElement visa in root.Elements("Visa"))
            {
                _installed.Add(new VisaImplementation((string)visa.Attribute("Name"),
                    (ApiType)Enum.Parse(typeof(ApiType), (string)visa.Attribute("Api")), (bool?)visa.Attribute("Enabled") ?? true));
            }
            foreach (XElement preferred in root.Elements("Preferred"))
            {
                var visa = Find((string)preferred.Attribute("Name"), (string)preferred.Attribute("Api"));
                if (visa != null)
                {
                    _preferred[visa.ApiType] = visa;
                }
            }
            foreach (XElement handler in root.Elements("Handler"))
            {
                var visa = Find((string)handler.Attribute("Visa"), (string)handler.Attribute("Api"));
                if (visa != null)
                {
                    var hw = new HardwareInterface((int)handler.Attribute("Type"), (short)(int)handler.Attribute("Number"), (string)handler.Attribute("Suffix"));
                    _handlers.Add(Tuple.Create(hw, visa, (HandlerType)(int)handler.Attribute("Handler")));
                }
            }
        }

        public List<VisaImplementation> GetInstalledVisas(ApiType apiType)
        {
            return _installed.Where(v => v.ApiType == apiType).ToList();
        }

        /// <summary>The preferred implementation of an API, or null.</summary>
        public VisaImplementation GetPreferredVisa(ApiType apiType)
        {
            VisaImplementation visa;
            return _preferred.TryGetValue(apiType, out visa) ? visa : null;
        }

        public List<Tuple<HardwareInterface, VisaImplementation, HandlerType>> GetHandlers()
        {
            return _handlers.ToList();
        }

        /// <summary>Removes every handler and preference; the installed implementations stay.</summary>
        public void ClearTable()
        {
            _preferred.Clear();
            _handlers.Clear();
        }

        public void SetPreferredVisa(VisaImplementation visa)
        {
            _preferred[visa.ApiType] = visa;
        }

        public void CreateHandler(HardwareInterface hardwareInterface, VisaImplementation visa, HandlerType handlerType)
        {
            _handlers.Add(Tuple.Create(hardwareInterface, visa, handlerType));
        }

        public void FlushConflictFile(FlushBehavior behavior)
        {
            var root = new XElement("ConflictTable",
                _installed.Select(v => new XElement("Visa", new XAttribute("Name", v.FriendlyName), new XAttribute("Api", v.ApiType), new XAttribute("Enabled", v.Enabled))),
                _preferred.Values.Select(v => new XElement("Preferred", new XAttribute("Name", v.FriendlyName), new XAttribute("Api", v.ApiType))),
                _handlers.Select(h => new XElement("Handler", new XAttribute("Type", h.Item1.Type), new XAttribute("Number", h.Item1.Number),
                    new XAttribute("Suffix", h.Item1.Suffix), new XAttribute("Visa", h.Item2.FriendlyName), new XAttribute("Api", h.Item2.ApiType),
                    new XAttribute("Handler", (int)h.Item3))));
            Directory.CreateDirectory(Path.GetDirectoryName(TableFile));
            root.Save(TableFile);
        }

        private VisaImplementation Find(string name, string api)
        {
            return _installed.FirstOrDefault(v => v.FriendlyName == name && v.ApiType.ToString() == api);
        }
    }
}

/*
 * Presents the IVI conflict table held by a ConflictManager. The properties query the installed
 * VISA implementations per API type on every call, with nothing cached. ReadConflictTableFromDisk
 * folds the table's handler tuples into one record per interface name, kept in separate lists for
 * servant and other resources. VCMUtility converts between interface names and their VI_INTF_*
 * numbers, and it supplies the names those records use.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Ivi.Visa.ConflictManager;

namespace Agilent.ACE2.Shared.BusinessLogic.VisaConflictManager
{
    /// <summary>
    /// The suite's view of the IVI conflict table: the installed and enabled VISA implementations, the preferred ones,
    /// and the table as one record per interface ("GPIB0", ...) with the handler state of each implementation.
    /// </summary>
    public class KtVisaCM
    {
        private readonly ConflictManager _table = new ConflictManager();

        public KtVisaCM()
        {
            // The log lives in the temp folder and is moved to ".old" past 500000 bytes. It is
            // flushed after each line, and the file is opened here, so an unopenable file makes
            // construction throw.
            CfLog = IoLogToFile.CreateInstance(Path.Combine(Path.GetTempPath(), "VisaConflictManager.log"), "VISA conflict manager", 500000, true);
        }

        public IoLogToFile CfLog { get; private set; }

        public VisaImplementation PreferredVisaC
        {
            get { return _table.GetPreferredVisa(ApiType.CApi); }
        }

        public VisaImplementation PreferredVisaNet
        {
            get { return _table.GetPreferredVisa(ApiType.DotNetApi); }
        }

        public List<VisaImplementation> VisaCList
        {
            get { return _table.GetInstalledVisas(ApiType.CApi); }
        }

        public List<VisaImplementation> EnabledVisaCList
        {
            // Each call re-reads the installed list and returns a new filtered list.
            get { return VisaCList.Where(v => v.Enabled).ToList(); }
        }

        public List<VisaImplementation> VisaNETList
        {
            get { return _table.GetInstalledVisas(ApiType.DotNetApi); }
        }

        public List<VisaImplementation> EnabledVisaNetList
        {
            get { return VisaNETList.Where(v => v.Enabled).ToList(); }
        }

        public VisaImplementation GetVisaUsingFriendlyName(string friendlyName, ApiType apiType)
        {
            // This is an exact, case-sensitive match on the friendly name, and it returns null
            // when nothing matches.
            return _table.GetInstalledVisas(apiType).FirstOrDefault(v => v.FriendlyName == friendlyName);
        }

        /// <summary>The table's interface records (servant resources left out).</summary>
        public List<ConflictResourceRecord> BuildConflictTable()
        {
            List<ConflictResourceRecord> categories, servants;
            ReadConflictTableFromDisk(out categories, out servants);
            // The servant records are read and then dropped.
            return categories;
        }

        /// <summary>The table's records per interface: those of instrument-side resources and those of servant resources.</summary>
        public void ReadConflictTableFromDisk(out List<ConflictResourceRecord> categoryList, out List<ConflictResourceRecord> servantList)
        {
            categoryList = new List<ConflictResourceRecord>();
            servantList = new List<ConflictResourceRecord>();
            foreach (var handler in _table.GetHandlers())
            {
                // Item1 is the resource, Item2 the implementation and Item3 its handler state.
                // Only the exact suffix "SERVANT" counts as a servant.
                var list = handler.Item1.Suffix == "SERVANT" ? servantList : categoryList;
                // For example, type TCPIP with number 0 gives "TCPIP0", and an unknown type gives
                // "UNKNOWN0".
                string name = VCMUtility.GetInterfaceTypeString(handler.Item1.Type) + handler.Item1.Number;
                // The linear search merges every handler of one interface into one record. The
                // same name may still appear in both lists.
                var record = list.FirstOrDefault(r => r.InterfaceName == name);
                if (record == null)
                {
                    record = new ConflictResourceRecord { InterfaceName = name };
                    list.Add(record);
                }
                var states = handler.Item2.ApiType == ApiType.CApi ? record.VisaCRecords : record.VisaNetRecords;
                // A later handler with the same friendly name and API overwrites the earlier
                // state.
                states[handler.Item2.FriendlyName] = (int)handler.Item3;
            }
        }
    }

    /// <summary>VISA interface names and their VI_INTF_* numbers.</summary>
    public static class VCMUtility
    {
        /// <summary>
        /// There is one name per type, so GetInterfaceTypeString can search the values in reverse.
        /// </summary>
        private static readonly Dictionary<string, VisaINTFType> Types = new Dictionary<string, VisaINTFType>
        {
            { "GPIB", VisaINTFType.VI_INTF_GPIB }, { "VXI", VisaINTFType.VI_INTF_VXI }, { "GPIB-VXI", VisaINTFType.VI_INTF_GPIB_VXI },
            { "ASRL", VisaINTFType.VI_INTF_ASRL }, { "PXI", VisaINTFType.VI_INTF_PXI }, { "TCPIP", VisaINTFType.VI_INTF_TCPIP },
            { "USB", VisaINTFType.VI_INTF_USB }
        };

        /// <summary>Splits "GPIB0" into "GPIB" and 0; the number is -1 if there is none.</summary>
        public static void ParseInterfaceName(string interfaceName, out StringBuilder basicName, out short number)
        {
            string name = (interfaceName ?? string.Empty).Trim();
            int digits = name.Length;
            // Steps back over trailing digits. "GPIB12" gives "GPIB" and 12; "ASRL" gives an empty
            // number, which fails TryParse and becomes -1, and so does a number too large for a
            // short.
            while (digits > 0 && char.IsDigit(name[digits - 1]))
            {
                digits--;
            }
            basicName = new StringBuilder(name.Substring(0, digits));
            if (!short.TryParse(name.Substring(digits), out number))
            {
                number = -1;
            }
        }

        /// <summary>The VI_INTF_* number of an interface name without its board number; VI_UNKNOWN if not known.</summary>
        public static int GetInterfaceTypeNumberFromString(string basicName)
        {
            VisaINTFType type;
            // Upper-casing makes the lookup case-insensitive, so "gpib-vxi" matches.
            return (int)(Types.TryGetValue(basicName.ToUpperInvariant(), out type) ? type : VisaINTFType.VI_UNKNOWN);
        }

        public static string GetInterfaceTypeString(int type)
        {
            // With no match, FirstOrDefault yields a default pair whose Key is null, which becomes
            // "UNKNOWN".
            return Types.FirstOrDefault(t => (int)t.Value == type).Key ?? "UNKNOWN";
        }
    }
}

// Stand-in for the Kingfisher library's VISA conflict-table record (Agilent.Tlo.Kf.Comm.ConflictResourceRecord).
using System.Collections.Generic;

namespace Agilent.Tlo.Kf.Comm
{
    /// <summary>One interface of the VISA conflict table: the handler state of each VISA C and VISA.NET implementation.</summary>
    public class ConflictResourceRecord
    {
        public string InterfaceName { get; set; }

        public Dictionary<string, int> VisaCRecords { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, int> VisaNetRecords { get; set; } = new Dictionary<string, int>();
    }
}

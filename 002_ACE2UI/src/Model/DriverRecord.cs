/*
 * Holds an IVI driver's ProgId, model number, path, version and description; every string starts
 * empty and Is64Bit false.
 */
using System.Text;
using ACE2_UI.Utilities;

namespace ACE2_UI.Model
{
    public class DriverRecord
    {
        public DriverRecord()
        {
            ProgId = string.Empty;
            ModelNumber = string.Empty;
            Path = string.Empty;
            Version = string.Empty;
            Description = string.Empty;
            Is64Bit = false;
        }

        public string ProgId { get; set; }
        public string ModelNumber { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public bool Is64Bit { get; set; }

        /// <summary>
        /// Rebuilt on each read. The FormatIviDriver resource is filled with 64 or 32 from Is64Bit.
        /// A ", " separator plus FormatIviVersion filled with Version is appended only when Version
        /// is non-empty.
        /// </summary>
        public string DisplayText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(SR.GetString("FormatIviDriver"), Is64Bit ? 64 : 32);
                if (!string.IsNullOrEmpty(Version))
                {
                    sb.Append(", ");
                    sb.AppendFormat(SR.GetString("FormatIviVersion"), Version);
                }
                return sb.ToString();
            }
        }
    }
}

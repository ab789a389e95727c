/*
 * Holds the six identifying strings of an installed component and gives them value equality. The
 * == operator compares all six fields, != and Equals both route through it, and GetHashCode
 * combines the same six fields so that equal instances hash alike.
 */
using System.IO;

namespace Agilent.ACE2.Shared.OtherAgents.IVI_Drivers
{
    public class SfpInfo
    {
        /// <summary>
        /// Fields start empty rather than null so that ExecutableSfpPath and GetHashCode work on a
        /// fresh instance. A property later set to null makes both of them throw.
        /// </summary>
        public SfpInfo()
        {
            ModelNumber = string.Empty;
            ProgId = string.Empty;
            Description = string.Empty;
            Path = string.Empty;
            ExecutableName = string.Empty;
            Version = string.Empty;
        }

        public string ModelNumber { get; set; }
        public string ProgId { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public string ExecutableName { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Path.Combine adds a separator only if needed, so "C:\Sfp" and "x.exe" give
        /// "C:\Sfp\x.exe". A rooted ExecutableName replaces Path entirely.
        /// </summary>
        public string ExecutableSfpPath { get { return System.IO.Path.Combine(Path, ExecutableName); } }

        public static bool operator ==(SfpInfo left, SfpInfo right)
        {
            // This first check also makes null == null true. The two checks after it keep field
            // access off a null side.
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (ReferenceEquals(left, null))
            {
                return false;
            }

            if (ReferenceEquals(right, null))
            {
                return false;
            }

            // String == is ordinal and case-sensitive, so "C:\Sfp" and "c:\sfp" compare unequal.
            return (left.ModelNumber == right.ModelNumber &&
                    left.ProgId == right.ProgId &&
                    left.Description == right.Description &&
                    left.Path == right.Path &&
                    left.ExecutableName == right.ExecutableName &&
                    left.Version == right.Version);
        }

        public static bool operator !=(SfpInfo left, SfpInfo right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            // For any non-SfpInfo argument, as yields null, so Equals returns false instead of
            // throwing.
            SfpInfo other = obj as SfpInfo;

            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return this == other;
        }

        public override int GetHashCode()
        {
            // Hashes the same fields that == compares, so instances that compare equal always get
            // equal hashes.
            return ModelNumber.GetHashCode() ^ 
                   ProgId.GetHashCode() ^ 
                   Description.GetHashCode() ^ 
                   Path.GetHashCode() ^ 
                   ExecutableName.GetHashCode() ^ 
                   Version.GetHashCode();
        }
    }
}

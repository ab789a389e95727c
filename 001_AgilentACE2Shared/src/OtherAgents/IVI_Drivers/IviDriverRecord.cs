using System;

namespace Agilent.ACE2.Shared.OtherAgents.IVI_Drivers
{
    /// <summary>
    /// Class Instrument Driver capability information
    /// </summary>
    public class IviDriverRecord
    {
        /// <summary>
        /// ModelNumber of instrument
        /// </summary>
        public string ModelNumber { get; set; }
        /// <summary>
        /// Instrument driver version
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Whole driver path (may be DLL) for loading
        /// </summary>
        public string ModulePath { get; set; }
        /// <summary>
        /// Instrument description provided by driver
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Instrument driver prog id
        /// </summary>
        public string ProgId { get; set; }
        /// <summary>
        /// Identifies whether this driver is a 64 bit driver or not.
        /// </summary>
        public bool Is64Bit { get; set; }

        /// <summary>
        /// Ctor
        /// </summary>
        public IviDriverRecord()
        {
            ModelNumber = string.Empty;
            Version = string.Empty;
            ModulePath = string.Empty;
            Description = string.Empty;
            ProgId = string.Empty;
            Is64Bit = false;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="modelNumber">instr model number</param>
        /// <param name="version">driver version</param>
        /// <param name="modulePath">full path to driver</param>
        /// <param name="description">driver description</param>
        /// <param name="progId">prog id</param>
        /// <param name="is64Bit">true if this is a 64 bit driver</param>
        public IviDriverRecord(string modelNumber, string version, string modulePath, string description, string progId, bool is64Bit)
        {
            ModelNumber = modelNumber;
            Version = version;
            ModulePath = modulePath;
            Description = description;
            ProgId = progId;
            Is64Bit = is64Bit;
        }

    }
}

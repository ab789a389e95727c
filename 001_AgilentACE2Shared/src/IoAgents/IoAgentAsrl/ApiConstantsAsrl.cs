using System.Collections.Generic;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrl
{
    /// <summary>
    /// This class has all the constants referred in the ASRL API.
    /// </summary>
    public class ApiConstantsAsrl
    {
        /// <summary>
        /// Parameter name for the agent name
        /// </summary>
        public const string AgentName = "AgentName";
        /// <summary>
        /// Parameter name for the device identifier
        /// </summary>
        public const string DeviceIdentifier = "DeviceIdentifier";
        /// <summary>
        /// Parameter name for the table containing all the device parameters
        /// </summary>
        public const string DeviceParameters = "DeviceParameters";
        /// <summary>
        /// Parameter name for the interface address
        /// </summary>
        public const string SiclIdentifier = "SiclIdentifier";
        /// <summary>
        /// Parameter name for the logical unit
        /// </summary>
        public const string LogicalUnit = "LogicalUnit";
        /// <summary>
        /// Parameter name for the timeout
        /// </summary>
        public const string Timeout = "Timeout";
        /// <summary>
        /// List of addresses that are being used in the interface
        /// </summary>
        public const string UsedAddressesOnThisInterface = "UsedAddressesOnThisInterface";
        /// <summary>
        /// Parameter name for the AutoIDN flag
        /// </summary>
        public const string AutoIdn = "AutoIDN";
        /// <summary>
        /// Parameter name for the AddressCheck flag
        /// </summary>
        public const string AddressCheck = "AddressCheck";

        public const int COM_PORTS = 256;

        public const string AsrlPortRegstryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports";
    }
}

/*
 * Key strings for a device's VXI symbolic name, logical address and bus entries in a parameter
 * map.
 */
namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire
{
    public class ApiConstantsVxiFirewire
    {
        public const string VxiSymName = "VxiSymName";
        public const string VxiLogicalAddress = "VxiLogicalAddress";
        public const string VxiBus = "VxiBus";
    }
}

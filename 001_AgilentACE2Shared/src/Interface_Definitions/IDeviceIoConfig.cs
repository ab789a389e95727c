/*
 * Reads device I/O configuration: whether the file exists, VXI-11, GPIB-PCI and localhost lists,
 * and SetAttribute, which reports success as a bool.
 */
using System.Collections.Generic;
using Agilent.ACE2.Shared.IoAgents;

namespace Agilent.ACE2.Shared.Interface_Definitions
{
    public interface IDeviceIoConfig
    {
        bool ConfigFileExists { get; }
        bool SuppressVersionUpdateChecks { get; }
        string GetVxi11DriverName();

        List<ModelInterface> GetVxi11Interfaces();
        List<ModelInterface> GetGpibPciInterfaces();
        List<ModelDevice> GetLocalhostDevices();

        bool SetAttribute(string visaName, string attributeName, string value);
    }
}

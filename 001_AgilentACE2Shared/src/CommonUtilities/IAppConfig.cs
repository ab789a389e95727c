namespace Agilent.ACE2.CommonUtilities
{
    /// <summary>
    /// The server's settings: where its stores and files are, the intervals of the agents' timed discovery and the
    /// registry keys the agents watch.
    /// </summary>
    public interface IAppConfig
    {
        /// <summary>The SQLite configuration store (file path).</summary>
        string DataStorePath { get; }

        /// <summary>The local instrument-information database (file path).</summary>
        string InstrumentInformationPath { get; }

        /// <summary>Where newer instrument information is published (URL).</summary>
        string InstrumentInformationUrl { get; }

        /// <summary>The folder of the PXI configuration (configuration.ini).</summary>
        string PxiConfigBranch { get; }

        /// <summary>The folder of the PXI chassis files that chassis deletion edits.</summary>
        string ChassisDeletePath { get; }

        /// <summary>The folder and the name of the chassis renumbering file.</summary>
        string ChassisRenumberPath { get; }

        string ChassisRenumberFile { get; }

        int TimedDiscoveryAsrlMs { get; }

        int TimedDiscoveryGpibNi488Ms { get; }

        int TimedDiscoveryGpibPciMs { get; }

        int TimedDiscoveryGpibUsbMs { get; }

        int TimedDiscoveryTcpipVxi11Ms { get; }

        int TimedDiscoveryVxiFirewireMs { get; }

        /// <summary>Registry keys whose changes make the GPIB-USB, USB and VXI FireWire agents look again.</summary>
        string GpibUsbRegistryPath { get; }

        string UsbRegistryPath { get; }

        string VxiFirewireRegistryPath { get; }

        /// <summary>Defaults of new LAN interfaces.</summary>
        bool AutoDiscoverDevicesTcpip { get; }

        bool AutoPollForDevicesTcpip { get; }
    }
}

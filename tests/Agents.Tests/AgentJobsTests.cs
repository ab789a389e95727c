/*
 * Drives the server end to end, one job of the interface agents per test. Each test creates a
 * ServerRun in a using block and prepares its environment variables, settings, registry keys or
 * files before calling Start. It then reads the result back through Call, Devices and Device,
 * polling with WaitFor wherever discovery runs in the background. Tests that need an instrument
 * start a simulator process first and stop it in a finally block, so the process never outlives a
 * failed assertion. Being in the "Server" collection, these tests never run in parallel with the
 * other tests of that collection. The helpers at the end turn the server's replies into lists and
 * maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agilent.Tlo.Kf.Comm;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Agents.Tests
{
    /// <summary>Each job of the interface agents, from the discovery server's start, on input the test makes.</summary>
    [Collection("Server")]
    public class AgentJobsTests
    {
        /// <summary>
        /// Registry key whose "COMn:" values hold each serial port's settings string, which the
        /// serial agent reads for its ASRL interfaces.
        /// </summary>
        const string Ports = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports";
        /// <summary>
        /// Root key of the IO libraries' registry settings: the USB and GPIB-USB device keys and
        /// the BaseDir value are seeded beneath it.
        /// </summary>
        const string Iols = @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion";

        [Fact]
        public void LanInstrumentIsFoundAndIdentifiedAndFailsOnTheVerifyAfterItStops()
        {
            using (var server = new ServerRun())
            {
                int scpiPort = FreeTcpPort();
                // The instrument is given the server's own port-mapper port, taken from
                // server.Environment, so the server's VXI-11 discovery reaches it. "--lxi" gives
                // it the information page that both the identification and the later verify read.
                Process instrument = StartInstrument(scpiPort, "--portmap", server.Environment["ACE_PORTMAP_PORT"], "--lxi");
                try
                {
                    // Written before Start, like every setting and seed in these tests. The value
                    // 1000 shortens the timed VXI-11 discovery, so the poll that misses the killed
                    // instrument comes soon after the kill.
                    server.Settings["TimedDiscoveryTcpipVxi11Ms"] = "1000";
                    server.Start();

                    // Found by its port mapper's answer, identified from its LXI page (its reverse name is localhost).
                    ArgMap found = server.WaitFor(() => server.Devices().FirstOrDefault(d => d.GetString("AgentName", "") == "IoAgentTcpip"),
                        d => d != null && d.GetString("DisplayState", "") == "Verified", "the VXI-11 instrument is found and verified");
                    // The expected VXI-11 address carries the host name and the inst0 device name,
                    // not scpiPort.
                    Assert.Equal("TCPIP0::localhost::inst0::INSTR", found.GetString("VisaAddress"));
                    Assert.Equal("VISA-STANDIN", found.GetString("Manufacturer"));
                    Assert.Equal("INSTRUMENT-SIMULATOR", found.GetString("Model"));

                    // Subscribed before the kill, so the Removed notification cannot come before
                    // the queue exists and be missed.
                    ConcurrentQueue<ArgMap> changes = server.Subscribe("AceApi_InstrumentChanges");
                    // WaitForExit after Kill makes sure the process, and with it its port mapper
                    // and LXI page, is gone before the test waits for the removal.
                    instrument.Kill();
                    instrument.WaitForExit();
                    // The next VXI-11 poll misses it and asks for a verify, which fails (its LXI page is gone); the model
                    // takes a discovered (not manually added) instrument that fails out, and says so.
                    string id = found.GetString("PersistentId");
                    // Every notification queued since the subscription is flattened into one list
                    // of device changes, so the Removed entry is found whichever notification
                    // carries it. A notification without DeviceChanges adds nothing, through the
                    // empty default list.
                    server.WaitFor(() => changes.SelectMany(c => c.GetArgList("DeviceChanges", new ArgList()).Cast<ArgMap>()).ToList(),
                        c => c.Any(d => d.GetString("PersistentId", "") == id && d.GetString("Action", "") == "Removed"),
                        "the stopped instrument fails its next verify and is removed");
                    // After the removal the device must be gone from the model's list too.
                    Assert.Null(server.Devices().FirstOrDefault(d => d.GetString("PersistentId", "") == id));
                    // The log must carry the verify's failure reason, which shows that the removal
                    // came from a failed verify.
                    Assert.Contains("Verify Failed: The LXI information page could not be opened.", File.ReadAllText(Path.Combine(server.Folder, "AceServer.log")));
                }
                finally
                {
                    // Runs even when an assertion fails; here the process may already have exited
                    // from the Kill above.
                    Stop(instrument);
                }
            }
        }

        [Fact]
        public void LanInstrumentAnnouncedByMdnsAppearsWithItsIdentity()
        {
            using (var server = new ServerRun())
            {
                int scpiPort = FreeTcpPort();
                // The instrument announces itself over mDNS on the port the server watches, taken
                // from server.Environment, and also serves its LXI page.
                Process instrument = StartInstrument(scpiPort, "--lxi", "--mdns", server.Environment["ACE_MDNS_PORT"]);
                try
                {
                    server.Start();

                    // Its _scpi-raw._tcp service, with the identity its TXT record gives.
                    ArgMap found = server.WaitFor(() => server.Device("TCPIP0::localhost::" + scpiPort + "::SOCKET"),
                        d => d != null && d.GetString("DisplayState", "") == "Verified", "the mDNS-announced socket service appears");
                    Assert.Equal("VISA-STANDIN", found.GetString("Manufacturer"));
                    Assert.Equal("INSTRUMENT-SIMULATOR", found.GetString("Model"));
                }
                finally
                {
                    Stop(instrument);
                }
            }
        }

        [Fact]
        public void SerialPortsBecomeAsrlInterfacesWithTheirBaudSettings()
        {
            using (var server = new ServerRun())
            {
                // Serial ports 1 to 3 exist for the serial agent; each one has a matching "COMn:"
                // value below.
                server.Environment["ACE_SERIAL_PORTS"] = "1,2,3";
                // COM2 gives baud 19200, parity e, 7 data bits and 2 stop bits. COM3 holds only
                // baud and parity, so the test checks that a short settings string is still read.
                server.SeedRegistry(Ports, Value("COM1:", "9600,n,8,1"), Value("COM2:", "19200,e,7,2"), Value("COM3:", "9600,n"));
                server.Start();

                // Only the ASRL ids are compared, and they are sorted, so other agents' interfaces
                // and the order of the reply do not matter.
                Assert.Equal(new[] { "ASRL1", "ASRL2", "ASRL3" }, InterfaceIds(server).Where(id => id.StartsWith("ASRL")).OrderBy(id => id));
                Assert.Equal("9600", AddParameters(server, "IoAgentAsrl", "ASRL3").GetString("BaudRate"));     // a short COM3: setting still answers
                // The "e" in COM2's setting is expected back as Parity EVEN, and 19200 as
                // BaudRate.
                ArgMap com2 = AddParameters(server, "IoAgentAsrl", "ASRL2");
                Assert.Equal("19200", com2.GetString("BaudRate"));
                Assert.Equal("EVEN", com2.GetString("Parity"));
                Assert.Equal("9600", AddParameters(server, "IoAgentAsrl", "ASRL1").GetString("BaudRate"));
            }
        }

        [Fact]
        public void UsbInstrumentsFromTheRegistryAppearAndARemovedOneIsDeleted()
        {
            using (var server = new ServerRun())
            {
                int scpiPort = FreeTcpPort();
                Process instrument = StartInstrument(scpiPort);     // answers *IDN? for both USB instruments
                try
                {
                    // usb1 and usb2 differ in product id and serial number; both are mapped below
                    // to the same simulator port.
                    string usb1 = "USB0::0x0957::0x1234::MY001::0::INSTR", usb2 = "USB0::0x0957::0x5678::MY002::0::INSTR";
                    // Each entry is "address=port", and the entries are joined by ';'.
                    server.Environment["VISA_SIM_RESOURCES"] = usb1 + "=" + scpiPort + ";" + usb2 + "=" + scpiPort;
                    // The decimal registry values match the hex ids in the addresses: 2391 is
                    // 0x0957 and 4660 is 0x1234 for dev1, and 22136 is 0x5678 for dev2. The serial
                    // numbers MY001 and MY002 match as well.
                    server.SeedRegistry(Iols + @"\UsbDevicePnPInfo\dev1", Value("VendorID", "2391"), Value("ProductID", "4660"), Value("SerialNumber", "MY001"));
                    server.SeedRegistry(Iols + @"\UsbDevicePnPInfo\dev2", Value("VendorID", "2391"), Value("ProductID", "22136"), Value("SerialNumber", "MY002"));
                    server.Start();

                    // Both addresses must appear in the same poll; HasAddress compares them
                    // ignoring case.
                    server.WaitFor(() => server.Devices(), d => HasAddress(d, usb1) && HasAddress(d, usb2), "both USB instruments appear");
                    Assert.Equal("INSTRUMENT-SIMULATOR", server.Device(usb1).GetString("Model"));     // identified by *IDN?

                    // Removing dev2's key while the server runs must make its device go, while
                    // usb1's device stays.
                    server.RemoveRegistryKey(Iols + @"\UsbDevicePnPInfo\dev2");
                    server.WaitFor(() => server.Devices(), d => HasAddress(d, usb1) && !HasAddress(d, usb2), "the removed USB instrument is deleted");
                }
                finally
                {
                    Stop(instrument);
                }
            }
        }

        [Fact]
        public void AGpibUsbAdapterFromTheRegistryBecomesAnInterface()
        {
            using (var server = new ServerRun())
            {
                // The adapter's ids are given here as integers, while the USB test writes its ids
                // as decimal strings.
                server.SeedRegistry(Iols + @"\GpibUsbPnpInfo\adapter1", Value("VendorID", 0x0957), Value("ProductID", 0x0718), Value("SerialNumber", "GU001"));
                server.Start();

                server.WaitFor(() => InterfaceIds(server), ids => ids.Contains("GPIB0"), "the adapter's GPIB interface is configured");
                Assert.Contains(InterfaceIds(server), id => id == "GPIB0");    // and stays after discovery verified it
            }
        }

        [Fact]
        public void PxiChassisAndModulesFromTheIniFileAppear()
        {
            using (var server = new ServerRun())
            {
                // The PXI configuration file is written into the server's windir folder. It
                // describes one chassis with slots 1 to 3, and one device on bus 5, device 0,
                // function 0, in chassis 1, slot 2.
                File.WriteAllLines(Path.Combine(server.Environment["windir"], "agPXICfg.ini"), new[]
                {
                    "[Version]", "ChassisCount=1",
                    "[Chassis1]", "chassisNumber=1", "chassisType=1", "modelString=M9019A", "vendorString=Keysight Technologies",
                    "serialNumber=CH001", "slotList=1,2,3",
                    "[PxiDevice0]", "busNumber=5", "devNumber=0", "funcNumber=0", "intfNumber=0", "chassisNumber=1", "slotNumber=2",
                    "manufName=Keysight Technologies", "modelName=M9021A",
                });
                server.Start();

                // Assert.Single fails unless the configuration snapshot lists exactly one chassis
                // change.
                ArgMap chassis = Assert.Single(server.Call("ACE-ConfigurationSnapshot").GetArgList("ChassisChanges", new ArgList()).Cast<ArgMap>());
                Assert.Equal("M9019A", chassis.GetString("Model"));
                Assert.Equal(1, chassis.GetInt("ChassisNumber", 0));
                // One module can be listed under more than one address, so all devices of that
                // model are gathered.
                List<ArgMap> module = server.Devices().Where(d => d.GetString("Model", "") == "M9021A").ToList();
                Assert.NotEmpty(module);
                Assert.All(module, m => Assert.Equal(2, m.GetInt("SlotNumber", 0)));
                // The bus-based address comes from busNumber 5, devNumber 0 and funcNumber 0.
                Assert.Contains(module, m => m.GetString("VisaAddress") == "PXI5::0::0::INSTR");
                // The chassis-based address comes from chassisNumber 1, slotNumber 2 and
                // funcNumber 0.
                Assert.Contains(module, m => m.GetString("VisaAddress") == "PXI0::CHASSIS1::SLOT2::FUNC0::INSTR");
            }
        }

        [Fact]
        public void BoardsFromTheInterfaceConfigurationStandInsBecomeInterfaces()
        {
            using (var server = new ServerRun())
            {
                // These two variables give the Ni488 GPIB agent and the VXI-Firewire agent the
                // boards that the asserts below expect as GPIB0 and VXI0.
                server.Environment["ACE_GPIB_NI488_BOARDS"] = "0,3,0,1";
                server.Environment["ACE_VXI_FIREWIRE_BOARDS"] = "0,0x1234,0x60";
                server.Environment["MONO_IOMAP"] = "all";       // the VXI-11 server agent looks for <BaseDir>\drivers\...
                string installDir = Path.Combine(server.Folder, "iols");
                Directory.CreateDirectory(Path.Combine(installDir, "drivers"));
                // The driver file is empty, so only its presence under BaseDir's drivers folder
                // counts.
                File.WriteAllText(Path.Combine(installDir, "drivers", "AgilentLan488Server32.dll"), string.Empty);
                server.SeedRegistry(Iols, Value("BaseDir", installDir));
                server.SeedRegistry(Iols + @"\PARAMS");       // the drivers' parameter lists, which an installation holds
                server.Start();

                // Each editable entry becomes "AgentName: DeviceIdentifier", such as
                // "IoAgentGpibNi488: 488.2 GPIB interface GPIB0", so each assert checks the agent
                // and the interface together.
                List<string> editable = server.Call("Ace-GetManuallyEditableDevices").GetArgList("ManuallyEditableDevices").Cast<ArgMap>()
                    .Select(e => e.GetString("AgentName") + ": " + e.GetString("DeviceIdentifier")).ToList();
                Assert.Contains("IoAgentGpibNi488: 488.2 GPIB interface GPIB0", editable);
                Assert.Contains("IoAgentVxiFirewire: VXI-Firewire interface VXI0", editable);
                // The local VXI-11 (LAN/GPIB) server's interfaces: its inst0 and gpib0 as LAN gateways.
                Assert.Contains("inst0", server.Call("Ace-GetUsedInterfaceids").GetArgList("SiclInterfaceIds").Cast<string>());
            }
        }

        [Fact]
        public void AGpibPciCardFromItsStandInBecomesAnInterface()
        {
            using (var server = new ServerRun())
            {
                // The GPIB PCI agent gets its card list from this variable. The test checks only
                // that some GPIB interface results, not its number.
                server.Environment["ACE_GPIB_PCI_BOARDS"] = "0x15bc,0x1101,0,4242";
                server.Start();

                Assert.Contains(InterfaceIds(server), id => id.StartsWith("GPIB"));
            }
        }

        [Fact]
        public void WithoutHardwareNoAgentConfiguresAnInterfaceAndNoneFails()
        {
            using (var server = new ServerRun())
            {
                server.Start();

                // Only the interfaces every machine has (LAN, the LAN server, USB, PXI, the custom agents'); the remote
                // (over-LAN) agents add theirs by hand only.
                Assert.Empty(InterfaceIds(server).Where(id => id.StartsWith("GPIB") || id.StartsWith("ASRL") || id.StartsWith("VXI")));
                // With no hardware seeded, no device at all may be listed.
                Assert.Empty(server.Devices());
                // (the instrument-information agent has no database here: its errors are not the interface agents')
                Assert.Empty(File.ReadAllLines(Path.Combine(server.Folder, "AceServer.log")).Where(l => l.Contains("] ERROR ") && !l.Contains("InstrumentInfo")));
            }
        }

        [Fact]
        public void TheExampleCustomAgentLoadsAndItsDevicesComeAndGo()
        {
            // The plug-in is copied into CustomIoAgents beside the server; its devices are the lines of a file beside it.
            string devices = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomIoAgents", "ExampleCustomIoAgent.devices");
            // Written before the server starts, so the device is there when the plug-in loads;
            // each line is "address,manufacturer,model". The file lies beside the test binaries,
            // not in the server's folder, so the finally block has to delete it.
            File.WriteAllLines(devices, new[] { "EXAMPLE0::1::INSTR,Example Co,EX-100" });
            try
            {
                using (var server = new ServerRun())
                {
                    server.Start();
                    // Polls until a device with that address exists.
                    ArgMap device = server.WaitFor(() => server.Device("EXAMPLE0::1::INSTR"), d => d != null, "the custom agent's device appears");
                    Assert.Equal("EX-100", device.GetString("Model"));
                    Assert.Equal("ExampleCustomIoAgent", device.GetString("AgentName"));

                    // Its own background process reports the file's changes (the file is replaced whole, as the plug-in writes it).
                    File.WriteAllLines(devices + ".new", new[] { "EXAMPLE0::2::INSTR,Example Co,EX-200" });
                    // File.Replace puts the new file in place of the old one in one step, with no
                    // backup file (null), so the list is never seen half-written.
                    File.Replace(devices + ".new", devices, null);
                    // The new device must be present and the old one gone in the same poll.
                    server.WaitFor(() => server.Devices(), d => HasAddress(d, "EXAMPLE0::2::INSTR") && !HasAddress(d, "EXAMPLE0::1::INSTR"),
                        "the added device appears and the removed one goes");
                }
            }
            finally
            {
                // Deleted even when the test fails; otherwise the file would feed the next server
                // started beside the test binaries.
                File.Delete(devices);
            }
        }

        [Fact]
        public void InstalledIviDriversAreListedByRequestIviDriversUpdate()
        {
            using (var server = new ServerRun())
            {
                // The IVI configuration store, at the path the server's environment names, lists
                // one driver module that supports EX-100 and EX-200.
                File.WriteAllText(server.Environment["IVI_CONFIG_STORE"],
                    "<IviConfigStore><SoftwareModules><IviSoftwareModule><Name>AgExample</Name><Description>Example scope driver</Description>"
                    + "<ProgID>agexample.agexample</ProgID><ModulePath32>AgExample.dll</ModulePath32><ModulePath64>AgExample_64.dll</ModulePath64>"
                    + "<SupportedInstrumentModels>EX-100,EX-200</SupportedInstrumentModels></IviSoftwareModule></SoftwareModules></IviConfigStore>");
                // IviStandardRootDir points into the server's own folder.
                server.SeedRegistry(@"SOFTWARE\IVI", Value("IviStandardRootDir", Path.Combine(server.Folder, "IVI")));
                // (Mono's registry keeps key names in lower case, and the driver's key name is its ProgID, compared as is)
                server.SeedRegistry(@"SOFTWARE\IVI\Agilent\agexample\CurrentVersion\SFP\AgExampleSfp.exe",
                    Value("Description", "Example soft front panel"), Value("InstallDir", @"C:\SFP"), Value("Version", "1.2"));
                server.Start();

                ArgMap reply = server.Call("Ace-RequestIviDriversUpdate");
                List<ArgMap> drivers = reply.GetArgList("IviDrivers").Cast<ArgMap>().ToList();
                // Each supported model is expected twice, four entries in all; they are sorted, so
                // the reply's order does not matter.
                Assert.Equal(new[] { "EX-100", "EX-100", "EX-200", "EX-200" }, drivers.Select(d => d.GetString("Model")).OrderBy(m => m));
                // Every entry must carry the ProgId value "agexample".
                Assert.All(drivers, d => Assert.Equal("agexample", d.GetString("ProgId")));
                // The soft front panel seeded in the registry above must be reported with its
                // description against model EX-100.
                Assert.Contains(reply.GetArgList("SfpDrivers").Cast<ArgMap>(), d => d.GetString("Description") == "Example soft front panel" && d.GetString("Model") == "EX-100");
            }
        }

        /// <summary>
        /// Matches a device whose VisaAddress equals visaAddress, ignoring case. A device without
        /// the key reads as "" and matches no real address.
        /// </summary>
        static bool HasAddress(List<ArgMap> devices, string visaAddress)
        {
            return devices.Any(d => string.Equals(d.GetString("VisaAddress", ""), visaAddress, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Empty ids in the reply are dropped before the tests search the list.
        /// </summary>
        static List<string> InterfaceIds(ServerRun server)
        {
            return server.Call("Ace-GetUsedInterfaceids").GetArgList("VisaInterfaceIds").Cast<string>().Where(id => id.Length > 0).ToList();
        }

        /// <summary>The parameters the agent offers for adding an instrument on an interface (they show the interface's settings).</summary>
        static ArgMap AddParameters(ServerRun server, string agent, string interfaceName)
        {
            // Picks the agent's addable entry whose last word is interfaceName, e.g. one ending in
            // " ASRL3"; First throws when the agent offers no such entry.
            string name = server.Call("Ace-GetManuallyAddableDevices").GetArgList("ManuallyAddableDevices").Cast<ArgMap>()
                .Where(e => e.GetString("AgentName") == agent).Select(e => e.GetString("DeviceIdentifier"))
                .First(n => n.EndsWith(" " + interfaceName, StringComparison.Ordinal));
            // Asks for that entry's add parameters and returns the DeviceParameters map, whose
            // BaudRate and Parity the serial test reads.
            return server.Call("Ace-GetManualAddParameters", new ArgMap { { "AgentName", agent }, { "DeviceIdentifier", name } }).GetArgMap("DeviceParameters");
        }
    }
}

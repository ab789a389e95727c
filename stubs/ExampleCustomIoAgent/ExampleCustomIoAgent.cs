// Example custom I/O agent (a plug-in of the discovery server's CustomIoAgents folder): its devices are the lines of a text file beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.ACE2.Public;
using Agilent.ACE2.Shared.Sdi;

namespace ExampleCustomIoAgent
{
    /// <summary>
    /// The agent: its configuration is the file ExampleCustomIoAgent.devices beside the plug-in, one device per line
    /// "DeviceId,Manufacturer,Model" (e.g. "EXAMPLE0::1::INSTR,Example Co,EX-100"). A device is present while its line is.
    /// </summary>
    public class ExampleAgent : ICustomIoAgent, ICustomManuallyAdd, ICustomIoAgentDiscoveryBackgroundProcess
    {
        private readonly ExampleConfig _config = new ExampleConfig();

        public string AgentId
        {
            get { return "ExampleCustomIoAgent"; }
        }

        public ICustomConfig ConfigAccessor
        {
            get { return _config; }
        }

        public ICustomDevice CreateDevice(Dictionary<string, string> properties)
        {
            return new ExampleDevice(properties);
        }

        public void InitializeModelAccess(ICustomRestrictedModelAccess modelAccess)
        {
        }

        public bool VerifyDevice(ICustomDevice device, ref string failedReason)
        {
            bool present = device != null && _config.GetAvailableDevices().Any(d => d.DeviceId == device.DeviceId);
            failedReason = present ? string.Empty : "The device is not in the example agent's device file.";
            return present;
        }

        public List<string> GetManuallyAddableViewNames()
        {
            return new List<string> { ExampleDevice.View };
        }

        public ICustomDevice GetDefaultDevice(string viewName)
        {
            return new ExampleDevice(new Dictionary<string, string> { { ExampleDevice.IdKey, "EXAMPLE0::1::INSTR" } });
        }

        public IEnumerable<ICustomDevice> GetManuallyEditableDevices()
        {
            return _config.GetAvailableDevices();
        }

        /// <summary>Polls the device file once a second and tells the server which devices came and went.</summary>
        public void StartBackgroundProcessing(CancellationToken token, Action<ICustomDevice> addOrUpdateDevice, Action<ICustomDevice> deleteDevice)
        {
            var known = _config.GetAvailableDevices().ToDictionary(d => d.DeviceId);
            new Thread(() =>
            {
                while (!token.WaitHandle.WaitOne(1000))
                {
                    var now = _config.GetAvailableDevices().ToDictionary(d => d.DeviceId);
                    foreach (ICustomDevice device in now.Values.Where(d => !known.ContainsKey(d.DeviceId) || !known[d.DeviceId].ISameState(d)))
                    {
                        addOrUpdateDevice(device);
                    }
                    foreach (ICustomDevice device in known.Values.Where(d => !now.ContainsKey(d.DeviceId)))
                    {
                        deleteDevice(device);
                    }
                    known = now;
                }
            }) { IsBackground = true, Name = "ExampleCustomIoAgent" }.Start();
        }
    }

    public class ExampleConfig : ICustomConfig
    {
        private static string DeviceFile
        {
            get { return Path.ChangeExtension(typeof(ExampleConfig).Assembly.Location, ".devices"); }
        }

        public string Initialize()
        {
            return string.Empty;
        }

        public void Uninitialize()
        {
        }

        public IEnumerable<ICustomDevice> GetAvailableDevices()
        {
            if (!File.Exists(DeviceFile))
            {
                return new ICustomDevice[0];
            }
            return File.ReadAllLines(DeviceFile)
                .Select(line => line.Split(','))
                .Where(fields => fields.Length == 3 && fields[0].Trim().Length > 0)
                .Select(fields => (ICustomDevice)new ExampleDevice(new Dictionary<string, string>
                {
                    { ExampleDevice.IdKey, fields[0].Trim() },
                    { ExampleDevice.ManufacturerKey, fields[1].Trim() },
                    { ExampleDevice.ModelKey, fields[2].Trim() },
                }))
                .ToList();
        }

        public bool NeedSynchronization
        {
            get { return false; }
        }

        /// <summary>Removes the device's line from the file.</summary>
        public void DeleteDevice(ICustomDevice device)
        {
            Write(GetAvailableDevices().Where(d => d.DeviceId != device.DeviceId));
        }

        /// <summary>Adds the device's line to the file, or replaces the line of the same device.</summary>
        public void AddOrUpdateDevice(ICustomDevice device)
        {
            Write(GetAvailableDevices().Where(d => d.DeviceId != device.DeviceId).Concat(new[] { device }));
        }

        /// <summary>Writes the file whole under another name, then puts it in place: a reader never sees half a file.</summary>
        private static void Write(IEnumerable<ICustomDevice> devices)
        {
            lock (typeof(ExampleConfig))
            {
                string written = DeviceFile + ".new";
                File.WriteAllLines(written, devices.Select(d => string.Join(",", d.DeviceId, d.Manufacturer, d.ModelNumber)));
                if (File.Exists(DeviceFile))
                {
                    File.Replace(written, DeviceFile, null);
                }
                else
                {
                    File.Move(written, DeviceFile);
                }
            }
        }
    }

    public class ExampleDevice : ICustomDevice
    {
        internal const string IdKey = "ExampleDeviceId", ManufacturerKey = "ExampleManufacturer", ModelKey = "ExampleModel", View = "Example";

        public ExampleDevice(Dictionary<string, string> properties)
        {
            RawProperties = new Dictionary<string, string>(properties);
        }

        public string DeviceId
        {
            get { return Get(IdKey); }
        }

        public string ViewName
        {
            get { return View; }
        }

        public string Manufacturer
        {
            get { return Get(ManufacturerKey); }
        }

        public string ModelNumber
        {
            get { return Get(ModelKey); }
        }

        public string FirmwareRevision
        {
            get { return string.Empty; }
        }

        public string SoftFrontPanelPath
        {
            get { return string.Empty; }
        }

        public string SoftFrontPanelArguments
        {
            get { return string.Empty; }
        }

        public Dictionary<string, string> RawProperties { get; set; }

        public bool IsEquivalent(ICustomDevice device)
        {
            return device != null && device.DeviceId == DeviceId;
        }

        public bool ISameState(ICustomDevice device)
        {
            return IsEquivalent(device) && device.Manufacturer == Manufacturer && device.ModelNumber == ModelNumber;
        }

        public ICustomDevice MakeCopy()
        {
            return new ExampleDevice(RawProperties);
        }

        private string Get(string key)
        {
            string value;
            return RawProperties != null && RawProperties.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}

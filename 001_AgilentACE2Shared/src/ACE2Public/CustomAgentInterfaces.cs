using System.Collections.Generic;

namespace Agilent.ACE2.Public
{
    /// <summary>
    /// A custom I/O agent: a class in a DLL of the CustomIoAgents folder that the discovery server
    /// loads and runs beside its own agents.
    /// </summary>
    public interface ICustomIoAgent
    {
        /// <summary>The agent's unique name; its devices carry it as their agent name.</summary>
        string AgentId { get; }

        /// <summary>Reads and writes the agent's own device configuration.</summary>
        ICustomConfig ConfigAccessor { get; }

        /// <summary>Rebuilds a device from the properties stored for it.</summary>
        ICustomDevice CreateDevice(Dictionary<string, string> properties);

        /// <summary>Hands the agent a read-only view of the server's model.</summary>
        void InitializeModelAccess(ICustomRestrictedModelAccess modelAccess);

        /// <summary>True when the device answers; otherwise failedReason tells why not.</summary>
        bool VerifyDevice(ICustomDevice device, ref string failedReason);
    }

    /// <summary>The custom agent's configuration store.</summary>
    public interface ICustomConfig
    {
        /// <summary>Opens the store; returns an error text, or null/empty on success.</summary>
        string Initialize();

        void Uninitialize();

        IEnumerable<ICustomDevice> GetAvailableDevices();

        /// <summary>True when the store changed and the server should read it again.</summary>
        bool NeedSynchronization { get; }

        void DeleteDevice(ICustomDevice device);

        void AddOrUpdateDevice(ICustomDevice device);
    }

    /// <summary>One device of a custom agent.</summary>
    public interface ICustomDevice
    {
        string DeviceId { get; }

        /// <summary>The kind of device, as offered for manual adding.</summary>
        string ViewName { get; }

        string Manufacturer { get; }

        string ModelNumber { get; }

        string FirmwareRevision { get; }

        string SoftFrontPanelPath { get; }

        string SoftFrontPanelArguments { get; }

        /// <summary>The device's own properties, stored with it and handed back to CreateDevice.</summary>
        Dictionary<string, string> RawProperties { get; set; }

        bool IsEquivalent(ICustomDevice device);

        bool ISameState(ICustomDevice device);

        ICustomDevice MakeCopy();
    }

    /// <summary>Implemented by a custom agent whose devices a user can add and edit by hand.</summary>
    public interface ICustomManuallyAdd
    {
        List<string> GetManuallyAddableViewNames();

        ICustomDevice GetDefaultDevice(string viewName);

        IEnumerable<ICustomDevice> GetManuallyEditableDevices();
    }

    /// <summary>A read-only record of one element of the server's model.</summary>
    public interface ICustomModelDataRecord
    {
        string Key { get; }

        string AgentName { get; }

        string Manufacturer { get; }

        string ModelNumber { get; }

        string SerialNumber { get; }

        string GetString(string name);

        int GetInt(string name);

        double GetDouble(string name);

        bool GetBool(string name);

        bool Contains(string name);

        string[] GetNames();
    }

    /// <summary>What a custom agent may read of the server's model.</summary>
    public interface ICustomRestrictedModelAccess
    {
        ICustomModelDataRecord[] GetDevices();

        ICustomModelDataRecord FindDataRecordById(string id);

        ICustomModelDataRecord FindDataRecordByVisaName(string visaName);

        ICustomDevice FindCustomDeviceByDeviceId(string deviceId);

        string GetVisaAddressByAliasName(string alias);
    }
}

namespace Agilent.ACE2.Public
{
    /// <summary>A message of the SDK; only named (IFavoriteSettings.cs imports it under an alias).</summary>
    public class Message
    {
    }
}

/*
 * Maps the shared properties of interfaces and devices between model objects and configuration
 * records, in both directions. The Extract methods overlay a record onto an existing model object.
 * Strings are copied only when present and non-empty, and booleans fall back to the model's
 * current value, so defaults already on the object survive a sparse record. The Add methods write
 * every common property unconditionally, turning null strings into empty ones and booleans into
 * "True"/"False". Both the interface and the device paths go through the private element helpers
 * first, for the key, the agent name and the flags every element has.
 */
using System;

namespace Agilent.ACE2.Shared.IoAgents
{
    /// <summary>
    /// Base of the I/O agents: copies the properties every interface and device has between a model
    /// element and the name-value record the configuration stores keep. Each agent adds and reads
    /// its own properties (and AgentName, VisaIntfType) itself.
    /// </summary>
    public abstract class IoAgentBase
    {
        /// <summary>Fills an interface from the common entries of its record.</summary>
        protected static void ExtractCommonInterfacePropertiesFromNVPairs(InterfaceDataRecord raw, ModelInterface intfc)
        {
            // Element fields come first, so the persistent id and agent name are set before the
            // interface-specific entries.
            ExtractCommonElementProperties(raw, intfc);
            string visaName = raw.GetString("VisaName");
            if (!string.IsNullOrEmpty(visaName))
            {
                intfc.VisaInterfaceId = visaName;
            }
            string siclName = raw.GetString("Name");
            if (!string.IsNullOrEmpty(siclName))
            {
                intfc.SiclInterfaceId = siclName;
            }
            // Unlike VisaName, Name and Interface, LU is copied whenever the key exists, so an
            // empty stored LU replaces the model's value.
            if (raw.Properties.ContainsKey("LU"))
            {
                intfc.LogicalUnit = raw.GetString("LU");
            }
            string tulipName = raw.GetString("Interface");
            if (!string.IsNullOrEmpty(tulipName))
            {
                intfc.TulipDriverName = tulipName;
            }
            // Each GetBool passes the current value as the fallback, so a record without the entry
            // leaves the flag as it was.
            intfc.Exported = raw.GetBool("Exported", intfc.Exported);
            intfc.RemotelyShared = raw.GetBool("RemotelyShared", intfc.RemotelyShared);
            intfc.AutoDiscoverDevices = raw.GetBool("AutoDiscoverDevices", intfc.AutoDiscoverDevices);
            intfc.AutoPollForDevices = raw.GetBool("AutoPollForDevices", intfc.AutoPollForDevices);
            intfc.ExplicitUserAutoPollOverride = raw.GetBool("ExplicitUserAutoPollOverride", intfc.ExplicitUserAutoPollOverride);
        }

        /// <summary>Fills a device from the common entries of its record.</summary>
        protected static void ExtractCommonDevicePropertiesFromNVPairs(DeviceDataRecord raw, ModelDevice device)
        {
            ExtractCommonElementProperties(raw, device);
            // ParentId is a field of the record, not a name-value entry, and an empty one keeps
            // the device's existing parent.
            string parentId = raw.ParentId;
            if (!string.IsNullOrEmpty(parentId))
            {
                device.ParentId = parentId;
            }
            device.AutoIdentify = raw.GetBool("AutoIdentify", device.AutoIdentify);
            device.FavoriteConnection = raw.GetBool("FavoriteConnection", device.FavoriteConnection);
            device.AutoAddAlias = raw.GetBool("AutoAddAlias", device.AutoAddAlias);
            device.Manufacturer = raw.GetProperty("Manufacturer", device.Manufacturer);
            device.ModelNumber = raw.GetProperty("ModelNumber", device.ModelNumber);
            device.SerialNumber = raw.GetProperty("SerialNumber", device.SerialNumber);
            device.FirmwareRevision = raw.GetProperty("FirmwareRevision", device.FirmwareRevision);
        }

        /// <summary>Writes the common properties of an interface into its record.</summary>
        protected static void AddCommonInterfacePropertiesAsNVPairs(ModelInterface intfc, InterfaceDataRecord raw)
        {
            AddCommonElementProperties(intfc, raw);
            raw.AddProperty("VisaName", intfc.VisaInterfaceId ?? string.Empty);
            raw.AddProperty("Name", intfc.SiclInterfaceId ?? string.Empty);
            // LU is written as the model holds it, without the empty-string substitution the
            // neighbouring strings get.
            raw.AddProperty("LU", intfc.LogicalUnit);
            raw.AddProperty("Interface", intfc.TulipDriverName ?? string.Empty);
            raw.AddProperty("Exported", intfc.Exported.ToString());
            raw.AddProperty("RemotelyShared", intfc.RemotelyShared.ToString());
            raw.AddProperty("AutoDiscoverDevices", intfc.AutoDiscoverDevices.ToString());
            raw.AddProperty("AutoPollForDevices", intfc.AutoPollForDevices.ToString());
            raw.AddProperty("ExplicitUserAutoPollOverride", intfc.ExplicitUserAutoPollOverride.ToString());
        }

        /// <summary>Writes the common properties of a device into its record.</summary>
        protected static void AddCommonDevicePropertiesAsNVPairs(ModelDevice device, DeviceDataRecord raw)
        {
            AddCommonElementProperties(device, raw);
            // ParentId goes into the record's own field, the same one
            // ExtractCommonDevicePropertiesFromNVPairs reads; a null parent is stored as empty.
            raw.ParentId = device.ParentId ?? string.Empty;
            // VisaAddress, SiclAddress, InstrumentKey, ChassisNumber, SlotNumber, Failed and
            // FailedReason are written here, but ExtractCommonDevicePropertiesFromNVPairs reads
            // none of them back.
            raw.AddProperty("VisaAddress", device.VisaName ?? string.Empty);
            raw.AddProperty("SiclAddress", device.SiclAddress ?? string.Empty);
            raw.AddProperty("AutoIdentify", device.AutoIdentify.ToString());
            raw.AddProperty("FavoriteConnection", device.FavoriteConnection.ToString());
            raw.AddProperty("AutoAddAlias", device.AutoAddAlias.ToString());
            raw.AddProperty("Manufacturer", device.Manufacturer ?? string.Empty);
            raw.AddProperty("ModelNumber", device.ModelNumber ?? string.Empty);
            raw.AddProperty("SerialNumber", device.SerialNumber ?? string.Empty);
            raw.AddProperty("FirmwareRevision", device.FirmwareRevision ?? string.Empty);
            raw.AddProperty("InstrumentKey", device.InstrumentKey ?? string.Empty);
            raw.AddProperty("ChassisNumber", device.ChassisNumber.ToString());
            raw.AddProperty("SlotNumber", device.SlotNumber.ToString());
            raw.AddProperty("Failed", device.Failed.ToString());
            raw.AddProperty("FailedReason", device.FailedReason ?? string.Empty);
        }

        private static void ExtractCommonElementProperties(ConfigDataRecord raw, ModelElement element)
        {
            // The record key is the persistent id; an empty key leaves the element's id unchanged.
            string persistentId = raw.Key;
            if (!string.IsNullOrEmpty(persistentId))
            {
                element.PersistentId = persistentId;
            }
            string agentName = raw.AgentName;
            if (!string.IsNullOrEmpty(agentName))
            {
                element.AgentName = agentName;
            }
            // StaticallyDefined, Disabled and Hidden keep their current values when the record
            // lacks them.
            element.StaticallyDefined = raw.GetBool("StaticallyDefined", element.StaticallyDefined);
            element.Disabled = raw.GetBool("Disabled", element.Disabled);
            element.Hidden = raw.GetBool("Hidden", element.Hidden);
            element.Description = raw.GetProperty("Description", element.Description);
        }

        private static void AddCommonElementProperties(ModelElement element, ConfigDataRecord raw)
        {
            // The key is assigned even when PersistentId is null or empty, so the record always
            // carries the element's current identity.
            raw.Key = element.PersistentId;
            raw.AddProperty("StaticallyDefined", element.StaticallyDefined.ToString());
            raw.AddProperty("Disabled", element.Disabled.ToString());
            raw.AddProperty("Hidden", element.Hidden.ToString());
            raw.AddProperty("Description", element.Description ?? string.Empty);
        }
    }
}

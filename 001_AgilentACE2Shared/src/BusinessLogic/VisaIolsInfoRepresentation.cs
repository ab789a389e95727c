/*
 * Builds a nested ArgMap describing the VISA configuration held in the model. It holds one map per
 * interface under "Interfaces", one per device under "Devices", and alias names mapped to their
 * targets' VISA names under "Aliases". Each interface and device is rendered by the
 * IInterfaceAgent registered in the Unity container under that element's agent name. The agent's
 * ConfigDataRecord is flattened into an ArgMap by ConvertNameValuesToArgMap, and
 * ConvertArgMapToNameValues converts the other way.
 */
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class VisaIolsInfoRepresentation
    {
        private AceModelRestricted _model;
        private IUnityContainer _container;
        private VisaAliases _aliases;

        public VisaIolsInfoRepresentation(AceModelRestricted model, VisaAliases aliases, IUnityContainer container)
        {
            _model = model;
            _container = container;
            _aliases = aliases;
        }

        /// <summary>
        /// Create the data hierarchy
        /// </summary>
        /// <returns></returns>
        public ArgMap GetVisaIolsData()
        {
            var data = new ArgMap();

            var interfaces = CreateVisaInterfaces();

            data["Interfaces"] = interfaces;

            var devices = CreateVisaDevices();
            data["Devices"] = devices;
            var aliases = new ArgMap();
            foreach (var alias in _aliases.GetVisaAliases())
            {
                // An alias whose target id is not found in the model is left out of the result
                // rather than causing a failure.
                var item = _model.FindElementById(alias.VisaTarget);
                if (item != null)
                {
                    aliases[alias.Name] = item.VisaName;
                }
            }
            data.Add("Aliases", aliases);
            return data;
        }


        public static ArgMap ConvertNameValuesToArgMap(ConfigDataRecord rec) 
        {
            var argMap = new ArgMap();
            foreach (var key in rec.Properties.Keys)
            {
                string keyString = key.ToString();
                // Every value is read back with GetString, so the resulting map holds string
                // values keyed by the record's property names.
                argMap[keyString] = rec.GetString(keyString);
            }
            return argMap;
        }

        public static ConfigDataRecord ConvertArgMapToNameValues(ArgMap data)
        {
            // The result is a DeviceDataRecord with an empty name. Values are stored with
            // ToString, so a null value in the map throws here.
            ConfigDataRecord nameValues = new DeviceDataRecord(string.Empty);
            foreach (var key in data.Keys)
            {
                string keyString = key.ToString();
                nameValues.Properties[keyString] = data[keyString].ToString();
            }
            return nameValues;
        }

        //Iterate through all devices instruments in the model. 
        //Using the agent name defined for the device construct a device representation
        //and return a ArgList containing each device representation
        private ArgList CreateVisaDevices()
        {
            var devices = new ArgList();
            foreach (var aceDevice in _model.GetDevices())
            {
                if (aceDevice is ModelDevice)
                {
                    var modelDevice = aceDevice as ModelDevice;
                    IInterfaceAgent agent;
                    try
                    {
                        // AgentName is used as the named registration. A failed resolve is caught
                        // and the device is skipped, as is any element that is not a ModelDevice.
                        agent = _container.Resolve<IInterfaceAgent>(modelDevice.AgentName);
                    }
                    catch {agent = null;}
                    if (agent != null)
                    {
                        var deviceData = agent.CreateDeviceRepresentation(modelDevice);
                        var argMap = ConvertNameValuesToArgMap(deviceData);
                        devices.Add(argMap);
                    }
                }
            }
            return devices;
        }

        // Iterate through all interfaces in the model. 
        //Using the agent name defined for the interface construct an interface representation
        //and return a ArgList containing each interface representation
        private ArgList CreateVisaInterfaces()
        {
            var interfaces = new ArgList();
            foreach (var aceInterface in _model.GetInterfaces())
            {
                if (aceInterface is ModelInterface)
                {
                    var modelInterface = aceInterface as ModelInterface;
                    IInterfaceAgent agent;
                
                    try
                    {
                        // Uses the same lookup and skip rules as CreateVisaDevices, applied to
                        // interfaces that are ModelInterface instances.
                        agent = _container.Resolve<IInterfaceAgent>(modelInterface.AgentName);
                    }
                    catch {agent = null;}
                    if (agent != null)
                    {
                        var interfaceData = agent.CreateInterfaceRepresentation(modelInterface);
                        var argMap = ConvertNameValuesToArgMap(interfaceData);
                        interfaces.Add(argMap);
                    }
                }
            }
            return interfaces;
        }
    }
}

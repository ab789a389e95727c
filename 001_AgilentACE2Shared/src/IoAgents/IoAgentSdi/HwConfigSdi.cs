using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using Agilent.ACE2.Public;
using Agilent.ACE2.Shared.ConfigDllInterfaces;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentSdi
{
    /// <summary>
    /// Implementation class for custom devices
    /// Each custom driver defines this class and named instances are
    /// instantiated by the config dll and passed to SDI
    /// </summary>
    public class HwConfigSdi : IConfigDll
    {
        #region Members
        /// <summary>
        /// Logging API
        /// </summary>
        IAceLog _log;

        /// <summary>
        /// The instance of the custom config class this object will use for all operations
        /// </summary>
        ICustomConfig _customConfig;

        /// <summary>
        /// Handle to the model for various operations
        /// </summary>
        ICustomRestrictedModelAccess _model;

        /// <summary>
        /// Identifier of the SDI agent this service is used by
        /// </summary>
        private string _agentId = string.Empty;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor, initializes member variables
        /// </summary>
        /// <param name="log">Logging API magnet interface</param>
        public HwConfigSdi(IAceLog log)
        {
            _log = log;
        }
        #endregion

        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = GetConfiguredSdiDevices;
                }
                return _getAvailableDevicesProc;
            }
            set { _getAvailableDevicesProc = value; }
        }

        public string AgentId
        {
            get
            {
                // When there is no custom implementation you get the module name
                if (string.IsNullOrEmpty(_agentId))
                {
                    return IoAgentModuleSdi.GetAgentId();
                }
                else
                {
                    return _agentId;
                }
                }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleSdi.GetTulipDriverName(); }
        }

        #region IConfigDll methods
        public int GetAgentVersion()
        {
            int agentVersion = 0; // This is what the generator does for IOlibs
            return agentVersion;
        }

        public bool InitializeDll()
        {
            bool result = false;

            if (_customConfig != null)
            {
                try
                {
                    // Note that this custom agent must have an empty constructor 
                    string initError = _customConfig.Initialize();
                    result = string.IsNullOrEmpty(initError);
                    // error should be handled in custom code but we do a fail safe here
                    // as well
                    if (!result && (_log != null))
                    {
                        _log.Error(initError, "HwConfigSDI.InitializeDll");
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), LogUtils.MethodName(this));
                    }
                }
            }

            return result;
        }

        public void UninitializeDll()
        {
            if (_customConfig != null)
            {
                try
                {
                    _customConfig.Uninitialize();
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), LogUtils.MethodName(this));
                    }
                }
            }
        }

        /// <summary>
        /// We just match on names here
        /// </summary>
        public ModelInterface[] GetAvailableInterfaces()
        {
            ModelInterfaceSdi sdiInterface = new ModelInterfaceSdi();
            sdiInterface.AgentName = AgentId;

            ModelInterface[] sdiInterfaces = new ModelInterface[] {sdiInterface};
            return sdiInterfaces;
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc.Invoke(modelInterface);
        }

        /// <summary>
        /// The publish side model cannot verify persistence. This 
        /// only verifies the element itself and assumes that its parent
        /// already verified, unless the user is force-loading a library.
        /// </summary>
        /// <param name="element">The model element to verify</param>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;
            if (element is ModelInterfaceSdi)
            {
                var intf = element as ModelInterfaceSdi;
                //Do we have an interface for this device?
                var interfaces = GetAvailableInterfaces();
                foreach (var available in interfaces)
                {
                    if (intf.AgentName == available.AgentName)
                    {
                        intf.Failed = false;
                        break;
                    }
                }
                if (intf.Failed)
                {
                    intf.FailedReason = "Interface is not present";
                }
            }
            else if (element is ModelDeviceSdi)
            {
                var device = element as ModelDeviceSdi;
                // If there is no custom implementation the device should just be dumped if present in the model
                if (_log != null)
                {
                    _log.Message("No custom config or no custom device. Verify model presence only.", LogUtils.MethodName(this));
                }
                ModelInterfaceSdi modelInterface = null;
                var parent = element.Parent;
                if (parent != null)
                {
                    modelInterface = parent as ModelInterfaceSdi;
                }

                if (modelInterface != null)
                {
                    var devices = GetAvailableDevices(modelInterface);
                    foreach (var internalDevice in devices)
                    {
                        var sdiDevice = internalDevice as ModelDeviceSdi;
                        if (sdiDevice != null && device.IsEquivalent(sdiDevice))
                        {
                            device.Failed = false;
                            break;
                        }
                    }
                    if (device.Failed)
                    {
                        device.FailedReason = "This device is not present.";
                    }
                }
                else
                {
                    device.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }
        /// <summary>
        /// All the below stuff is for
        /// the host side (i.e File, AGTE5071, etc)
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <param name="updatedInterface"></param>
        /// <returns></returns>

        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        /// <summary>
        /// This customization does nothing for SDI. The config file handling does
        /// all of the customization.
        /// </summary>
        /// <param name="customConfig"></param>
        /// <param name="agentId"></param>
        /// <param name="model"></param>
        public void Customize(ICustomConfig customConfig, string agentId, ICustomRestrictedModelAccess model)
        { _customConfig = customConfig; this._agentId = agentId;
          this._model = model;
        }

        #endregion

        #region Interface methods
        private ModelDevice[] GetConfiguredSdiDevices(ModelInterface modelInterface)
        {
            var configedDevices = new List<ModelDevice>();
            var sdiInterface = modelInterface as ModelInterfaceSdi;

            //Quick short circuit if it ain't sdi or there are no guts
            if (sdiInterface != null && _customConfig != null)
            {
                try
                {
                    var customDevices = _customConfig.GetAvailableDevices();
                    foreach (var customDevice in customDevices)
                    {
                        var device= new ModelDeviceSdi();
                        device.Customize(customDevice, AgentId);
                        //Make the parent In-Memory only 
                        device.Parent = sdiInterface;
                        device.ParentId = sdiInterface.PersistentId;
                        device.StaticallyDefined = true;
                        configedDevices.Add(device);
                        var msg = string.Format("SDI Device {0} found.", customDevice.DeviceId);
                        if (_log != null)
                        {
                            _log.Message(msg, LogUtils.MethodName(this));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), LogUtils.MethodName(this));
                    }
                }
            }

            return configedDevices.ToArray();
        }
        #endregion
    }
}

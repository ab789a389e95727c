using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsb
{
    /// <summary>
    /// Watches for a hardware event and then triggers an action.
    /// </summary>
    internal class EventWatcherUsb : IDiscoveryBackgroundProcess
    {
        private IRequestService _server;
        private IWatcher _watcher;
        private IConfigDll _configDll;
        private IAceLog _log;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventWatcherUsb" /> class.
        /// </summary>
        /// <param name="server">The request service that is used to communicate with the model.</param>
        /// <param name="watcher">The platform-specific object that raises events when USB-TMC devices are added/removed from the system.</param>
        /// <param name="configDll">The object that can retrieve the list of USB-TMC devices that are plugged into the system.</param>
        /// <param name="log">The log.</param>
        public EventWatcherUsb(IRequestService server, IWatcher watcher, IConfigDll configDll, IAceLog log)
        {
            _server = server;
            _watcher = watcher;
            _configDll = configDll;
            _log = log;
        }

        /// <summary>
        /// Starts the background processing.
        /// </summary>
        /// <param name="token">A token that will signal cancellation of the background process.</param>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            Task.Factory.StartNew(() => UsbPlugEventWatcher(token));
        }

        /// <summary>
        /// Watches for USB plug events until cancellation is requested.
        /// </summary>
        /// <param name="token">The token.</param>
        private void UsbPlugEventWatcher(CancellationToken token)
        {
            _watcher.WatcherEvent += Watcher_WatcherEvent;
            _watcher.Start();

            // Wait for the cancellation token
            WaitHandle tokenWaitHandle = token.WaitHandle;
            tokenWaitHandle.WaitOne();

            _watcher.Stop();
            _watcher.WatcherEvent -= Watcher_WatcherEvent;
        }

        /// <summary>
        /// Watcher event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">event parameter (not used)</param>
        private void Watcher_WatcherEvent(object sender, EventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Get the Interface and List of Devices in the Model
                    ModelInterface interfaceElement;
                    ModelDevice[] devicesInModel;
                    GetElementsFromModel(out interfaceElement, out devicesInModel);

                    // An interface must exist in the model
                    if (interfaceElement != null && _configDll != null)
                    {
                        // sleep prevents null reference when getting the connected devices
                        Thread.Sleep(100);

                        // Get the List of Devices in the Registry
                        ModelDevice[] devicesInRegistry = _configDll.GetAvailableDevices(interfaceElement);

                        // Process any change found in the registry
                        ProcessDeviceChanges(devicesInModel, devicesInRegistry);
                    }
                }
                catch (NullReferenceException ex)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0} threw an exception: {1}.", LogUtils.MethodName(this), ex.ToString()));
                    }
                }
            });
        }

        /// <summary>
        /// Gets the elements from the iomanager's model.
        /// </summary>
        /// <param name="interfaceElement">The Interface Element.</param>
        /// <param name="devicesInModel">The Model's List of Devices.</param>
        private void GetElementsFromModel(out ModelInterface interfaceElement, out ModelDevice[] devicesInModel)
        {
            AceModelRestricted model = _server.RequestModel();
            ModelElement[] modelElements = model.GetElementsForAgent(IoAgentModuleUsb.GetAgentId());

            interfaceElement = null;
            foreach (ModelElement element in modelElements)
            {
                interfaceElement = element as ModelInterfaceUsb;
                if (interfaceElement != null)
                { break; }
            }

            List<ModelDeviceUsb> devicesInModelList = new List<ModelDeviceUsb>();
            foreach (ModelElement element in modelElements)
            {
                ModelDeviceUsb device = element as ModelDeviceUsb;
                if (device != null)
                {
                    devicesInModelList.Add(device);
                }
            }
            devicesInModel = devicesInModelList.ToArray();
        }

        /// <summary>
        /// Process any detected changes from the Registry.
        /// </summary>
        /// <param name="devicesInModel">The Devices in the Model.</param>
        /// <param name="devicesInRegistry">The Devices in the Registry.</param>
        private void ProcessDeviceChanges(ModelDevice[] devicesInModel, ModelDevice[] devicesInRegistry)
        {
            // Check for Devices in Model that are not in Registry
            foreach (ModelDevice deviceInModel in devicesInModel)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("### {0} Model: RequestVerify {1}.", LogUtils.MethodName(this), deviceInModel));
                }

                _server.RequestVerify(deviceInModel);
            }

            // Check for Devices in Registry that are not in Model
            int waitTime;
            foreach (ModelDevice deviceInRegistry in devicesInRegistry)
            {
                if (!DevicePresent(deviceInRegistry, devicesInModel))
                {
                    waitTime = 1000; // ms
                    Thread.Sleep(waitTime);

                    if (_log != null)
                    {
                        _log.Message(string.Format("### {0} Registry: RequestVerify {1} after {2} millisceond delay.", LogUtils.MethodName(this), deviceInRegistry, waitTime));
                    }

                    _server.RequestVerify(deviceInRegistry);
                }
            }
        }

        /// <summary>
        /// Checks if Device is Present.
        /// </summary>
        /// <param name="deviceToCheck">The Device To Check.</param>
        /// <param name="devices">The Devices.</param>
        private bool DevicePresent(ModelDevice deviceToCheck, ModelDevice[] devices)
        {
            bool present = false;

            ModelDeviceUsb deviceToCheckAsUsb, deviceAsUsb;
            foreach (ModelDevice device in devices)
            {
                deviceToCheckAsUsb = deviceToCheck as ModelDeviceUsb;
                deviceAsUsb = device as ModelDeviceUsb;

                if (deviceToCheckAsUsb != null && deviceAsUsb != null && deviceToCheckAsUsb.IsSameState(deviceAsUsb))
                {
                    present = true;
                    break;
                }
            }
            return present;
        }
    }
}

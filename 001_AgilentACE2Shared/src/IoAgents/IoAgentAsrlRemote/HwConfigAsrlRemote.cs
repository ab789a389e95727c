/*
 * Implements the configuration-DLL contract for serial ports on a LAN server reached over
 * SICL-LAN. Discovery returns no interfaces, and for a statically defined interface exactly one
 * bare device. VerifyElement is the check path. For an interface, it borrows a remote client from
 * the factory, opens a 'lan[host]:COMn' session and asks for its interface type. For a device, it
 * only looks at the parent interface's flags, so the parent must be verified first.
 */
namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote
{
    using System;
    using System.Collections.Generic;
    using Connectivity.CommonOsAbstractions;
    using Discovery;
    using Interface_Definitions;
    using Utilities;

    /// <summary>
    /// Hardware access of the remote serial agent: a serial port on a LAN server, reached through
    /// SICL-LAN as 'lan[host]:COMn'. Such interfaces are only added by hand; each has the one
    /// statically defined instrument on its port.
    /// </summary>
    public class HwConfigAsrlRemote : IConfigDll
    {
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;

        public HwConfigAsrlRemote(IIORemoteClientFactory factory, IAceLog log)
        {
            _ioRemoteClientFactory = factory;
            _log = log;
        }

        public string AgentId
        {
            get { return IoAgentModuleAsrlRemote.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleAsrlRemote.GetTulipDriverName(); }
        }

        public int GetAgentVersion()
        {
            return 0;
        }

        public bool InitializeDll()
        {
            // No Tulip driver, so no Tulip parameters to register.
            return false;
        }

        public void UninitializeDll()
        {
        }

        /// <summary>Remote serial interfaces are never found by themselves; a user adds them.</summary>
        public ModelInterface[] GetAvailableInterfaces()
        {
            return new ModelInterface[0];
        }

        public void VerifyElement(ModelElement element)
        {
            // Failed starts true and is cleared only on a positive check, so every branch that
            // does not prove presence leaves the element failed with a reason.
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceAsrlRemote)
            {
                if (IsInterfacePresent(element as ModelInterface))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceAsrlRemote)
            {
                // A device relies on its parent's Failed flag as last set, so verifying a device
                // before its interface uses a stale result.
                var parentInterface = element.Parent as ModelInterfaceAsrlRemote;
                if (parentInterface == null)
                {
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
                else if (IsDevicePresent(element as ModelDevice, parentInterface))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "This device is not present.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <summary>
        /// Reports success for any update; no hardware parameter is written.
        /// </summary>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        /// <summary>The interface is present when its 'lan[host]:COMn' session opens.</summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            var modelInterface = interfaceToCheck as ModelInterfaceAsrlRemote;
            if (modelInterface == null || string.IsNullOrEmpty(modelInterface.LANName))
            {
                return false;
            }

            // A null client means there is no SICL-LAN access; the interface is then reported not
            // present and nothing is logged.
            var remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (remoteClient == null)
            {
                return false;
            }

            bool isPresent = false;
            try
            {
                // Only a positive session handle counts as opened; zero or negative leaves
                // isPresent false and skips the close.
                int session = ((ISiclIo)remoteClient).SiclOpen(modelInterface.LANName);
                if (session > 0)
                {
                    int interfaceType = 0;
                    // Presence needs the interface-type query to return 0 on the open session; the
                    // type value itself is not used. The session is closed here, but not if the
                    // query throws.
                    isPresent = remoteClient.SiclIgetintftype(session, ref interfaceType) == 0;
                    remoteClient.SiclClose(session);
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Message(e.ToString(), "IoAgentAsrlRemote::InterfaceIsPresent");
                }
            }
            finally
            {
                // Once a non-null client has been borrowed, it goes back to the factory in every
                // case, including when SiclOpen throws; exceptions are only logged and count as
                // not present.
                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0} {1}.", modelInterface, isPresent ? "is present" : "not present"), LogUtils.MethodName((object)this));
            }
            return isPresent;
        }

        /// <summary>The interface's one instrument, when it is statically defined.</summary>
        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> devices = new List<ModelDevice>();

            var intfc = modelInterface as ModelInterfaceAsrlRemote;
            // At most one device is returned, since the port carries a single instrument; it is
            // created with only its parent set.
            if (intfc != null && intfc.DeviceStaticallyDefined)
            {
                var device = new ModelDeviceAsrlRemote();
                device.Parent = modelInterface;
                device.ParentId = modelInterface.PersistentId;
                devices.Add(device);
            }

            return devices.ToArray();
        }

        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            var intfc = parentInterface as ModelInterfaceAsrlRemote;
            // No I/O happens here: presence follows from the parent having passed its own check
            // and still declaring a static device.
            return intfc != null && device is ModelDeviceAsrlRemote && !intfc.Failed && intfc.DeviceStaticallyDefined;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System.Linq;
using Agilent.ACE2.Shared.OtherAgents;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibPci
{
    internal class BackgroundProcessGpibPci : IDiscoveryBackgroundProcess
    {
        private int _discoveryTime;
        private IRequestService _server;
        private IConfigDll _configDll;

        private IInterfaceAgent _agent;
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;
        private InternalAgentMitigationAdapter _mitigationAdapter;
        private IDeviceIoConfig _config;

        public BackgroundProcessGpibPci(int discoveryTime, IRequestService server, IConfigDll configDll,
                                        IInterfaceAgent agent, IIORemoteClientFactory factory,
                                        InternalAgentMitigationAdapter mitigationAdapter, IAceLog log, IDeviceIoConfig config)
        {
            _discoveryTime = discoveryTime;
            _server = server;
            _configDll = configDll;
            _agent = agent;
            _ioRemoteClientFactory = factory;

            _mitigationAdapter = mitigationAdapter;
            _log = log;
            _config = config;
        }

        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() =>
                                      {
                                          TimedDiscovery(cancellationToken);
                                      });
        }

        /// <summary>
        /// Initiate discovery on the IO Assistant model on a timer.
        /// The discovery timeout should not be less than 10 seconds.
        /// Do not discover unless the model is quiet.
        /// </summary>
        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            if (_log != null)
            {
                _log.Message(string.Format("{0} TimedDiscovery thread started - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
            }

            if (_discoveryTime <= 0)
            {
                _discoveryTime = -1;
            }

            int minimumTimeMs = 10000;
            if (_discoveryTime > 0 && _discoveryTime < minimumTimeMs)
            {
                _discoveryTime = minimumTimeMs;
            }

            // A 'lazy' dictionary for keeping track of auto-poll state
            // in the IO Assistant model to avoid polling for every interface
            // during periodic discovery.
            Dictionary<ModelInterface, bool> autoPollForInterfaces = new Dictionary<ModelInterface, bool>();

            //scan if there is no mitigation against scanning this particular interface
            Dictionary<ModelInterface, bool> scanSuppresionDict = new Dictionary<ModelInterface, bool>();

            WaitHandle cancelWaitHandle = cancellationToken.WaitHandle;
            
            while (!cancelWaitHandle.WaitOne(_discoveryTime))
            {
                string statusMsg = string.Empty;

                // Discover on the model on a loop.
                // Check the registry for new/removed interfaces.
                ModelInterface[] modelInterfaces = GetRelevantInterfacesFromModel();

                _configDll.InitializeDll();
                ModelInterface[] availableModelInterfaces = _configDll.GetAvailableInterfaces();
                _configDll.UninitializeDll();

                //List of possibly changed interfaces
                List<ModelInterface> modelInterfacesOnSelfConfigFile = new List<ModelInterface>();
                if(_config != null && _config.ConfigFileExists)
                {
                    modelInterfacesOnSelfConfigFile = _config.GetGpibPciInterfaces();
                }
                

                //Check Polling and updates to the settings on the fly 
                foreach (ModelInterface intf in modelInterfaces)
                {
                    bool storedValue = false;
                    bool currentValue = intf.AutoPollForDevices;

                    // On the first pass, an interface will be added to the dictionary.
                    if (autoPollForInterfaces.ContainsKey(intf))
                    {
                        storedValue = autoPollForInterfaces[intf];
                    }
                    else
                    {
                        storedValue = intf.AutoPollForDevices;
                        if (_log != null)
                        {
                            _log.Message(string.Format("*** {0} AutoPollForDevices initially set to {1} on {2}",
                                      LogUtils.MethodName(this), currentValue, intf.VisaInterfaceId));
                        }
                    }
                    
                    //store the value
                    autoPollForInterfaces[intf] = currentValue;

                    if (storedValue != currentValue)
                    {
                        if(_log != null)
                        {
                            _log.Message(string.Format("*** {0} AutoPollForDevices changed to {1} on {2}", 
                                                     LogUtils.MethodName(this), currentValue, intf.VisaInterfaceId));
                        }
                    }

                    // Seems odd to store the field in a temporary but the temporary may be changed
                    // before the test below. 
                    bool autoPollForDevices = intf.AutoPollForDevices;

                    // If we don't do this first, then ExplicitUserAutoPollOverride (below) may get set.
                    if (!intf.ExplicitUserAutoPollOverride)
                    {
                        if (autoPollForDevices)
                        {
                            //Checking mitigation
                            bool previousMitigationState = false;
                            
                            if (scanSuppresionDict.ContainsKey(intf))
                            {
                                previousMitigationState = scanSuppresionDict[intf];
                            }

                            bool currentMitigationState = _mitigationAdapter.IsMitigationRequired(intf, "Mitigation_GpibAutoScanDisabled_Id");

                            if(currentMitigationState != previousMitigationState)
                            {
                                //Send the correct message depending of the current situation
                                if(currentMitigationState == true)
                                {
                                    _mitigationAdapter.SendMitigationMessages(intf, "Mitigation_GpibAutoScanDisabled_Id");
                                }
                                else
                                {
                                    _mitigationAdapter.SendMitigationRevokeMessage(intf, "Mitigation_GpibAutoScanDisabled_Id");
                                }
                                
                                if (_log != null)
                                {
                                    _log.Message(string.Format("AutoPoll mitigation for {0} now {1}.", intf.VisaName, currentMitigationState), LogUtils.MethodName(this));
                                }
                            }

                            //Store the value
                            scanSuppresionDict[intf] = currentMitigationState;

                            if(currentMitigationState == true)
                            {
                                autoPollForDevices = false;
                            }
                        }
                    }

                    bool modelInterfacesChanged = false;
                    if (modelInterfacesOnSelfConfigFile.Count > 0)
                    {
                        ModelInterfaceGpibPci interfaceInAssistant = intf as ModelInterfaceGpibPci;
                        ModelInterfaceGpibPci interfaceOnSelfConfigFile = modelInterfacesOnSelfConfigFile.OfType<ModelInterfaceGpibPci>().FirstOrDefault(c => c.VisaInterfaceId == interfaceInAssistant.VisaInterfaceId);
                        if (interfaceOnSelfConfigFile != null)
                        {
                            // Found a match based on visa interface Ids
                            // Check if the values need to be changed
                            if (interfaceInAssistant.SystemController != interfaceOnSelfConfigFile.SystemController || 
                                interfaceInAssistant.AutoDiscoverDevices != interfaceOnSelfConfigFile.AutoDiscoverDevices)
                            {
                                // Update the interfaceInAssistant object with the new values and request a verify from the server
                                interfaceInAssistant.SystemController = interfaceOnSelfConfigFile.SystemController;
                                interfaceInAssistant.AutoDiscoverDevices = interfaceOnSelfConfigFile.AutoDiscoverDevices;

                                // Indicates that interface attributes were updated
                                modelInterfacesChanged = true;

                                _server.RequestVerify(intf);
  
                            }
                        }
                    }


                    if (autoPollForDevices && !InterfaceHasOpenSessions(intf))
                    {
                        statusMsg += string.Format(" {0}", intf);
                        _server.RequestDiscovery(intf);
                    }
                    // Only verify if we didn't discover and the interface attributes were not
                    // just updated (which already requested a verify).
                    else if (!modelInterfacesChanged)
                    {
                        _server.RequestVerify(intf);
                    }
                }

                // Keep track of whether any interfaces present in the registry were
                // not present in the model. If any were not, then force
                // auto-configuration from this agent.
                foreach (ModelInterface availableModelInterface in availableModelInterfaces)
                {
                    if (!InterfacePresent(availableModelInterface, modelInterfaces))
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format("### {0} Registry: RequestAutoConfig {1}.", LogUtils.MethodName(this), availableModelInterface));
                        }

                        _server.RequestAutoConfig(_agent);

                        break;
                    }
                }
            }

            if (_log != null)
            {
                _log.Message(string.Format("=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
            }
        }

        /// <summary>
        /// Get the interfaces that are appropriate given a GPIB interface manager
        /// (not GPIB-USB interface manager or other interface manager). Also filter
        /// out interfaces that are not managed by this interface manager.
        /// </summary>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            AceModelRestricted model = _server.RequestModel();

            ModelElement[] interfacesAll = model.GetElementsForAgent(IoAgentModuleGpibPci.GetAgentId());

            List<ModelInterfaceGpibPci> interfaces = new List<ModelInterfaceGpibPci>();

            foreach (ModelElement element in interfacesAll)
            {
                ModelInterfaceGpibPci p = element as ModelInterfaceGpibPci;
                if (p != null)
                {
                    interfaces.Add(p);
                }
            }

            return interfaces.ToArray();
        }

        /// <summary>
        /// See if a given interface is present in a list of interfaces.
        /// </summary>
        private bool InterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfaces)
        {
            bool present = false;

            foreach (ModelInterface intf in interfaces)
            {
                ModelInterfaceGpibPci interfaceToCheckPci = interfaceToCheck as ModelInterfaceGpibPci;
                ModelInterfaceGpibPci intfPci = intf as ModelInterfaceGpibPci;
                if (interfaceToCheckPci != null && intfPci != null && interfaceToCheckPci.IsEquivalent(intfPci))
                {
                    present = true;
                    break;
                }
            }

            return present;
        }

        /// <summary>
        /// Check whether an interface in the model has open sessions other than
        /// the ones from auto-discovery.
        /// </summary>
        private bool InterfaceHasOpenSessions(ModelInterface interfaceInModel)
        {
            if (!interfaceInModel.AutoDiscoverDevices)
            {
                return false;
            }

            bool hasOpenSessions = false;

            // Open a SICL session on the interface and see how many open clients and devices there are
            // If there are no SICL gpib devices or clients on the gpib interface, then it does not
            // have open sessions
            int syncSum = 0;
            int addrSum = 0;

            IIORemoteClient remote = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (remote != null)
            {
                remote.SetUseAgilentVisa(true);
                int openStatus = 0;
                Int32 sid = remote.SiclOpen(interfaceInModel.SiclInterfaceId);
                if (sid != 0)
                {
                    openStatus = remote.SiclItimeout(sid, 2000);

                    int[] args = new int[2];
                    for (int ot = 0; ot < 31; ot++)
                    {
                        for (int sa = -1; sa < 31; sa++)
                        {
                            args[0] = ot;
                            args[1] = sa;
                            openStatus = remote.SiclIcmd(sid, 41, ref args);
                            if (openStatus == 0)
                            {
                                addrSum += args[0];
                                if (ot == 0 && sa == -1)
                                {
                                    syncSum = args[1];
                                }
                            }
                        }
                    }
                    openStatus = remote.SiclClose(sid);
                }
            }

            // Test the react-to-new-devices value
            int syncCond = 1;
            int addrCond = 0;

            hasOpenSessions = (addrSum > addrCond || syncSum > syncCond);
            return hasOpenSessions;
        }
    }
}

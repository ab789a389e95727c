using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrl
{
    internal class BackgroundProcessAsrl : IDiscoveryBackgroundProcess
    {
        private int _discoveryTime;
        private ACE2.Shared.Interface_Definitions.IRequestService _server;
        private IConfigDll _configDll;
        private IInterfaceAgent _agent;
        /// <summary>
        /// Logging will be disabled if _log is null
        /// </summary>
        private IAceLog _log;

        #region [ Constructor ]
        public BackgroundProcessAsrl(
            int discoveryTime,
            ACE2.Shared.Interface_Definitions.IRequestService server,
            IConfigDll configDll,
            IInterfaceAgent agent,
            IAceLog log)
        {
            _discoveryTime = discoveryTime;
            _server = server;
            _configDll = configDll;
            _agent = agent;
            _log = log;
        }
        #endregion [ Constructor ]

        #region IDiscoveryBackgroundProcess Members

        /// <summary>
        /// Starts the process responsible for background discovery.
        /// </summary>
        /// <param name="cancellationToken">The requested and cancellation signal</param>
        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // set up the thread that will periodically perform automatic discovery
            Task.Factory.StartNew(() => { TimedDiscovery(cancellationToken); });
        }

        #endregion IDiscoveryBackgroundProcess Members

        /// <summary>
        /// Function to execute in the TimedDiscoveryThread
        /// </summary>
        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            if (_discoveryTime <= 0) // If the value read from the registry seems invalid,
            {
                // Turn off automatic discovery
                _discoveryTime = -1;
            }

            // The discovery time should be at least 10 seconds
            int min_discoveryTime = 10000;
            if (_discoveryTime > 0 && _discoveryTime < min_discoveryTime)
            {
                _discoveryTime = min_discoveryTime;
            }

            if (_log != null)
                _log.Message(
                    string.Format("{0} TimedDiscovery thread started - DiscoveryTime = {1} milliseconds.",
                    Agilent.ACE2.Shared.Utilities.LogUtils.MethodName(this),
                    _discoveryTime)
                    );

            WaitHandle waitHandle = cancellationToken.WaitHandle;
            while (waitHandle.WaitOne(_discoveryTime) == false)
            {
                //Relevant interfaces found in the model
                ModelInterface[] modelInterfaces = GetRelevantInterfacesFromModel();  
                
                //Interfaces present according to the config dll
                ModelInterface[] configDllInterfaces = _configDll.GetAvailableInterfaces();

                foreach (ModelInterface configDllInterface in configDllInterfaces)
                {
                    if (!IsInterfaceInArray(configDllInterface, modelInterfaces))
                    {
                        _server.RequestAutoConfig(_agent);
                        if (_log != null)
                            _log.Message(string.Format("Requested AutoConfig - Present Interface Name: {0}", configDllInterface.VisaInterfaceId),
                                Agilent.ACE2.Shared.Utilities.LogUtils.MethodName(this));

                        _server.RequestVerify(configDllInterface);
                        if (_log != null)
                            _log.Message(string.Format("Requested Verify - Present Interface Name: {0}", configDllInterface.VisaInterfaceId),
                                Agilent.ACE2.Shared.Utilities.LogUtils.MethodName(this));
                    }
                }

                foreach (ModelInterface modelInterface in modelInterfaces)
                {
                    if (!IsInterfaceInArray(modelInterface, configDllInterfaces))
                    {
                        _server.RequestDiscovery(modelInterface);
                        if (_log != null)
                            _log.Message(string.Format("Requested Discovery - Interface Name: {0}", modelInterface.VisaInterfaceId),
                                Agilent.ACE2.Shared.Utilities.LogUtils.MethodName(this));
                    }
                }
            }

            if (_log != null)
                _log.Message(string.Format("=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.",
                Agilent.ACE2.Shared.Utilities.LogUtils.MethodName(this), _discoveryTime));
        }

        /// <summary>
        /// This functions requests the model to the server and creates an array
        /// with the relevant interfaces (interfaces that this agent deals with)
        /// </summary>
        /// <returns>An array with the relevant interfaces found in the model</returns>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            //Get model representation
            AceModelRestricted model = _server.RequestModel();
            ModelElement[] tempInterfaceArray = model.GetElementsForAgent(IoAgentModuleAsrl.GetAgentId());

            List<ModelInterfaceAsrl> modelInterfaces = new List<ModelInterfaceAsrl>();
            foreach (ModelElement modelElement in tempInterfaceArray)
            {
                ModelInterfaceAsrl lanInterface = modelElement as ModelInterfaceAsrl;
                if (lanInterface != null)
                {
                    modelInterfaces.Add(lanInterface);
                }
            }
            return modelInterfaces.ToArray();
        }

        /// <summary>
        /// Checks an interface against an array of interfaces
        /// Handles the interface checking ahead of time so that we can compare
        /// two ModelInterfaceAsrl instead of one ModelInterfaceAsrl and one ModelInterface
        /// </summary>
        /// <param name="interfaceToCheck">Interface to check against the array of interfaces</param>
        /// <param name="interfaces">Array of interfaces to check the interface against</param>
        /// <returns>true if the interface is contained in the array. False if not</returns>
        private bool IsInterfaceInArray(ModelInterface interfaceToCheck, ModelInterface[] interfaces)
        {
            bool ret = false;
            foreach (ModelInterface intfc in interfaces)
            {
                ModelInterfaceAsrl x, y;
                x = interfaceToCheck as ModelInterfaceAsrl;
                y = intfc as ModelInterfaceAsrl;
                if (x != null && y != null && x.IsEquivalent(y))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }
    }
}

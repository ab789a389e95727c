/*
 * Watches agPXICfg.ini in the Windows folder and, whenever the file is created or changed, asks
 * the request service to rediscover every PXI interface this agent owns in the current model.
 * StartBackgroundProcessing launches a task that arms the single watcher made in the constructor
 * and then blocks until the cancellation token fires. The change handler switches that same
 * watcher's events off while it issues discovery requests, and back on afterwards.
 */
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentPxi
{
    class BackgroundProcessPxi : IDiscoveryBackgroundProcess
    {
        private IRequestService _server;
        private IConfigDll _configDll;
        private IInterfaceAgent _agent;
        private IAceLog _log;
        /// <summary>
        /// Shared between the watcher task, which configures and arms it, and the change handler,
        /// which toggles EnableRaisingEvents around each rediscovery.
        /// </summary>
        private FileSystemWatcher _AgPxiCfgWatcher;

        public BackgroundProcessPxi(IRequestService server, IConfigDll configDll, IInterfaceAgent agent, IAceLog log)
        {
            _server = server;
            _configDll = configDll;
            _agent = agent;
            _log = log;
            _AgPxiCfgWatcher = new FileSystemWatcher();
        }

        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Returns at once. The started task keeps a thread busy until cancellation, because
            // FileSystemWatcherTask waits on the token's handle.
            Task.Factory.StartNew(() => FileSystemWatcherTask(cancellationToken));
        }

        /// <summary>
        /// Initializes a background System Watcher Task to watch  Windows/agPXICfg.ini file changes and produce a rediscovery.
        /// It stops working when it receives a cancel from outside.
        /// </summary>
        private void FileSystemWatcherTask(CancellationToken cancellationToken)
        {
            try
            {
                // The folder HwConfigPxi reads agPXICfg.ini from.
                _AgPxiCfgWatcher.Path = System.Environment.GetEnvironmentVariable("windir");
                _AgPxiCfgWatcher.Filter = "agPXICfg.ini";
                _AgPxiCfgWatcher.Changed += new FileSystemEventHandler(OnAgPxiCfgFilleChanged);
                _AgPxiCfgWatcher.Created += new FileSystemEventHandler(OnAgPxiCfgFilleChanged);
                // Events start only after Path, Filter and both handlers are set, so no
                // notification reaches the handler before setup is complete.
                _AgPxiCfgWatcher.EnableRaisingEvents = true;
                if (_log != null)
                {
                    _log.Message(String.Format("=== {0} IoAgentPxi setup agPxiCfg.ini file watcher successfully...",
                                                            LogUtils.MethodName(this)));
                }
                // Blocking here keeps the watcher armed for the lifetime of the token. Once it is
                // cancelled, the next line switches event raising off.
                WaitHandle waitHandle = cancellationToken.WaitHandle;
                waitHandle.WaitOne();

                _AgPxiCfgWatcher.EnableRaisingEvents = false;
            }
            catch (Exception ex)
            {
                _log.Message(String.Format("=== {0} IoAgentPxi failed to setup agPxiCfg.ini file watcher. Error message: {1}",
                                                          LogUtils.MethodName(this), ex.Message));
                if (_AgPxiCfgWatcher != null)
                {
                    _AgPxiCfgWatcher = null;
                }
            }
        }

        private void OnAgPxiCfgFilleChanged(object sender, FileSystemEventArgs args)
        {
            //// If a file is changed externally, it may contain changes in timestamps. 
            //// So this background thread is to see if we should automatically rediscovery affected PXI interface to 
            //// reflect the latest instrument(s) damage.

            try
            {
                if (_log != null)
                {
                    _log.Message(String.Format("=== {0} PXI re-discovery (due to update to agpxicfg.ini file) thread starts.",
                                                             LogUtils.MethodName(this)));
                }
                // With events off, further writes to the file while discovery requests go out do
                // not start more handler runs. The finally block turns events back on even if a
                // request throws.
                _AgPxiCfgWatcher.EnableRaisingEvents = false; // Temporarily disable event

                // One discovery request is sent per PXI interface found. With none in the model
                // the loop does nothing and only the two log lines appear.
                ModelInterface[] viPxiInterfaceArray = GetRelevantInterfacesFromModel();
                foreach (ModelInterface viPxiInterface in viPxiInterfaceArray)
                {
                    _server.RequestDiscovery(viPxiInterface);
                }

                if (_log != null)
                {
                    _log.Message(String.Format("=== {0} PXI re-discovery thread finished.",
                                                            LogUtils.MethodName(this)));
                }
            }
            catch
            {
                // Any exception is ignored suppressed
            }
            finally
            {
                // Re-enable
                _AgPxiCfgWatcher.EnableRaisingEvents = true;
            }
        }


        /// <summary>
        /// Asks the server for the model, takes the elements registered under this agent's id, and
        /// keeps only those that are ModelInterfacePxi. Other element types such as devices are
        /// dropped, so the array may be empty.
        /// </summary>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            AceModelRestricted aceModel = _server.RequestModel();
            ModelElement[] interfaceElements = aceModel.GetElementsForAgent(IoAgentModulePxi.GetAgentId());
            var modelInterfaceList = new List<ModelInterfacePxi>();
            foreach (ModelElement element in interfaceElements)
            {
                ModelInterfacePxi targetInterface = element as ModelInterfacePxi;
                if (targetInterface != null)
                {
                    modelInterfaceList.Add(targetInterface);
                }
            }

            return modelInterfaceList.ToArray();
        }
    }
}

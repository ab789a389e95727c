/*
 * Creates in-process IOLocalClient instances, set up for either the default or the vendor VISA
 * binding, and disposes them when they are returned. It cannot supply the 32-bit variants and
 * throws if asked for them.
 */
using System;
using System.Linq;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.Discovery
{
    public class IOLocalClientFactory : IIORemoteClientFactory
    {
        #region Public Methods

        public IOLocalClientFactory()
        {
        }

        public IIORemoteClient GetRemoteVisaClient()
        {
            // False selects the default Visa binding. GetRemoteAgilentVisaClient passes true to
            // select AgVisa.
            IIORemoteClient agentFactory = new IOLocalClient(false);
            if (agentFactory != null) agentFactory.Initialize();
            return agentFactory;
        }

        public IIORemoteClient GetRemoteAgilentVisaClient()
        {
            IIORemoteClient agentFactory = new IOLocalClient(true);
            if (agentFactory != null) agentFactory.Initialize();
            return agentFactory;
        }

        /// <summary>
        /// Null is ignored. For an IOLocalClient, Dispose does nothing.
        /// </summary>
        public void UngetRemoteClient(IIORemoteClient remoteClient)
        {
            if (remoteClient != null)
                remoteClient.Dispose();
        }

        public IIORemoteClient GetRemoteVisaClient32()
        {
            // Both 32-bit getters always throw, so callers must catch NotSupportedException or use
            // another factory.
            throw new NotSupportedException("A 32-bit client is not available from the local client factory.");
        }

        public IIORemoteClient GetRemoteAgilentVisaClient32()
        {
            throw new NotSupportedException("A 32-bit client is not available from the local client factory.");
        }
                #endregion
    }
}

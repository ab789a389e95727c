/*
 * Builds IORemoteClient instances that share the factory's log, with one method for each
 * combination of the two boolean constructor flags. Each client has Initialize called on it before
 * it is handed out. Clients obtained here are given back through UngetRemoteClient, which disposes
 * them.
 */
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.Discovery
{
    public class IORemoteClientFactory : IIORemoteClientFactory
    {
        IAceLog _log;

        public IORemoteClientFactory( IAceLog log )
        {
            _log = log;
        }

        public IIORemoteClient GetRemoteVisaClient()
        {
            // Both flags are false here; the three methods below set the first flag, the second
            // flag, or both.
            IIORemoteClient client = new IORemoteClient( false, false, _log );
            if ( client != null )
            {
                client.Initialize();
            }
            return client;
        }

        public IIORemoteClient GetRemoteAgilentVisaClient()
        {
            IIORemoteClient client = new IORemoteClient( true, false, _log );
            if ( client != null )
            {
                client.Initialize();
            }
            return client;
        }

        public IIORemoteClient GetRemoteVisaClient32()
        {
            IIORemoteClient client = new IORemoteClient( false, true, _log );
            if ( client != null )
            {
                client.Initialize();
            }
            return client;
        }

        public IIORemoteClient GetRemoteAgilentVisaClient32()
        {
            IIORemoteClient client = new IORemoteClient( true, true, _log );
            if ( client != null )
            {
                client.Initialize();
            }
            return client;
        }

        /// <summary>
        /// A null client is ignored; a client passed in has been disposed and must not be used
        /// afterward.
        /// </summary>
        public void UngetRemoteClient(IIORemoteClient remoteClient)
        {
            if (remoteClient != null)
            {
                remoteClient.Dispose();
            }
        }
    }
}

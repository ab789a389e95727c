/*
 * Carries a remote host's IP address, hostname and remote name, with an optional status message.
 * The two-argument constructor sets the hostname to empty, and the constructors without a status
 * message leave StatusMessage null. Every property stays settable after construction.
 */
namespace Agilent.ACE2.Shared
{
    public class RemoteInfo
    {
        public RemoteInfo(string ipAddress, string remoteName )
        {
            IpAddress = ipAddress ;
            Hostname = string.Empty;
            RemoteName = remoteName;
        }

        public RemoteInfo(string ipAddress, string hostname, string remoteName )
        {
            IpAddress = ipAddress;
            Hostname = hostname;
            RemoteName = remoteName;
        }

        public RemoteInfo( string statusMessage, string ipAddress, string hostname, string remoteName )
        {
            IpAddress = ipAddress;
            Hostname = hostname;
            RemoteName = remoteName;
            StatusMessage = statusMessage;
        }

        public string StatusMessage { get; set; }
        public string IpAddress { get; set; }
        public string Hostname { get; set; }
        public string RemoteName { get; set; }
    }
}

/*
 * Hands out four remote-client variants (plain or Agilent, default or 32-bit), each of which is
 * handed back through UngetRemoteClient.
 */
namespace Agilent.ACE2.Shared.Interface_Definitions
{
    public interface IIORemoteClientFactory
    {
        IIORemoteClient GetRemoteVisaClient();
        IIORemoteClient GetRemoteAgilentVisaClient();
        IIORemoteClient GetRemoteVisaClient32();
        IIORemoteClient GetRemoteAgilentVisaClient32();

        void UngetRemoteClient(IIORemoteClient remoteClient);
    }
}

// Stand-in for the Kingfisher bus connection setup (Agilent.Tlo.Kf.Support.RemoteConnection).
using Agilent.Tlo.Kf.Comm;

namespace Agilent.Tlo.Kf.Support
{
    public static class RemoteConnection
    {
        /// <summary>Links this process to the bus and keeps it linked; a second call changes nothing.
        /// A null port keeps CommMgr.Port; host and name are not used: the bus of this stand-in is on 127.0.0.1.</summary>
        public static void Establish(string host, string port, string name)
        {
            ((CommMgr)CommMgr.instance).Establish(int.TryParse(port, out int p) ? p : (int?)null);
        }
    }
}

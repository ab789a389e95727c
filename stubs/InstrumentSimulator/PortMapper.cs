// Stand-in for a LAN instrument's ONC RPC port mapper (UDP): answers GETPORT for the VXI-11 core program, so VXI-11 server searches find the instrument.
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace InstrumentSimulator
{
    internal sealed class PortMapper
    {
        private const uint PortMapperProgram = 100000, GetPort = 3, Vxi11CoreProgram = 0x0607AF;

        private readonly UdpClient _udp;
        private readonly int _corePort;

        /// <summary>Listens on every local address at the given UDP port (broadcasts reach only a wildcard socket).</summary>
        internal PortMapper(int port, int vxi11CorePort)
        {
            _udp = new UdpClient();
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            _corePort = vxi11CorePort;
        }

        internal int Port
        {
            get { return ((IPEndPoint)_udp.Client.LocalEndPoint).Port; }
        }

        internal void Start()
        {
            new Thread(Serve) { IsBackground = true, Name = "PortMapper" }.Start();
        }

        /// <summary>
        /// The reply to one RPC call, or null when it is no GETPORT call to the port mapper. The port is the VXI-11 core
        /// channel's for that program and 0 (not registered) for any other.
        /// </summary>
        internal static byte[] Reply(byte[] call, int vxi11CorePort)
        {
            if (call.Length < 40 || Word(call, 4) != 0 || Word(call, 12) != PortMapperProgram || Word(call, 20) != GetPort)
            {
                return null;
            }
            int offset = 32 + (int)((Word(call, 28) + 3) & ~3u);         // past the credential (flavor, length, body)
            offset += 8 + (int)((Word(call, offset + 4) + 3) & ~3u);     // past the verifier
            if (call.Length < offset + 16)
            {
                return null;
            }
            uint port = Word(call, offset) == Vxi11CoreProgram ? (uint)vxi11CorePort : 0;
            uint[] words = { Word(call, 0), 1, 0, 0, 0, 0, port };      // xid, REPLY, MSG_ACCEPTED, null verifier, SUCCESS, port
            byte[] reply = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
            {
                reply[i * 4] = (byte)(words[i] >> 24);
                reply[i * 4 + 1] = (byte)(words[i] >> 16);
                reply[i * 4 + 2] = (byte)(words[i] >> 8);
                reply[i * 4 + 3] = (byte)words[i];
            }
            return reply;
        }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = Reply(_udp.Receive(ref from), _corePort);
                    if (reply != null)
                    {
                        _udp.Send(reply, reply.Length, from);
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        private static uint Word(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }
    }
}

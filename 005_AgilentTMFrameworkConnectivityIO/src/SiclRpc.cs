using System;
using System.Net;
using System.Net.Sockets;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// The ONC RPC port-mapper query the I/O server uses to tell whether a LAN server program runs on a host: GETPORT
    /// (port mapper program 100000, version 2) over the socket type chosen by SetConnectProtocol (1 = stream/TCP with
    /// record marking, 2 = datagram/UDP). The port mapper's port is the address's own, or when it is 0 the setting
    /// ACE_PORTMAP_PORT (default 111). The connect settings are shared: callers hold msSiclRpcLock while they use them.
    /// </summary>
    public static class SiclRpc
    {
        public struct Sockaddr_in
        {
            public short sin_family;
            public ushort sin_port;
            public uint sin_addr;
            public char[] sin_zero;
        }

        public static object msSiclRpcLock = new object();

        private static int sConnectProtocol = (int)SocketType.Stream;
        private static int sConnectTimeoutMs = 1000;
        private static int sXid = Environment.TickCount;

        public static void SetConnectProtocol(int socketType)
        {
            sConnectProtocol = socketType;
        }

        public static void SetConnectTimeout(int milliseconds)
        {
            sConnectTimeoutMs = milliseconds;
        }

        /// <summary>The port the host's port mapper gives for the program; 0 when it has none or does not answer.</summary>
        public static ushort PmapGetPort(ref Sockaddr_in address, uint program, uint version, uint protocol)
        {
            int port = IPAddress.NetworkToHostOrder((short)address.sin_port) & 0xFFFF;
            if (port == 0)
            {
                port = GetServerList.PortMapperPort();
            }

            bool stream = sConnectProtocol == (int)SocketType.Stream;
            uint xid = (uint)System.Threading.Interlocked.Increment(ref sXid);
            byte[] call = GetServerList.MakeGetPortCall(xid, program, version, protocol);
            if (stream)
            {
                // A stream carries the call as one record, after its record mark (last fragment, length).
                byte[] record = new byte[call.Length + 4];
                record[0] = 0x80;
                record[3] = (byte)call.Length;
                call.CopyTo(record, 4);
                call = record;
            }

            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, stream ? SocketType.Stream : SocketType.Dgram,
                                                  stream ? ProtocolType.Tcp : ProtocolType.Udp))
                {
                    IPEndPoint endPoint = new IPEndPoint(new IPAddress(address.sin_addr), port);
                    socket.ReceiveTimeout = sConnectTimeoutMs;
                    if (stream && !socket.BeginConnect(endPoint, null, null).AsyncWaitHandle.WaitOne(sConnectTimeoutMs))
                    {
                        return 0;
                    }

                    socket.SendTo(call, endPoint);
                    byte[] reply = new byte[400];
                    int length = 0, start = stream ? 4 : 0;
                    do
                    {
                        int n = socket.Receive(reply, length, reply.Length - length, SocketFlags.None);
                        if (n <= 0)
                        {
                            break;
                        }
                        length += n;
                    }
                    while (stream && length < start + 28);

                    uint replyXid;
                    uint replyPort = GetServerList.GetPortFromReply(reply, start, length, out replyXid);
                    return replyXid == xid ? (ushort)replyPort : (ushort)0;
                }
            }
            catch (SocketException)
            {
                return 0;
            }
        }
    }
}

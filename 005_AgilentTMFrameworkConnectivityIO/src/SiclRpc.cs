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
            if (port == 0 && !int.TryParse(Environment.GetEnvironmentVariable(GetServerList.PortMapperPortSetting), out port))
            {
                port = 111;
            }

            bool stream = sConnectProtocol == (int)SocketType.Stream;
            uint xid = (uint)System.Threading.Interlocked.Increment(ref sXid);
            uint[] words = { stream ? 0x80000038u : 0, xid, 0, 2, 100000, 2, 3, 0, 0, 0, 0, program, version, protocol, 0 };
            byte[] call = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
            {
                PutWord(call, i * 4, words[i]);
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

                    // The record mark (first word) goes over a stream only.
                    socket.SendTo(call, stream ? 0 : 4, call.Length - (stream ? 0 : 4), SocketFlags.None, endPoint);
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

                    // xid, REPLY, MSG_ACCEPTED, verifier (flavor, length, body), SUCCESS, port
                    if (length < start + 28 || GetWord(reply, start) != xid || GetWord(reply, start + 4) != 1 || GetWord(reply, start + 8) != 0)
                    {
                        return 0;
                    }
                    int offset = start + 20 + (int)((GetWord(reply, start + 16) + 3) & ~3u);
                    return offset + 8 <= length && GetWord(reply, offset) == 0 ? (ushort)GetWord(reply, offset + 4) : (ushort)0;
                }
            }
            catch (SocketException)
            {
                return 0;
            }
        }

        private static void PutWord(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint GetWord(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// Finds the LAN servers near this machine: a port-mapper GETPORT call (ONC RPC over UDP) for
    /// the VXI-11 core program or the SICL-LAN program, broadcast on the loopback network (this
    /// machine only); every host whose port mapper knows the program is a server.
    /// Setting (environment): ACE_PORTMAP_PORT, the port-mapper port (111).
    /// </summary>
    public static class GetServerList
    {
        public const string PortMapperPortSetting = "ACE_PORTMAP_PORT";

        private const uint PortMapperProgram = 100000;
        private const uint PortMapperVersion = 2;
        private const uint PortMapperGetPort = 3;
        private const uint Vxi11CoreProgram = 0x0607AF;
        private const uint SiclLanProgram = 395180;
        private const uint ServerVersion = 1;
        private const uint IpProtocolTcp = 6;

        private static int s_xid = Environment.TickCount;

        /// <summary>Returns one entry per answering host, in the order they answered.</summary>
        public static IPAddressEX[] GetLocalServers(IPAddressEX.LanProtocolEnum protocol, int timeoutMs)
        {
            List<IPAddressEX> servers = new List<IPAddressEX>();
            Dictionary<uint, IPAddressEX.LanProtocolEnum> asked = new Dictionary<uint, IPAddressEX.LanProtocolEnum>();

            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = true;
                int port = PortMapperPort();
                foreach (IPAddressEX.LanProtocolEnum one in new[] { IPAddressEX.LanProtocolEnum.VXI11, IPAddressEX.LanProtocolEnum.SiclLan })
                {
                    if (protocol != IPAddressEX.LanProtocolEnum.Both && protocol != one)
                    {
                        continue;
                    }
                    uint xid = (uint)System.Threading.Interlocked.Increment(ref s_xid);
                    asked[xid] = one;
                    byte[] call = MakeGetPortCall(xid, one == IPAddressEX.LanProtocolEnum.SiclLan ? SiclLanProgram : Vxi11CoreProgram, ServerVersion, IpProtocolTcp);
                    try
                    {
                        udp.Send(call, call.Length, new IPEndPoint(IPAddress.Parse("127.255.255.255"), port));
                    }
                    catch (SocketException)
                    {
                    }
                }

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                    {
                        break;
                    }
                    udp.Client.ReceiveTimeout = remaining;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply;
                    try
                    {
                        reply = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    uint replyXid;
                    IPAddressEX.LanProtocolEnum replyProtocol;
                    if (GetPortFromReply(reply, 0, reply.Length, out replyXid) == 0 || !asked.TryGetValue(replyXid, out replyProtocol))
                    {
                        continue;
                    }
                    IPAddressEX known = servers.Find(s => s.IpAddress.Equals(from.Address));
                    if (known == null)
                    {
                        servers.Add(new IPAddressEX(from.Address, replyProtocol));
                    }
                    else if (known.Protocol != replyProtocol)
                    {
                        known.Protocol = IPAddressEX.LanProtocolEnum.Both;
                    }
                }
            }
            return servers.ToArray();
        }

        /// <summary>The port mappers' port: the setting ACE_PORTMAP_PORT, else 111.</summary>
        public static int PortMapperPort()
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable(PortMapperPortSetting), out port) ? port : 111;
        }

        /// <summary>A port-mapper GETPORT call (RPC version 2, null credential and verifier) for the port of program/version over protocol.</summary>
        public static byte[] MakeGetPortCall(uint xid, uint program, uint version, uint protocol)
        {
            uint[] words = { xid, 0, 2, PortMapperProgram, PortMapperVersion, PortMapperGetPort, 0, 0, 0, 0,
                             program, version, protocol, 0 };
            byte[] call = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
            {
                PutWord(call, i * 4, words[i]);
            }
            return call;
        }

        /// <summary>
        /// The port that an accepted, successful GETPORT reply (its first length bytes, from offset start) names;
        /// 0 for any other reply. xid is the reply's.
        /// </summary>
        public static uint GetPortFromReply(byte[] reply, int start, int length, out uint xid)
        {
            xid = 0;
            if (length < start + 24)
            {
                return 0;
            }
            xid = GetWord(reply, start);
            if (GetWord(reply, start + 4) != 1 || GetWord(reply, start + 8) != 0)   // REPLY, MSG_ACCEPTED
            {
                return 0;
            }
            int offset = start + 20 + (int)((GetWord(reply, start + 16) + 3) & ~3u);    // past the verifier (flavor, length, body)
            return offset + 8 <= length && GetWord(reply, offset) == 0 ? GetWord(reply, offset + 4) : 0;   // SUCCESS, port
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

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// Finds the LAN servers near this machine: a port-mapper GETPORT call (ONC RPC over UDP) for
    /// the VXI-11 core program or the SICL-LAN program, broadcast to the configured targets; every
    /// host whose port mapper knows the program is a server.
    /// Settings (environment): ACE_LAN_BROADCAST, the broadcast addresses to ask, comma separated
    /// (default 127.255.255.255: this machine only); ACE_PORTMAP_PORT, the port-mapper port (111).
    /// </summary>
    public static class GetServerList
    {
        public const string BroadcastSetting = "ACE_LAN_BROADCAST";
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
                    byte[] call = MakeGetPortCall(xid, one == IPAddressEX.LanProtocolEnum.SiclLan ? SiclLanProgram : Vxi11CoreProgram);
                    foreach (IPAddress target in BroadcastTargets())
                    {
                        try
                        {
                            udp.Send(call, call.Length, new IPEndPoint(target, port));
                        }
                        catch (SocketException)
                        {
                        }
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
                    if (!IsServerReply(reply, out replyXid) || !asked.TryGetValue(replyXid, out replyProtocol))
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

        private static int PortMapperPort()
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable(PortMapperPortSetting), out port) ? port : 111;
        }

        private static List<IPAddress> BroadcastTargets()
        {
            List<IPAddress> targets = new List<IPAddress>();
            string setting = Environment.GetEnvironmentVariable(BroadcastSetting);
            foreach (string entry in (string.IsNullOrEmpty(setting) ? "127.255.255.255" : setting).Split(','))
            {
                IPAddress address;
                if (IPAddress.TryParse(entry.Trim(), out address))
                {
                    targets.Add(address);
                }
            }
            return targets;
        }

        private static byte[] MakeGetPortCall(uint xid, uint program)
        {
            // xid, CALL, RPC version 2, port mapper program/version/GETPORT, null credential and
            // verifier, then the mapping asked for: program, version, protocol, port 0.
            uint[] words = { xid, 0, 2, PortMapperProgram, PortMapperVersion, PortMapperGetPort, 0, 0, 0, 0,
                             program, ServerVersion, IpProtocolTcp, 0 };
            byte[] call = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
            {
                PutWord(call, i * 4, words[i]);
            }
            return call;
        }

        /// <summary>True for an accepted, successful GETPORT reply that names a nonzero port.</summary>
        private static bool IsServerReply(byte[] reply, out uint xid)
        {
            xid = 0;
            if (reply.Length < 24)
            {
                return false;
            }
            xid = GetWord(reply, 0);
            if (GetWord(reply, 4) != 1 || GetWord(reply, 8) != 0)   // REPLY, MSG_ACCEPTED
            {
                return false;
            }
            int offset = 20 + (int)((GetWord(reply, 16) + 3) & ~3u);    // past the verifier (flavor, length, body)
            if (reply.Length < offset + 8)
            {
                return false;
            }
            return GetWord(reply, offset) == 0 && GetWord(reply, offset + 4) != 0;   // SUCCESS, port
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

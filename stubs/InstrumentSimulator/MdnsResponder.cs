// Stand-in for a LAN instrument's multicast DNS responder (RFC 6762/6763): announces its LXI and raw-SCPI services on the loopback interface only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentSimulator
{
    internal sealed class MdnsResponder
    {
        internal const string InstanceName = "Instrument Simulator";
        internal const string HostName = "instrument-simulator.local";
        private const string LxiService = "_lxi._tcp.local", ScpiService = "_scpi-raw._tcp.local";
        private const int TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, TypeAny = 255, Ttl = 120;

        private static readonly IPAddress s_group = IPAddress.Parse("224.0.0.251");

        private readonly Socket _socket;
        private readonly IPEndPoint _groupEndPoint;
        private readonly IPAddress _address;
        private readonly Dictionary<string, int> _services;

        /// <summary>
        /// Joins the mDNS group on the loopback interface at the given port (5353 in real networks) and answers for the
        /// instrument at address: its LXI web server (port 80) and its SCPI socket.
        /// </summary>
        internal MdnsResponder(int port, IPAddress address, int scpiPort)
        {
            _address = address;
            _services = new Dictionary<string, int> { { LxiService, 80 }, { ScpiService, scpiPort } };
            _groupEndPoint = new IPEndPoint(s_group, port);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(new IPEndPoint(IPAddress.Any, port));
            _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(s_group, IPAddress.Loopback));
            _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
        }

        internal void Start()
        {
            foreach (string service in _services.Keys)
            {
                Send(Answer(service, Ttl));     // announce at start
            }
            new Thread(Serve) { IsBackground = true, Name = "MdnsResponder" }.Start();
        }

        private void Serve()
        {
            byte[] buffer = new byte[9000];
            while (true)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = _socket.ReceiveFrom(buffer, ref from);
                    foreach (string service in AskedServices(buffer, length))
                    {
                        Send(Answer(service, Ttl));
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        private void Send(byte[] message)
        {
            _socket.SendTo(message, _groupEndPoint);
        }

        /// <summary>The services of this instrument that a query asks about, by service type or instance name.</summary>
        private List<string> AskedServices(byte[] message, int length)
        {
            List<string> asked = new List<string>();
            if (length < 12 || (message[2] & 0x80) != 0)
            {
                return asked;      // too short, or a response
            }
            int questions = (message[4] << 8) | message[5];
            int offset = 12;
            for (int i = 0; i < questions && offset < length; i++)
            {
                string name = ReadName(message, length, ref offset).ToLowerInvariant();
                int type = offset + 1 < length ? (message[offset] << 8) | message[offset + 1] : 0;
                offset += 4;
                foreach (string service in _services.Keys)
                {
                    bool byType = name == service && (type == TypePtr || type == TypeAny);
                    bool byInstance = name == (InstanceName + "." + service).ToLowerInvariant();
                    if ((byType || byInstance) && !asked.Contains(service))
                    {
                        asked.Add(service);
                    }
                }
            }
            return asked;
        }

        /// <summary>A response with the service's PTR, SRV and TXT records and the host's A record.</summary>
        private byte[] Answer(string service, int ttl)
        {
            string instance = InstanceName + "." + service;
            string[] idn = ScpiServer.Identity.Split(',');
            List<byte> txt = new List<byte>();
            foreach (string field in new[] { "txtvers=1", "Manufacturer=" + idn[0], "Model=" + idn[1], "SerialNumber=" + idn[2], "FirmwareVersion=" + idn[3], "path=/lxi/identification" })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(field);
                txt.Add((byte)bytes.Length);
                txt.AddRange(bytes);
            }
            List<byte> srv = new List<byte> { 0, 0, 0, 0, (byte)(_services[service] >> 8), (byte)_services[service] };
            srv.AddRange(Name(HostName));

            List<byte> message = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0 };    // authoritative response, 4 answers
            AddRecord(message, service, TypePtr, ttl, Name(instance));
            AddRecord(message, instance, TypeSrv, ttl, srv.ToArray());
            AddRecord(message, instance, TypeTxt, ttl, txt.ToArray());
            AddRecord(message, HostName, TypeA, ttl, _address.GetAddressBytes());
            return message.ToArray();
        }

        private static void AddRecord(List<byte> message, string name, int type, int ttl, byte[] data)
        {
            message.AddRange(Name(name));
            message.AddRange(new byte[] { 0, (byte)type, 0, 1, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl, (byte)(data.Length >> 8), (byte)data.Length });
            message.AddRange(data);
        }

        private static byte[] Name(string name)
        {
            List<byte> bytes = new List<byte>();
            int dot = name.IndexOf("._", StringComparison.Ordinal);
            List<string> labels = new List<string>();
            if (dot > 0 && name.Substring(0, dot).Contains("."))
            {
                labels.Add(name.Substring(0, dot));     // an instance label may itself hold dots
                name = name.Substring(dot + 1);
            }
            labels.AddRange(name.Split('.'));
            foreach (string label in labels)
            {
                byte[] text = Encoding.UTF8.GetBytes(label);
                bytes.Add((byte)text.Length);
                bytes.AddRange(text);
            }
            bytes.Add(0);
            return bytes.ToArray();
        }

        /// <summary>Reads a (possibly compressed) domain name; offset moves past it.</summary>
        private static string ReadName(byte[] message, int length, ref int offset)
        {
            StringBuilder name = new StringBuilder();
            int at = offset;
            bool jumped = false;
            for (int hops = 0; at < length && hops < 64; hops++)
            {
                int size = message[at];
                if (size == 0)
                {
                    at++;
                    break;
                }
                if ((size & 0xC0) == 0xC0)
                {
                    if (at + 1 >= length)
                    {
                        break;
                    }
                    if (!jumped)
                    {
                        offset = at + 2;
                        jumped = true;
                    }
                    at = ((size & 0x3F) << 8) | message[at + 1];
                    continue;
                }
                if (name.Length > 0)
                {
                    name.Append('.');
                }
                name.Append(Encoding.UTF8.GetString(message, at + 1, Math.Min(size, length - at - 1)));
                at += 1 + size;
            }
            if (!jumped)
            {
                offset = at;
            }
            return name.ToString();
        }
    }
}

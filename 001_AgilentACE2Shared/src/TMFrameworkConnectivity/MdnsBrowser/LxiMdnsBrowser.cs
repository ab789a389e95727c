/*
 * Browses multicast DNS for LXI services and keeps two caches guarded by s_lock: service instances
 * learned from PTR answers, and host addresses learned from A answers. The event accessor opens
 * the socket and starts one background thread on the first subscription, replays already-announced
 * instances to each new subscriber, and tears everything down when the last handler leaves. Each
 * pass of the thread may send a PTR query, with the interval doubling from 1 s up to 60 s, then
 * waits up to 250 ms for a datagram from a loopback source. It parses that datagram under the
 * lock, then sends follow-up queries and raises events outside the lock. An instance is reported
 * as appeared once its SRV target is known, and as gone when its TTL runs out.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Agilent.TMFramework.Connectivity.MdnsBrowser
{
    /// <summary>
    /// Browses multicast DNS (RFC 6762/6763) for the LXI service types and tells its subscribers
    /// when an instrument's service appears or goes away. It runs while anyone subscribes, on the
    /// loopback interface only (this machine's instruments). Setting (environment): ACE_MDNS_PORT,
    /// the mDNS port (default 5353).
    /// </summary>
    public static class LxiMdnsBrowser
    {
        public const string PortSetting = "ACE_MDNS_PORT";

        /// <summary>
        /// DNS record type codes: A, PTR, TXT, SRV, and TypeAny, which asks for every record of a
        /// name.
        /// </summary>
        private const int TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, TypeAny = 255;
        /// <summary>
        /// Caps the query backoff: the intervals run 1, 2, 4, 8, 16, 32 s and then stay at 60 s.
        /// </summary>
        private const int MaxQueryIntervalMs = 60000;

        /// <summary>
        /// The IPv4 multicast group that mDNS uses.
        /// </summary>
        private static readonly IPAddress s_group = IPAddress.Parse("224.0.0.251");
        /// <summary>
        /// Guards every static field below, including the caches that the browser thread fills
        /// while parsing.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// The names carry no trailing dot and are compared with lower-cased names read from the
        /// wire, so they must stay lower-case.
        /// </summary>
        private static readonly Dictionary<LxiMdnsServiceType, string> s_serviceNames = new Dictionary<LxiMdnsServiceType, string>
        {
            { LxiMdnsServiceType.LxiDevice, "_lxi._tcp.local" },
            { LxiMdnsServiceType.RawScpi, "_scpi-raw._tcp.local" },
            { LxiMdnsServiceType.VXI11Instrument, "_vxi-11._tcp.local" },
            { LxiMdnsServiceType.HiSLIPInstrument, "_hislip._tcp.local" },
        };

        /// <summary>
        /// Backing delegate of the custom event; it is null exactly when no one subscribes, and
        /// Stop is called when it becomes null.
        /// </summary>
        private static EventHandler<LxiMdnsServiceChangedEventArgs> s_changed;
        private static LxiMdnsServiceType s_types = LxiMdnsServiceType.LxiDevice;
        private static int s_adapterIndex;
        /// <summary>
        /// Browse compares its own socket with this field to learn whether Stop or a restart has
        /// replaced it.
        /// </summary>
        private static Socket s_socket;
        private static Thread s_thread;

        // Known service instances by lower-case full name, and host addresses by lower-case host name.
        private static readonly Dictionary<string, Instance> s_instances = new Dictionary<string, Instance>();
        /// <summary>
        /// Filled from every A record seen and read by MakeService through an instance's SRV
        /// target.
        /// </summary>
        private static readonly Dictionary<string, IPAddress> s_hosts = new Dictionary<string, IPAddress>();

        private class Instance
        {
            public string FullName;
            /// <summary>
            /// The part of the full name before "._", e.g. "MyInst" from "MyInst._lxi._tcp.local".
            /// </summary>
            public string Label;
            public LxiMdnsServiceType Type;
            /// <summary>
            /// Null until an SRV record arrives; a non-null target is what makes the instance ready
            /// to announce.
            /// </summary>
            public string Target;
            public int Port;
            public List<LxiMdnsTxtField> Txt = new List<LxiMdnsTxtField>();
            public DateTime Expires;
            /// <summary>
            /// Set once the appearance has been reported, so that expiry reports a disappearance
            /// only for announced instances.
            /// </summary>
            public bool Announced;
            /// <summary>
            /// Set once a follow-up TypeAny query has been sent, and never cleared, so each
            /// instance is asked about at most once until the caches are cleared.
            /// </summary>
            public bool Asked;
        }

        /// <summary>Raised on the browser's thread when a monitored service appears or goes away.</summary>
        public static event EventHandler<LxiMdnsServiceChangedEventArgs> LxiMdnsServiceChanged
        {
            add
            {
                // Snapshots the announced instances under the lock so that the new handler can be
                // told about them without holding the lock.
                List<LxiMdnsServiceChangedEventArgs> known = new List<LxiMdnsServiceChangedEventArgs>();
                lock (s_lock)
                {
                    s_changed += value;
                    foreach (Instance instance in s_instances.Values)
                    {
                        if (instance.Announced)
                        {
                            known.Add(new LxiMdnsServiceChangedEventArgs(MakeService(instance), s_adapterIndex, true));
                        }
                    }
                    Start();
                }
                foreach (LxiMdnsServiceChangedEventArgs args in known)
                {
                    // Each replay goes only to the new handler, as its own work item, so replays
                    // can run in any order and alongside live events from the browser thread.
                    ThreadPool.QueueUserWorkItem(_ => Deliver(value, args));
                }
            }
            remove
            {
                lock (s_lock)
                {
                    s_changed -= value;
                    if (s_changed == null)
                    {
                        Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the adapter index reported with the changes and the service types to watch; the
        /// adapter's address is not used (browsing stays on the loopback interface).
        /// </summary>
        public static void ConfigureServiceMonitoring(int adapterIndex, byte[] adapterAddress, LxiMdnsServiceType serviceTypes)
        {
            lock (s_lock)
            {
                s_adapterIndex = adapterIndex;
                s_types = serviceTypes;
                // Restarts only a running browser so that the new types apply with a new socket
                // and empty caches; when idle, the values wait for the next Start.
                if (s_thread != null)
                {
                    Stop();
                    Start();
                }
            }
        }

        private static int ConfiguredPort()
        {
            int port;
            // An unset or non-numeric setting gives 5353.
            return int.TryParse(Environment.GetEnvironmentVariable(PortSetting), out port) ? port : 5353;
        }

        // Called with s_lock held.
        private static void Start()
        {
            if (s_thread != null)
            {
                return;
            }
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Allows the bind even when another socket on the host already uses the port.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, ConfiguredPort()));
            // Joins the group on the loopback interface only.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(s_group, IPAddress.Loopback));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            // Delivers multicast sent on this host back to local sockets, so queries and answers
            // between local processes are received.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            // The short timeout wakes the loop so that it can send queries that are due and check
            // expiries.
            socket.ReceiveTimeout = 250;
            s_socket = socket;
            // The thread keeps its own socket reference so that it can tell when it has been
            // superseded.
            s_thread = new Thread(() => Browse(socket)) { IsBackground = true, Name = "LxiMdnsBrowser" };
            s_thread.Start();
        }

        // Called with s_lock held.
        private static void Stop()
        {
            Thread thread = s_thread;
            if (thread == null)
            {
                return;
            }
            s_thread = null;
            // Closing the socket makes a pending ReceiveFrom fail, which ends Browse through its
            // exception handlers.
            s_socket.Close();
            s_socket = null;
            // The caches are dropped without reporting disappearances; after the next Start,
            // instances are announced again.
            s_instances.Clear();
            s_hosts.Clear();
            // Skipped on the browser thread itself (a handler that unsubscribes during Deliver),
            // because joining itself would only wait out the timeout.
            if (thread != Thread.CurrentThread)
            {
                thread.Join(1000);
            }
        }

        private static void Browse(Socket socket)
        {
            int interval = 1000;
            // The first query is sent at once.
            DateTime nextQuery = DateTime.UtcNow;
            byte[] buffer = new byte[9000];
            EndPoint mdns = new IPEndPoint(s_group, ConfiguredPort());
            while (true)
            {
                try
                {
                    if (DateTime.UtcNow >= nextQuery)
                    {
                        socket.SendTo(MakeQuery(WatchedServiceNames(), TypePtr), mdns);
                        nextQuery = DateTime.UtcNow.AddMilliseconds(interval);
                        // Sends fall at 0, 1, 3, 7, 15 s and so on from the start, and then every
                        // 60 s.
                        interval = Math.Min(interval * 2, MaxQueryIntervalMs);
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = 0;
                    try
                    {
                        length = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    {
                    }
                    if (!IPAddress.IsLoopback(((IPEndPoint)from).Address))
                    {
                        length = 0;     // this machine only: answers from elsewhere do not count
                    }
                    List<LxiMdnsServiceChangedEventArgs> changes = new List<LxiMdnsServiceChangedEventArgs>();
                    List<string> unresolved = new List<string>();
                    lock (s_lock)
                    {
                        // The socket has been replaced by Stop or a restart, so this thread quits
                        // without touching the new caches.
                        if (s_socket != socket)
                        {
                            return;
                        }
                        if (length > 0)
                        {
                            ReadResponse(buffer, length, unresolved);
                        }
                        // Runs on every pass, timeouts included, so expiries are noticed within
                        // about 250 ms.
                        CollectChanges(changes);
                    }
                    if (unresolved.Count > 0)
                    {
                        // Asks for every record of instances whose SRV was missing from the
                        // response; their answers come back through this loop.
                        socket.SendTo(MakeQuery(unresolved, TypeAny), mdns);
                    }
                    foreach (LxiMdnsServiceChangedEventArgs args in changes)
                    {
                        // Reads s_changed outside the lock; a delegate is immutable, so this pass
                        // gets a complete handler list even if a subscription changes meanwhile.
                        Deliver(s_changed, args);
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // Any other socket error ends the thread if it has been superseded; otherwise
                    // it pauses and tries again.
                    lock (s_lock)
                    {
                        if (s_socket != socket)
                        {
                            return;
                        }
                    }
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Calls each handler separately with a null sender, so an exception from one does not keep
        /// the others from running.
        /// </summary>
        private static void Deliver(EventHandler<LxiMdnsServiceChangedEventArgs> handler, LxiMdnsServiceChangedEventArgs args)
        {
            if (handler == null)
            {
                return;
            }
            foreach (EventHandler<LxiMdnsServiceChangedEventArgs> one in handler.GetInvocationList())
            {
                try
                {
                    one(null, args);
                }
                catch (Exception)
                {
                    // A subscriber's fault must not stop the browser.
                }
            }
        }

        private static List<string> WatchedServiceNames()
        {
            List<string> names = new List<string>();
            lock (s_lock)
            {
                foreach (KeyValuePair<LxiMdnsServiceType, string> entry in s_serviceNames)
                {
                    // s_types is a set of flags, so several names can be queried in one message.
                    if ((s_types & entry.Key) != 0)
                    {
                        names.Add(entry.Value);
                    }
                }
            }
            return names;
        }

        // Called with s_lock held: finds what appeared (complete and not yet told) and what went away.
        private static void CollectChanges(List<LxiMdnsServiceChangedEventArgs> changes)
        {
            DateTime now = DateTime.UtcNow;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (Instance instance in new List<Instance>(s_instances.Values))
            {
                if (instance.Expires <= now)
                {
                    s_instances.Remove(instance.FullName.ToLowerInvariant());
                    // Instances that never got a target expire without an event.
                    if (instance.Announced)
                    {
                        changes.Add(new LxiMdnsServiceChangedEventArgs(MakeService(instance), s_adapterIndex, false));
                    }
                }
                else if (!instance.Announced && instance.Target != null)
                {
                    // Set here so that the next pass does not report the same appearance again.
                    instance.Announced = true;
                    changes.Add(new LxiMdnsServiceChangedEventArgs(MakeService(instance), s_adapterIndex, true));
                }
            }
        }

        private static LxiMdnsService MakeService(Instance instance)
        {
            IPAddress address;
            // Target is non-null for every instance passed here, since only announced instances,
            // or ones with a target, reach this method; the address is left empty if no A record
            // has been seen for the target yet, and an address that arrives later brings no new
            // event.
            s_hosts.TryGetValue(instance.Target.ToLowerInvariant(), out address);
            return new LxiMdnsService
            {
                ServiceName = instance.Label,
                ServiceType = instance.Type,
                HostName = instance.Target + ".",
                HostIpAddress = address == null ? string.Empty : address.ToString(),
                Port = instance.Port,
                TxtFields = new List<LxiMdnsTxtField>(instance.Txt),
            };
        }

        // Called with s_lock held. Reads the records of one mDNS response into the caches.
        private static void ReadResponse(byte[] message, int length, List<string> unresolved)
        {
            // The header is 12 bytes; the high bit of byte 2 marks a response.
            if (length < 12 || (message[2] & 0x80) == 0)
            {
                return;     // too short, or a query
            }
            int questions = (message[4] << 8) | message[5];
            // Answer, authority and additional counts are summed, so records in every section are
            // read.
            int records = ((message[6] << 8) | message[7]) + ((message[8] << 8) | message[9]) + ((message[10] << 8) | message[11]);
            int offset = 12;
            for (int i = 0; i < questions; i++)
            {
                ReadName(message, length, ref offset);
                // Skips the question's type and class.
                offset += 4;
            }
            List<int[]> parsed = new List<int[]>();     // type, ttl, data offset, data length, name index
            List<string> names = new List<string>();
            for (int i = 0; i < records && offset + 10 <= length; i++)
            {
                string name = ReadName(message, length, ref offset);
                if (offset + 10 > length)
                {
                    break;
                }
                // The fixed part after the name is type (2), class (2), TTL (4) and data length
                // (2); class is ignored.
                int type = (message[offset] << 8) | message[offset + 1];
                // The TTL is an unsigned 32-bit value, clamped to int.MaxValue to fit in an int.
                int ttl = (int)Math.Min(int.MaxValue, ((uint)message[offset + 4] << 24) | ((uint)message[offset + 5] << 16) | ((uint)message[offset + 6] << 8) | message[offset + 7]);
                int dataLength = (message[offset + 8] << 8) | message[offset + 9];
                int data = offset + 10;
                // Moves past the data whatever the type, so the next record starts aligned.
                offset = data + dataLength;
                if (offset > length)
                {
                    break;
                }
                names.Add(name.ToLowerInvariant());
                parsed.Add(new[] { type, ttl, data, dataLength, names.Count - 1 });
            }

            // Pointers first, so that the service records of the same message find their instance.
            List<Instance> pointed = new List<Instance>();
            Instance instance;
            foreach (int[] record in parsed)
            {
                // Only PTR records whose owner is a watched service name are used here.
                LxiMdnsServiceType serviceType = record[0] == TypePtr ? TypeOfServiceName(names[record[4]]) : LxiMdnsServiceType.ProtocolNotDefined;
                if (serviceType == LxiMdnsServiceType.ProtocolNotDefined)
                {
                    continue;
                }
                int at = record[2];
                // Reads the PTR data, which is the instance's full name, through its own offset
                // copy.
                string fullName = ReadName(message, length, ref at);
                string instanceKey = fullName.ToLowerInvariant();
                if (!s_instances.TryGetValue(instanceKey, out instance))
                {
                    // A goodbye for an unknown instance is ignored rather than creating it.
                    if (record[1] == 0)
                    {
                        continue;
                    }
                    instance = new Instance { FullName = fullName, Type = serviceType, Label = FirstLabel(fullName) };
                    s_instances[instanceKey] = instance;
                }
                instance.Expires = DateTime.UtcNow.AddSeconds(record[1]);     // a goodbye (TTL 0) expires it now
                pointed.Add(instance);
            }
            foreach (int[] record in parsed)
            {
                int data = record[2];
                int dataLength = record[3];
                string key = names[record[4]];
                switch (record[0])
                {
                    case TypeSrv:
                        // SRV data is priority (2), weight (2), port (2) and then the target name;
                        // 7 bytes covers the port plus one name byte.
                        if (s_instances.TryGetValue(key, out instance) && dataLength >= 7)
                        {
                            instance.Port = (message[data + 4] << 8) | message[data + 5];
                            int target = data + 6;
                            instance.Target = ReadName(message, length, ref target);
                        }
                        break;
                    case TypeTxt:
                        if (s_instances.TryGetValue(key, out instance))
                        {
                            // Each TXT record replaces the whole field list.
                            instance.Txt = ReadTxt(message, data, dataLength);
                        }
                        break;
                    case TypeA:
                        // Addresses are kept for any host, watched or not, until Stop clears the
                        // cache.
                        if (dataLength == 4)
                        {
                            byte[] bytes = new byte[4];
                            Array.Copy(message, data, bytes, 0, 4);
                            s_hosts[key] = new IPAddress(bytes);
                        }
                        break;
                }
            }
            foreach (Instance one in pointed)
            {
                // Only instances named in this message that still lack a target, have not been
                // asked about and have not expired get a follow-up.
                if (one.Target == null && !one.Asked && one.Expires > DateTime.UtcNow)
                {
                    one.Asked = true;
                    unresolved.Add(one.FullName);
                }
            }
        }

        private static LxiMdnsServiceType TypeOfServiceName(string name)
        {
            foreach (KeyValuePair<LxiMdnsServiceType, string> entry in s_serviceNames)
            {
                // Types not selected in s_types give ProtocolNotDefined, so their records are
                // ignored.
                if ((s_types & entry.Key) != 0 && entry.Value == name)
                {
                    return entry.Key;
                }
            }
            return LxiMdnsServiceType.ProtocolNotDefined;
        }

        private static string FirstLabel(string fullName)
        {
            int dot = fullName.IndexOf("._", StringComparison.Ordinal);
            // A name with no "._" after its first character is used whole.
            return dot > 0 ? fullName.Substring(0, dot) : fullName;
        }

        private static List<LxiMdnsTxtField> ReadTxt(byte[] message, int offset, int length)
        {
            List<LxiMdnsTxtField> fields = new List<LxiMdnsTxtField>();
            int end = offset + length;
            while (offset < end)
            {
                int size = message[offset++];
                // A zero-length string or one that overruns the record ends the list.
                if (size == 0 || offset + size > end)
                {
                    break;
                }
                string entry = Encoding.UTF8.GetString(message, offset, size);
                offset += size;
                int equals = entry.IndexOf('=');
                // "model=X" gives ("model", "X"); an entry with no '=' gets an empty value.
                fields.Add(equals < 0 ? new LxiMdnsTxtField(entry, string.Empty) : new LxiMdnsTxtField(entry.Substring(0, equals), entry.Substring(equals + 1)));
            }
            return fields;
        }

        /// <summary>Reads a (possibly compressed) domain name; offset moves past it.</summary>
        private static string ReadName(byte[] message, int length, ref int offset)
        {
            StringBuilder name = new StringBuilder();
            int at = offset;
            bool jumped = false;
            // The 64-step cap stops compression pointers that loop.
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
                        // After the first pointer, the name's bytes in the message end 2 bytes
                        // past it, whatever the pointer leads to.
                        offset = at + 2;
                        jumped = true;
                    }
                    // The low 14 bits of the two bytes are an offset from the start of the
                    // message.
                    at = ((size & 0x3F) << 8) | message[at + 1];
                    continue;
                }
                if (at + 1 + size > length)
                {
                    break;
                }
                if (name.Length > 0)
                {
                    name.Append('.');
                }
                name.Append(Encoding.UTF8.GetString(message, at + 1, size));
                at += 1 + size;
            }
            if (!jumped)
            {
                offset = at;
            }
            return name.ToString();
        }

        private static byte[] MakeQuery(List<string> names, int type)
        {
            // ID and flags are zero; only the low byte of the question count is set, so at most
            // 255 names fit.
            List<byte> query = new List<byte> { 0, 0, 0, 0, 0, (byte)names.Count, 0, 0, 0, 0, 0, 0 };
            foreach (string name in names)
            {
                foreach (string label in name.Split('.'))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(label);
                    query.Add((byte)bytes.Length);
                    query.AddRange(bytes);
                }
                // The zero ends the name, then the 16-bit type and class 1 (IN) follow.
                query.AddRange(new byte[] { 0, 0, (byte)type, 0, 1 });
            }
            return query.ToArray();
        }
    }
}

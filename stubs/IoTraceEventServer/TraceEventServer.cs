// Stand-in for the I/O libraries' trace event server (a host): one loopback UDP datagram per trace record.
namespace IoTraceEventServer
{
    using System;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public enum TraceRecordKind { ClientSend, ClientReceive, ServerSend }

    /// <summary>One traced I/O event: a call entering the library (ClientSend) or its reply. A reply carries
    /// the input time of the call it answers and the time the call took.</summary>
    public class TraceRecord
    {
        public TraceRecordKind Kind { get; set; }
        public string MethodName { get; set; }
        public string Address { get; set; }
        public string AppName { get; set; }
        public long ElapsedNS { get; set; }
        public DateTime InputTime { get; set; }
        public DateTime Time { get; set; }

        public string ToLine()
        {
            return string.Join("\t", Kind, MethodName, Address, AppName, ElapsedNS.ToString(CultureInfo.InvariantCulture),
                InputTime.Ticks.ToString(CultureInfo.InvariantCulture), Time.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        public static TraceRecord Parse(string line)
        {
            string[] f = line.Split('\t');
            return new TraceRecord
            {
                Kind = (TraceRecordKind)Enum.Parse(typeof(TraceRecordKind), f[0]),
                MethodName = f[1],
                Address = f[2],
                AppName = f[3],
                ElapsedNS = long.Parse(f[4], CultureInfo.InvariantCulture),
                InputTime = new DateTime(long.Parse(f[5], CultureInfo.InvariantCulture)),
                Time = new DateTime(long.Parse(f[6], CultureInfo.InvariantCulture))
            };
        }
    }

    /// <summary>Where the server listens: 127.0.0.1 and Port (environment IO_TRACE_PORT, else 47017).</summary>
    public static class TraceEventServer
    {
        public static int Port { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("IO_TRACE_PORT"), out int p) ? p : 47017;

        /// <summary>Called by a traced program for each I/O event.</summary>
        public static void Send(TraceRecord record)
        {
            byte[] data = Encoding.UTF8.GetBytes(record.ToLine());
            using (UdpClient client = new UdpClient())
            {
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, Port));
            }
        }
    }

    /// <summary>Receives the records sent to a port, on a background thread, until stopped.</summary>
    public class TraceListener
    {
        private readonly int port;
        private UdpClient client;

        public TraceListener(int port) { this.port = port; }

        public event Action<TraceRecord> RecordReceived;

        public void Start()
        {
            client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            UdpClient running = client;
            new Thread(() => Receive(running)) { IsBackground = true, Name = "IoTraceListener" }.Start();
        }

        public void Stop()
        {
            if (client != null) client.Close();
            client = null;
        }

        private void Receive(UdpClient running)
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try { data = running.Receive(ref from); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                Action<TraceRecord> handler = RecordReceived;
                if (handler != null) handler(TraceRecord.Parse(Encoding.UTF8.GetString(data)));
            }
        }
    }
}

// Stand-in for a SCPI instrument on the LAN: answers *IDN? and *STB? and echoes every other query, one line per message.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentSimulator
{
    internal sealed class ScpiServer : IDisposable
    {
        /// <summary>The reply to *IDN?: manufacturer, model, serial number, firmware.</summary>
        internal const string Identity = "VISA-STANDIN,INSTRUMENT-SIMULATOR,0,1.0";

        /// <summary>
        /// The reply to *STB?, the status byte (IEEE 488.2): 0, since each reply leaves at once (no message waits
        /// in the output queue, MAV) and no standard event is enabled (ESB).
        /// </summary>
        internal const string StatusByte = "0";

        private readonly TcpListener _listener;

        internal ScpiServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        internal int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        internal void Start()
        {
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        /// <summary>
        /// The reply to one program message, or null for a command (a message that is not a query).
        /// </summary>
        internal static string Respond(string message)
        {
            if (message.Equals("*IDN?", StringComparison.OrdinalIgnoreCase))
                return Identity;
            if (message.Equals("*STB?", StringComparison.OrdinalIgnoreCase))
                return StatusByte;
            return message.EndsWith("?", StringComparison.Ordinal) ? message : null;
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string reply = Respond(line.Trim());
                        if (reply != null)
                            writer.WriteLine(reply);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }
    }
}

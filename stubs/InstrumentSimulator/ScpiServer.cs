// Stand-in for a SCPI instrument on the LAN: answers *IDN? and *STB? and echoes every other query, one line per message.
using System;
using System.Collections.Generic;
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
        /// The status byte *STB? answers (IEEE 488.2): the message-available bit (MAV) while a reply waits in the output
        /// queue, that is while earlier queries of the same message are answered (the reply leaves at the message's end);
        /// no standard event is enabled (ESB).
        /// </summary>
        internal static int StatusByte(bool replyWaiting)
        {
            return replyWaiting ? 0x10 : 0;
        }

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
        /// The reply to one program message, or null when it holds no query. Its units (separated by ';') are answered in
        /// turn and the replies joined by ';': *IDN? with the identity, *STB? with the status byte, any other query (its
        /// header ends in '?', with or without parameters) with the unit itself.
        /// </summary>
        internal static string Respond(string message)
        {
            var replies = new List<string>();
            foreach (string unit in Units(message))
            {
                string header = unit.Split(' ', '\t')[0];
                if (header.Equals("*IDN?", StringComparison.OrdinalIgnoreCase))
                    replies.Add(Identity);
                else if (header.Equals("*STB?", StringComparison.OrdinalIgnoreCase))
                    replies.Add(StatusByte(replies.Count > 0).ToString());
                else if (header.EndsWith("?", StringComparison.Ordinal))
                    replies.Add(unit);
            }
            return replies.Count > 0 ? string.Join(";", replies) : null;
        }

        /// <summary>The message's units: split at each ';' outside quoted strings, trimmed, empty ones left out.</summary>
        private static IEnumerable<string> Units(string message)
        {
            char quote = '\0';
            int start = 0;
            for (int i = 0; i <= message.Length; i++)
            {
                char c = i < message.Length ? message[i] : ';';
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == ';')
                {
                    string unit = message.Substring(start, Math.Min(i, message.Length) - start).Trim();
                    if (unit.Length > 0)
                        yield return unit;
                    start = i + 1;
                }
            }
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

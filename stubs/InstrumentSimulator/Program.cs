// Stand-in for LAN instruments: starts the simulated services on 127.0.0.1 and runs until it is stopped.
using System;
using System.Net;
using System.Threading;

namespace InstrumentSimulator
{
    internal static class Program
    {
        /// <summary>
        /// InstrumentSimulator PORT [--portmap N] [--lxi] [--mdns N]: serves SCPI on 127.0.0.1:PORT (0 picks a free port)
        /// and prints "SCPI 127.0.0.1:&lt;port&gt;" once it listens. The options add the LAN instrument's other faces, each
        /// printing one line: a VXI-11 port mapper on UDP port N, the LXI web pages on 127.0.0.1:80, mDNS on loopback port N.
        /// Stop it with Ctrl-C or by ending the process.
        /// </summary>
        private static int Main(string[] args)
        {
            int port, portMapperPort = -1, mdnsPort = -1;
            bool lxi = false;
            if (args.Length < 1 || !int.TryParse(args[0], out port)
                || !ReadOptions(args, ref portMapperPort, ref lxi, ref mdnsPort))
            {
                Console.Error.WriteLine("usage: InstrumentSimulator PORT [--portmap N] [--lxi] [--mdns N]");
                return 2;
            }

            using (var scpi = new ScpiServer(port))
            {
                scpi.Start();
                Console.WriteLine("SCPI 127.0.0.1:" + scpi.Port);
                if (portMapperPort >= 0)
                {
                    var portMapper = new PortMapper(portMapperPort, scpi.Port);
                    portMapper.Start();
                    Console.WriteLine("PORTMAP 127.0.0.1:" + portMapper.Port);
                }
                if (lxi)
                {
                    var web = new LxiWebServer(IPAddress.Loopback, 80, scpi.Port);
                    web.Start();
                    Console.WriteLine("LXI http://127.0.0.1/");
                }
                if (mdnsPort >= 0)
                {
                    var mdns = new MdnsResponder(mdnsPort, IPAddress.Loopback, scpi.Port);
                    mdns.Start();
                    Console.WriteLine("MDNS " + mdnsPort);
                }
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private static bool ReadOptions(string[] args, ref int portMapperPort, ref bool lxi, ref int mdnsPort)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--lxi")
                    lxi = true;
                else if (args[i] == "--portmap" && i + 1 < args.Length && int.TryParse(args[i + 1], out portMapperPort))
                    i++;
                else if (args[i] == "--mdns" && i + 1 < args.Length && int.TryParse(args[i + 1], out mdnsPort))
                    i++;
                else
                    return false;
            }
            return true;
        }
    }
}

// Stand-in for LAN instruments: starts the simulated services on 127.0.0.1 and runs until it is stopped.
using System;
using System.Threading;

namespace InstrumentSimulator
{
    internal static class Program
    {
        /// <summary>
        /// InstrumentSimulator PORT: serves SCPI on 127.0.0.1:PORT (0 picks a free port) and prints
        /// "SCPI 127.0.0.1:&lt;port&gt;" once it listens. Stop it with Ctrl-C or by ending the process.
        /// </summary>
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: InstrumentSimulator PORT");
                return 2;
            }

            using (var scpi = new ScpiServer(port))
            {
                scpi.Start();
                Console.WriteLine("SCPI 127.0.0.1:" + scpi.Port);
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

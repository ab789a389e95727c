using System;
using System.IO;
using System.Threading;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// Stands in for the Windows service host: reads the settings (AceServer.ini beside the program, or the file named
    /// as the first argument), starts the server, serves its API on the bus and runs until Ctrl+C or the end of the
    /// process.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string settingsFile = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AceServer.ini");
            if (!File.Exists(settingsFile))
            {
                Console.Error.WriteLine("Settings file {0} not found", settingsFile);
                return 1;
            }
            // The agents block pool threads while they wait for instruments; the bus serves each call on a pool thread too.
            ThreadPool.SetMinThreads(64, 64);
            var settings = new AppConfig(settingsFile);
            CommMgr.Port = settings.BusPort;
            var log = new AceLog(settings);
            log.Message(string.Format("Starting with settings {0}", settingsFile), "Program");

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            using (var server = new AceServer(settings, log))
            {
                server.Start();
                CommMgr.instance.AddService(settings.ServiceName, new ApiServer(server).Actions());
                Console.WriteLine("Serving {0} on 127.0.0.1:{1}", settings.ServiceName, settings.BusPort);
                server.Run();
                Console.WriteLine("First scan done: {0} elements", server.Model.Count);
                log.Message(string.Format("First scan done: {0} elements", server.Model.Count), "Program");

                stopped.WaitOne();
                CommMgr.instance.RemoveService(settings.ServiceName);
                log.Message("Stopped", "Program");
            }
            return 0;
        }
    }
}

using System;
using System.Threading;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// The server's log: one line a message in the log file of the settings (tagged with the message's source),
    /// errors also on the console, indented by the nesting level the callers set.
    /// </summary>
    public class AceLog : IAceLog
    {
        private readonly IoLogToFile _file;
        private int _indent;

        public AceLog(AppConfig settings)
        {
            _file = IoLogToFile.CreateInstance(settings.LogFile, "AceServer", settings.LogFileMaxSize, settings.LogFileFlushAfterWrite);
        }

        public void Message(string msg)
        {
            _file.Message(new string(' ', 2 * Math.Max(0, _indent)) + msg);
        }

        public void Message(string msg, string source)
        {
            Message(string.Format("[{0}] {1}", source, msg));
        }

        public void Error(string msg, string source)
        {
            Message("ERROR " + msg, source);
            Console.Error.WriteLine("ERROR [{0}] {1}", source, msg);
        }

        public void Indent()
        {
            Interlocked.Increment(ref _indent);
        }

        public void Unindent()
        {
            Interlocked.Decrement(ref _indent);
        }
    }
}

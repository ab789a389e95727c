using System;
using System.IO;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// A log file: each message is appended as one line with a time stamp and the log's tag. When the file grows past
    /// its maximum size it is moved to "&lt;file&gt;.old" and started again.
    /// </summary>
    public class IoLogToFile
    {
        private readonly object _lock = new object();
        private readonly string _fileName;
        private readonly string _tag;
        private readonly long _maxSize;
        private readonly bool _flushAfterWrite;
        private StreamWriter _writer;

        private IoLogToFile(string fileName, string tag, long maxSize, bool flushAfterWrite)
        {
            _fileName = fileName;
            _tag = tag;
            _maxSize = maxSize;
            _flushAfterWrite = flushAfterWrite;
        }

        /// <summary>Creates a log that appends to <paramref name="fileName"/>.</summary>
        public static IoLogToFile CreateInstance(string fileName, string tag, long maxSize, bool flushAfterWrite)
        {
            var log = new IoLogToFile(fileName, tag, maxSize, flushAfterWrite);
            log.Open();
            return log;
        }

        public void Message(string msg)
        {
            lock (_lock)
            {
                if (_maxSize > 0 && _writer.BaseStream.Length > _maxSize)
                {
                    _writer.Dispose();
                    File.Copy(_fileName, _fileName + ".old", true);
                    File.Delete(_fileName);
                    Open();
                }
                _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}", DateTime.Now, _tag, msg);
                if (_flushAfterWrite)
                {
                    _writer.Flush();
                }
            }
        }

        private void Open()
        {
            var stream = new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream);
        }
    }
}

/*
 * The log file of the monitored messages: the window appends each message it shows, one
 * tab-separated line (time, program, method, address, elapsed time), and Open Log File reads a log
 * back into the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
  public class MessageLog
  {
    public static readonly string DefaultPath = Path.Combine(Path.GetTempPath(), "IOMonitor.log");

    public MessageLog(string path)
    {
      FilePath = path;
    }

    public string FilePath { get; private set; }

    public static string Format(SimpleMessage m)
    {
      return string.Join("\t", m.TimeStamp.ToString("o", CultureInfo.InvariantCulture), m.Program, m.MethodName, m.Address,
        m.ElapsedTime.ToString("R", CultureInfo.InvariantCulture));
    }

    public void Append(SimpleMessage m)
    {
      File.AppendAllText(FilePath, Format(m) + Environment.NewLine);
    }

    public static List<SimpleMessage> Load(string path)
    {
      return File.ReadAllLines(path).Where(line => line.Length > 0).Select(line => line.Split('\t')).Select(f => new SimpleMessage
      {
        TimeStamp = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        Program = f[1],
        MethodName = f[2],
        Address = f[3],
        ElapsedTime = double.Parse(f[4], CultureInfo.InvariantCulture)
      }).ToList();
    }
  }
}

/*
 * Plain data holder for one traced I/O call, copied from an event server message.
 */
using System;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    public class SimpleMessage {

        public string MethodName { get; set; }
        public string Address { get; set; }
        public string Program { get; set; }
        public DateTime TimeStamp { get; set; }
        public double ElapsedTime { get; set; }

    }
}

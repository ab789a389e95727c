using System;
using System.Globalization;
using System.Text;
using System.Threading;

using Ivi.Visa;
using Keysight.Visa;

namespace VisaExample
{
    /// <summary>
    /// Runs the jobs of the Keysight.Visa library from the command line. The native VISA library
    /// decides which resources exist (for the stand-in: the setting VISA_SIM_RESOURCES).
    /// </summary>
    internal static class Program
    {
        private const string Usage =
@"usage: VisaExample COMMAND ARGUMENTS
  find PATTERN                      list the resources matching a VISA pattern, e.g. ""?*INSTR""
  parse NAME                        parse a resource name
  query NAME MESSAGE [--async]      write MESSAGE and read the reply (--async: BeginRead/EndRead)
  attr NAME [TIMEOUT_MS [CHAR]]     show, then set, the timeout and termination character
  memory NAME SPACE OFFSET VALUE    Out32/In32, then MapAddress with Poke32/Peek32 (SPACE: A16, A24, A32, A64)
  pxi NAME BUS LINE DEST_BUS        reserve a PXI trigger line, map it to DEST_BUS, unmap, unreserve
  vxitrig NAME LINE                 assert a VXI trigger line and report the trigger event";

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                using (var rm = new ResourceManager())
                {
                    switch (args[0])
                    {
                        case "find": Find(rm, args[1]); break;
                        case "parse": Parse(rm, args[1]); break;
                        case "query" when args.Length >= 3: Query(rm, args[1], args[2], args.Length > 3 && args[3] == "--async"); break;
                        case "attr": Attributes(rm, args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null); break;
                        case "memory" when args.Length >= 5: Memory(rm, args[1], (AddressSpace)Enum.Parse(typeof(AddressSpace), args[2], true), Number(args[3]), (int)Number(args[4])); break;
                        case "pxi" when args.Length >= 5: Pxi(rm, args[1], (short)Number(args[2]), (TriggerLine)Number(args[3]), (short)Number(args[4])); break;
                        case "vxitrig" when args.Length >= 3: VxiTrigger(rm, args[1], (TriggerLine)Number(args[2])); break;
                        default:
                            Console.Error.WriteLine(Usage);
                            return 2;
                    }
                }
                return 0;
            }
            catch (NativeVisaException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static long Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : long.Parse(text, CultureInfo.InvariantCulture);
        }

        private static void Find(ResourceManager rm, string pattern)
        {
            foreach (string resource in rm.Find(pattern))
                Console.WriteLine(resource);
        }

        private static void Parse(ResourceManager rm, string name)
        {
            ParseResult result = rm.Parse(name);
            Console.WriteLine("class={0} interface={1} number={2} expanded={3}", result.ResourceClass, result.InterfaceType, result.InterfaceNumber, result.ExpandedUnaliasedName);
        }

        private static void Query(ResourceManager rm, string name, string message, bool asynchronous)
        {
            using (var session = (IMessageBasedSession)rm.Open(name))
            {
                session.RawIO.Write(message);
                if (!asynchronous)
                {
                    Console.WriteLine(session.RawIO.ReadString().TrimEnd('\n'));
                    return;
                }
                IVisaAsyncResult result = session.RawIO.BeginRead(1024);
                long count = session.RawIO.EndRead(result);
                Console.WriteLine(Encoding.ASCII.GetString(result.Buffer, 0, (int)count).TrimEnd('\n'));
            }
        }

        private static void Attributes(ResourceManager rm, string name, string timeout, string terminationCharacter)
        {
            using (var session = (IMessageBasedSession)rm.Open(name))
            {
                Show(session);
                if (timeout == null)
                    return;
                session.TimeoutMilliseconds = (int)Number(timeout);
                if (terminationCharacter != null)
                {
                    session.TerminationCharacter = (byte)terminationCharacter[0];
                    session.TerminationCharacterEnabled = true;
                }
                Show(session);
            }
        }

        private static void Show(IMessageBasedSession session)
        {
            Console.WriteLine("timeout={0} ms termchar=0x{1:X2} termchar-enabled={2}", session.TimeoutMilliseconds, session.TerminationCharacter, session.TerminationCharacterEnabled);
        }

        private static void Memory(ResourceManager rm, string name, AddressSpace space, long offset, int value)
        {
            using (var session = (IRegisterBasedSession)rm.Open(name))
            {
                session.Out32(space, offset, value);
                Console.WriteLine("In32 {0} 0x{1:X}: 0x{2:X8}", space, offset, session.In32(space, offset));
                using (IMemoryMap map = session.MapAddress(space, offset, 8))
                {
                    map.Poke32(4, ~value);
                    Console.WriteLine("Peek32 {0} 0x{1:X}: 0x{2:X8}", space, offset + 4, map.Peek32(4));
                }
            }
        }

        private static void Pxi(ResourceManager rm, string name, short bus, TriggerLine line, short destinationBus)
        {
            using (var session = (IPxiBackplaneSession)rm.Open(name))
            {
                bool alreadyMapped;
                session.ReserveTrigger(bus, line);
                Console.WriteLine("reserved bus {0} {1}", bus, line);
                session.MapTrigger(bus, line, destinationBus, line, out alreadyMapped);
                Console.WriteLine("mapped bus {0} {1} -> bus {2} {1} (already mapped: {3})", bus, line, destinationBus, alreadyMapped);
                session.MapTrigger(bus, line, destinationBus, line, out alreadyMapped);
                Console.WriteLine("mapped again (already mapped: {0})", alreadyMapped);
                session.UnmapTrigger(bus, line);
                Console.WriteLine("unmapped bus {0} {1}", bus, line);
                session.UnreserveTrigger(bus, line);
                Console.WriteLine("unreserved bus {0} {1}", bus, line);
            }
        }

        private static void VxiTrigger(ResourceManager rm, string name, TriggerLine line)
        {
            using (var session = (IVxiBackplaneSession)rm.Open(name))
            using (var received = new ManualResetEvent(false))
            {
                TriggerLine receivedLine = TriggerLine.All;
                session.Trigger += (sender, e) => { receivedLine = e.Line; received.Set(); };
                session.AssertTrigger(line, VxiTriggerProtocol.Sync);
                Console.WriteLine(received.WaitOne(5000) ? "trigger event on " + receivedLine : "no trigger event");
            }
        }
    }
}

/*
 * Exercises VISA operations through ResourceManager against the simulator and the resources
 * SimulatorFixture publishes. These cover finding and parsing resource names and message-based
 * queries, including synchronous, asynchronous, aborted and timed-out reads. They also cover
 * register access and memory maps, and PXI and VXI trigger mapping, reservation and events. Each
 * test opens its own ResourceManager and sessions in using blocks. Failures are checked through
 * NativeVisaException.ErrorCode against the status constants below.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

using Ivi.Visa;
using Keysight.Visa;
using Xunit;

namespace Visa.Tests
{
    /// <summary>
    /// The jobs of the part-012 example, each through ResourceManager and the sessions it opens.
    /// </summary>
    public class VisaJobTests : IClassFixture<SimulatorFixture>
    {
        /// <summary>
        /// This is the simulator's reply to *IDN?. The tests append the "\n" that ends the reply.
        /// </summary>
        private const string Identity = "VISA-STANDIN,INSTRUMENT-SIMULATOR,0,1.0";
        /// <summary>
        /// These hex values are above int.MaxValue, so unchecked reinterprets their bits as the
        /// negative ints that ErrorCode holds.
        /// </summary>
        private const int VI_ERROR_INV_RSRC_NAME = unchecked((int)0xBFFF0012);
        private const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
        private const int VI_ERROR_LINE_IN_USE = unchecked((int)0xBFFF0042);
        private const int VI_ERROR_TRIG_NMAPPED = unchecked((int)0xBFFF006E);

        private readonly SimulatorFixture _simulator;

        public VisaJobTests(SimulatorFixture simulator)
        {
            _simulator = simulator;
        }

        [Fact]
        public void FindListsTheResourcesMatchingThePattern()
        {
            using (var rm = new ResourceManager())
            {
                // "?*INSTR" matches names ending in INSTR, so the socket, MEMACC and BACKPLANE
                // names drop out. Assert.Equal compares sequences, so the expected order is the
                // order of VISA_SIM_RESOURCES.
                Assert.Equal(new[] { SimulatorFixture.Instrument, "GPIB0::22::INSTR" }, rm.Find("?*INSTR"));
                Assert.Equal(new[] { "PXI0::MEMACC", "PXI0::BACKPLANE" }, rm.Find("PXI?*"));
                Assert.Empty(rm.Find("USB?*"));
            }
        }

        [Fact]
        public void ParseGivesClassInterfaceAndExpandedNameAndRefusesAMalformedName()
        {
            using (var rm = new ResourceManager())
            {
                // A lower-case name without a device name comes back upper-cased, with inst0
                // inserted.
                ParseResult result = rm.Parse("tcpip0::127.0.0.1::INSTR");
                Assert.Equal("INSTR", result.ResourceClass);
                Assert.Equal(HardwareInterfaceType.Tcp, result.InterfaceType);
                Assert.Equal(SimulatorFixture.Instrument, result.ExpandedUnaliasedName);
                // "abc" is not a GPIB address number, so Parse fails with the
                // invalid-resource-name status.
                Assert.Equal(VI_ERROR_INV_RSRC_NAME, Assert.Throws<NativeVisaException>(() => rm.Parse("GPIB0::abc::INSTR")).ErrorCode);
            }
        }

        [Fact]
        public void QueryIdentitySynchronously()
        {
            using (var rm = new ResourceManager())
            using (var session = (IMessageBasedSession)rm.Open(SimulatorFixture.Instrument))
            {
                // Open returns a concrete session type chosen by interface and class; a TCPIP
                // INSTR resource gives TcpipSession.
                Assert.IsType<TcpipSession>(session);
                session.RawIO.Write("*IDN?");
                Assert.Equal(Identity + "\n", session.RawIO.ReadString());
            }
        }

        [Fact]
        public void QueryWithBeginReadAndEndRead()
        {
            using (var rm = new ResourceManager())
            using (var session = (IMessageBasedSession)rm.Open(_simulator.Socket))
            {
                Assert.IsType<TcpipSocketSession>(session);
                session.RawIO.Write("*IDN?\n");
                // BeginRead allocates a 1024-byte buffer. EndRead waits for completion and returns
                // the byte count, and only that many bytes of result.Buffer are decoded.
                IVisaAsyncResult result = session.RawIO.BeginRead(1024);
                long count = session.RawIO.EndRead(result);
                Assert.True(result.IsCompleted);
                Assert.False(result.IsAborted);
                Assert.Equal(Identity + "\n", Encoding.ASCII.GetString(result.Buffer, 0, (int)count));
            }
        }

        [Fact]
        public void AbortedReadEndsAsAborted()
        {
            using (var rm = new ResourceManager())
            using (var session = (IMessageBasedSession)rm.Open(SimulatorFixture.Instrument))
            {
                // Nothing has been written, so no reply is pending. After the abort, EndRead
                // returns 0 and the result is marked aborted.
                IVisaAsyncResult result = session.RawIO.BeginRead(64);
                session.RawIO.AbortAsyncOperation(result);
                Assert.Equal(0, session.RawIO.EndRead(result));
                Assert.True(result.IsAborted);
            }
        }

        [Fact]
        public void TimeoutAndTerminationCharacterAreReadSetAndObeyed()
        {
            using (var rm = new ResourceManager())
            using (var session = (IMessageBasedSession)rm.Open(SimulatorFixture.Instrument))
            {
                // The session starts with a 2000 ms timeout and '\n' as its termination character,
                // and the termination character is disabled.
                Assert.Equal(2000, session.TimeoutMilliseconds);
                Assert.Equal((byte)'\n', session.TerminationCharacter);
                Assert.False(session.TerminationCharacterEnabled);

                session.TimeoutMilliseconds = 300;
                session.TerminationCharacter = (byte)',';
                session.TerminationCharacterEnabled = true;
                Assert.Equal(300, session.TimeoutMilliseconds);
                Assert.Equal((byte)',', session.TerminationCharacter);
                Assert.True(session.TerminationCharacterEnabled);

                ReadStatus status;
                // With ',' enabled, the first read stops after "VISA-STANDIN," and keeps the
                // comma. Once it is disabled, the next read returns the rest through "\n". A third
                // read then has nothing pending and fails after the 300 ms timeout.
                session.RawIO.Write("*IDN?");
                Assert.Equal("VISA-STANDIN,", session.RawIO.ReadString(1024, out status));
                Assert.Equal(ReadStatus.TerminationCharacterEncountered, status);

                session.TerminationCharacterEnabled = false;
                Assert.Equal("INSTRUMENT-SIMULATOR,0,1.0\n", session.RawIO.ReadString());
                Assert.Equal(VI_ERROR_TMO, Assert.Throws<NativeVisaException>(() => session.RawIO.ReadString()).ErrorCode);
            }
        }

        [Fact]
        public void RegisterOutThenIn()
        {
            using (var rm = new ResourceManager())
            using (var session = (IRegisterBasedSession)rm.Open("VXI0::MEMACC"))
            {
                Assert.IsType<VxiMemorySession>(session);
                // The A16 and A24 spaces are separate, so the byte written to A24 at 0x100 leaves
                // the A16 word unchanged. In16 at the same address reads 0x5678, the low half of
                // 0x12345678.
                session.Out32(AddressSpace.A16, 0x100, 0x12345678);
                session.Out8(AddressSpace.A24, 0x100, 0xA5);
                Assert.Equal(0x12345678, session.In32(AddressSpace.A16, 0x100));
                Assert.Equal(0x5678, session.In16(AddressSpace.A16, 0x100));
                Assert.Equal(0xA5, session.In8(AddressSpace.A24, 0x100));
            }
        }

        [Fact]
        public void MapAddressThenPokeAndPeek()
        {
            using (var rm = new ResourceManager())
            using (var session = (IRegisterBasedSession)rm.Open("PXI0::MEMACC"))
            {
                // This maps 16 bytes of A32 at 0x200: eight bytes go at offset 0 and the 16-bit
                // value -2 at offset 8. After the map is disposed, In32 at 0x200 reads 0x05060708,
                // the low four bytes of the 64-bit value.
                using (IMemoryMap map = session.MapAddress(AddressSpace.A32, 0x200, 16))
                {
                    map.Poke64(0, 0x0102030405060708);
                    map.Poke16(8, -2);
                    Assert.Equal(0x0102030405060708, map.Peek64(0));
                    Assert.Equal(-2, map.Peek16(8));
                }
                Assert.Equal(0x05060708, session.In32(AddressSpace.A32, 0x200));
            }
        }

        [Fact]
        public void PxiTriggerMapAndUnmap()
        {
            using (var rm = new ResourceManager())
            using (var session = (IPxiBackplaneSession)rm.Open("PXI0::BACKPLANE"))
            {
                bool alreadyMapped;
                // Mapping the same route a second time reports alreadyMapped instead of failing. A
                // second unmap of the same source fails with TRIG_NMAPPED.
                session.MapTrigger(1, TriggerLine.Tll2, 2, TriggerLine.Tll2, out alreadyMapped);
                Assert.False(alreadyMapped);
                session.MapTrigger(1, TriggerLine.Tll2, 2, TriggerLine.Tll2, out alreadyMapped);
                Assert.True(alreadyMapped);
                session.UnmapTrigger(1, TriggerLine.Tll2);
                Assert.Equal(VI_ERROR_TRIG_NMAPPED, Assert.Throws<NativeVisaException>(() => session.UnmapTrigger(1, TriggerLine.Tll2)).ErrorCode);
                // The overload without the out parameter maps Tll3 to Tll5. Unmapping by source
                // bus and line alone clears it, so the remap reports not already mapped.
                session.MapTrigger(1, TriggerLine.Tll3, 2, TriggerLine.Tll5);
                session.UnmapTrigger(1, TriggerLine.Tll3);
                session.MapTrigger(1, TriggerLine.Tll3, 2, TriggerLine.Tll5, out alreadyMapped);
                Assert.False(alreadyMapped);
            }
        }

        [Fact]
        public void PxiTriggerReserveHoldsTheLineUntilUnreserved()
        {
            using (var rm = new ResourceManager())
            using (var owner = (IPxiBackplaneSession)rm.Open("PXI0::BACKPLANE"))
            using (var other = (IPxiBackplaneSession)rm.Open("PXI0::BACKPLANE"))
            {
                // A reservation held by one session makes the same line fail with LINE_IN_USE for
                // a second session until the holder releases it. The second session then releases
                // it again, so the line ends unreserved.
                owner.ReserveTrigger(1, TriggerLine.Tll4);
                Assert.Equal(VI_ERROR_LINE_IN_USE, Assert.Throws<NativeVisaException>(() => other.ReserveTrigger(1, TriggerLine.Tll4)).ErrorCode);
                owner.UnreserveTrigger(1, TriggerLine.Tll4);
                other.ReserveTrigger(1, TriggerLine.Tll4);
                other.UnreserveTrigger(1, TriggerLine.Tll4);
            }
        }

        [Fact]
        public void VxiAssertTriggerRaisesTheTriggerEventOfThatLine()
        {
            using (var rm = new ResourceManager())
            using (var session = (IVxiBackplaneSession)rm.Open("VXI0::BACKPLANE"))
            using (var received = new ManualResetEvent(false))
            {
                // The initial value differs from Tll5, so the assert shows that the handler really
                // ran.
                TriggerLine line = TriggerLine.All;
                // The handler may run on another thread, so the test waits on the event, for up to
                // 5 s.
                EventHandler<VxiTriggerEventArgs> listener = (sender, e) => { line = e.Line; received.Set(); };
                session.Trigger += listener;
                session.AssertTrigger(TriggerLine.Tll5, VxiTriggerProtocol.Sync);
                Assert.True(received.WaitOne(5000));
                Assert.Equal(TriggerLine.Tll5, line);

                // After the handler is removed, asserting another line must not set the event
                // within 200 ms.
                session.Trigger -= listener;
                received.Reset();
                session.AssertTrigger(TriggerLine.Tll6, VxiTriggerProtocol.Sync);
                Assert.False(received.WaitOne(200));
            }
        }
    }
}

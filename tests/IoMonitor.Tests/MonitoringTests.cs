/*
 * Tests the I/O monitor end to end. The test points the trace event server at a free loopback UDP
 * port, starts monitoring, and sends pairs of trace records the way a traced program's I/O library
 * reports them. Messages reach the test through the monitor's ActionMessageReceived callback,
 * which appends them to a locked list. The test checks that one sampling interval yields exactly
 * one message, built from the oldest call of that interval, and that no message arrives after
 * StopMonitoring.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agilent.TMFramework.InstrumentIO.Tracing;
using IoTraceEventServer;
using Xunit;

namespace IoMonitor.Tests
{
    public class MonitoringTests
    {
        // A traced program's write and the reply to it, as the I/O library reports them.
        private static DateTime Call(string method, long elapsedNS)
        {
            // The send and receive records share InputTime; the receive record is stamped 2 ms
            // later and carries the elapsed time. The returned input time is the timestamp the
            // test expects in the message.
            DateTime input = DateTime.Now;
            TraceEventServer.Send(new TraceRecord { Kind = TraceRecordKind.ClientSend, MethodName = method, Address = "TCPIP0::127.0.0.1::inst0::INSTR", AppName = "tracedprog", InputTime = input, Time = input });
            TraceEventServer.Send(new TraceRecord { Kind = TraceRecordKind.ClientReceive, MethodName = method, Address = "TCPIP0::127.0.0.1::inst0::INSTR", AppName = "tracedprog", ElapsedNS = elapsedNS, InputTime = input, Time = input.AddMilliseconds(2) });
            return input;
        }

        private static bool WaitFor(Func<bool> condition, int ms)
        {
            // Polls every 20 ms until the condition holds or ms milliseconds have passed, then
            // checks once more so a condition that turns true during the last sleep still counts.
            // With ms = 2000 that is at most 100 sleeps.
            for (int waited = 0; !condition() && waited < ms; waited += 20) Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void SamplesOnePairedMessagePerIntervalUntilStopped()
        {
            // Binding to port 0 lets the system pick a free loopback port; the client is disposed
            // at once so the server can bind that port.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                TraceEventServer.Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            IOMonitorPublicAPIs monitor = IOMonitorPublicAPIs.Instance;
            List<SimpleMessage> received = new List<SimpleMessage>();
            // The callback may run on another thread, so every access to the list is locked.
            monitor.ActionMessageReceived = (s, m) => { lock (received) received.Add(m); };

            monitor.StartMonitoring();
            try
            {
                Assert.True(monitor.IsMonitoring());
                DateTime first = Call("viWrite", 1500000);
                Thread.Sleep(1300); // the interval ends; the next message reports the oldest call
                Call("viRead", 900000);
                Assert.True(WaitFor(() => { lock (received) return received.Count > 0; }, 2000));
                // The extra 300 ms gives a second, unwanted message time to arrive before
                // Assert.Single checks the count.
                Thread.Sleep(300);

                SimpleMessage m;
                lock (received) { Assert.Single(received); m = received[0]; }
                Assert.Equal("viWrite", m.MethodName);
                Assert.Equal("TCPIP0::127.0.0.1::inst0::INSTR", m.Address);
                Assert.Equal("tracedprog", m.Program);
                // ElapsedTime must equal the elapsedNS of the viWrite receive record, not the
                // later viRead call.
                Assert.Equal(1500000, m.ElapsedTime);
                Assert.Equal(first, m.TimeStamp);
            }
            finally
            {
                monitor.StopMonitoring();
            }
            Assert.False(monitor.IsMonitoring());
            // Waits past another interval after stopping and sends two more calls; the list must
            // still hold only the first message.
            Thread.Sleep(1200);
            Call("viWrite", 1000);
            Call("viWrite", 1000);
            Thread.Sleep(300);
            lock (received) Assert.Single(received);
        }
    }
}

/*
 * Sets up the server side of .NET remoting for this process: the constructor opens an IPC server
 * channel on the given port name and publishes either the test or the real implementation type
 * under JalriLinInterface.ipcURIName. A registration failure is reported through the optional text
 * callback and then rethrown to the caller.
 */
namespace Agilent.TMFramework.Connectivity.IOServer
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Threading;

    using Agilent.TMFramework.Connectivity.Common.AgilentIO;

    internal class RemoteServer
    {
        string mPort;
        /// <summary>
        /// Static, so each construction replaces the callback for the whole process; null means no
        /// messages are written.
        /// </summary>
        public static JalriLinMain.AppendTextDelegate mAppendTextDelegate;

        public RemoteServer(string portName, bool testMode, JalriLinMain.AppendTextDelegate pATDfn)
        {
            this.mPort = portName;
            mAppendTextDelegate = pATDfn;

            // SingleCall means remoting creates a new instance of this type for every incoming
            // call, so instance fields do not carry over between calls.
            Type wellKnownType = testMode ? typeof(TestIORemoteServerImplementation) : typeof(JalriLinImplementation);
            try
            {
                BinaryServerFormatterSinkProvider sinkProvider = new BinaryServerFormatterSinkProvider();
                sinkProvider.TypeFilterLevel = TypeFilterLevel.Low;

                IpcServerChannel ipcChannel = new IpcServerChannel(
                    "ipc",
                    this.mPort,
                    sinkProvider);

                // The second argument, false, registers the channel without requiring channel
                // security.
                ChannelServices.RegisterChannel(ipcChannel, false);
                RemotingConfiguration.RegisterWellKnownServiceType(
                    wellKnownType, JalriLinInterface.ipcURIName, WellKnownObjectMode.SingleCall);
            }
            catch (Exception ex)
            {
                if (mAppendTextDelegate != null)
                {
                    mAppendTextDelegate(string.Format(
                        "RemoteServer: IPCPort={0} registration failed: {1}\n", this.mPort, ex.Message));
                }

                throw;
            }

            // Optional messaging
            string testModeString = testMode ? string.Format("(Test Mode)") : string.Empty;
            if (JalriLinImplementation.VerboseLevel > 0 && mAppendTextDelegate != null)
            {
                mAppendTextDelegate(string.Format(
                    "RemoteServer{0}: IPCPort={1}, pid={2}, tid={3}\n", testModeString, this.mPort,
                    Process.GetCurrentProcess().Id.ToString(), Thread.CurrentThread.GetHashCode()));
            }
        }
    }
}

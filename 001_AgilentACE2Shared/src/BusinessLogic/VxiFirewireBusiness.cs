/*
 * Opens a SICL session to a VXI chassis on a background task and sends one fixed command
 * repeatedly. LocateChassis checks its inputs, then returns true as soon as the task starts. The
 * outcome of the command loop is never reported back, and any exception inside the task is
 * swallowed.
 */
using System.Threading;
using System.Threading.Tasks;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class VxiFirewireBusiness : IVxiFirewireBusiness
    {
        private IIORemoteClientFactory IoRemoteClientFactory { get; set; }

        public VxiFirewireBusiness(IIORemoteClientFactory ioRemoteClientFactory)
        {
            IoRemoteClientFactory = ioRemoteClientFactory;
        }

        /// <summary>
        /// Locate VXI chassis via ICP Excl PF / SICL protocol
        /// </summary>
        /// <param name="siclId">SICL address of the device</param>
        /// <param name="cancellationToken">Task cancellation token object</param>
        /// <returns>Returns false if there is an immediate problem sending the command or the parameters are invalid.</returns>
        public bool LocateChassis(string siclId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(siclId))
            {
                return false;
            }
            if (IoRemoteClientFactory == null)
            {
                return false;
            }
            var task = new Task(() =>
            {
                try
                {
                    IIORemoteClient client = IoRemoteClientFactory.GetRemoteAgilentVisaClient();
                    if (client == null)
                    {
                        return;
                    }
                    
                    // A session id of 0 means the open failed, and the task ends without sending
                    // anything.
                    int sesn = ((ISiclIo)client).SiclOpen(siclId);
                    if (sesn == 0)
                    {
                        return;
                    }

                    try
                    {
                        // A 2000 ms session timeout is set before the loop, which bounds how long
                        // each command may wait for the device.
                        client.SiclItimeout(sesn, 2000);

                        int[] valInOut = new int[2];
                        valInOut[0] = 0xFFFF;
                        valInOut[1] = unchecked((int)0xF0000400);
                        // The command is sent up to 15 times with a 150 ms pause after each, so at
                        // most 15 × 150 = 2250 ms of pauses. A nonzero result or a cancellation
                        // request stops it early. The same array is passed by ref, so anything a
                        // call writes back is sent on the next call.
                        for (int i = 0; i < 15; i++)
                        {
                            int result = ((ISiclIo)client).SiclIcmd(sesn, 0x70005, ref valInOut);
                            if (result != 0 || cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
                            Thread.Sleep(150);
                        }
                    }
                    finally
                    {
                        // Closing in finally releases the session whether the loop finishes,
                        // breaks or throws.
                        client.SiclClose(sesn);
                    }
                }
                catch
                {
                }
            }, cancellationToken);
            task.Start();
            return true;
        }
    }
}

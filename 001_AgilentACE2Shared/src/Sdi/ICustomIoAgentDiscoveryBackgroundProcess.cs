/*
 * Starts background discovery under a cancellation token and reports devices through separate
 * add-or-update and delete callbacks.
 */
using System;
using System.Threading;
using Agilent.ACE2.Public;

namespace Agilent.ACE2.Shared.Sdi
{
    public interface ICustomIoAgentDiscoveryBackgroundProcess
    {
        void StartBackgroundProcessing(CancellationToken token,
            Action<ICustomDevice> addOrUpdateDevice, Action<ICustomDevice> deleteDevice);
    }
}

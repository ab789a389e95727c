/*
 * Wraps SICL I/O calls. SiclOpen returns an int id that most other members take first, and the int
 * results can be read through SiclIgeterrno and SiclIgeterrstr. The timeout overload of SiclOpen
 * also reports completion through hasCompleted.
 */
using System;

namespace Agilent.ACE2.Shared.Discovery
{
    public interface ISiclIo
    {
        void Sicl_read_hw_info();
        int SiclClose(int id);
        int SiclIcmd(int id, int docmd, ref Byte[] data);
        int SiclIcmd(int id, int docmd, ref int[] data);
        int SiclIgeterrno();
        string SiclIgeterrstr(int errno);
        int SiclIgetintftype(int id, ref int pdata);
        int SiclIgetsesstype(int id, ref int pdata);
        int SiclIgpibbusstatus(int id, int request, ref int result);
        int SiclItimeout(int id, int timeoutval);
        int SiclIvxiwaitnormop(int id);
        int SiclOpen(string siclAddress);
        int SiclOpen(string siclAddress, TimeSpan timeout, out bool hasCompleted);
    }
}

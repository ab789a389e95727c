namespace Agilent.ACE2.Shared
{
    public sealed class AgentTimeouts
    {
        private const int AsyncTmoBase = 10000;
        private const int VisaTmoBase = 2 * 1000;
        private const int SiclTmoBase = 2 * 1000;
        private const int LockTmoBase = 500;

        //---------------------lock timeouts---------------------
        public const int LockTmoConfigUtils = LockTmoBase;

        //---------------------iol timeouts (iol base + visa base)---------------------
        public const int AsyncIoAsrl = AsyncTmoBase;
        public const int VisaTmoAsrl = VisaTmoBase ;

        public const int AsyncIoGpibPci = AsyncTmoBase;
        public const int VisaTmoGpibPci = VisaTmoBase;
        public const int SiclTmoGpibPci = SiclTmoBase;

        public const int AsyncIoGpibUsb = AsyncTmoBase;
        public const int VisaTmoGpibUsb = VisaTmoBase;
        public const int SiclTmoGpibUsb = SiclTmoBase;

        public const int AsyncIoLan = AsyncTmoBase;
        public const int VisaTmoLan = VisaTmoBase;

        public const int AsyncIoPxi = AsyncTmoBase;
        public const int VisaTmoPxi = VisaTmoBase;

        // docs: the Usb instrumetns have 5 seconds minimum timeout, hard coded into the file
        public const int AsyncIoUsb = AsyncTmoBase;
        public const int VisaTmoUsb = 5 * 1000;

        public const int AsyncIoVxi11Server = AsyncTmoBase;
        public const int VisaTmoVxi11Server = VisaTmoBase;

        // these next ones follow the pattern of the Ni or UsbRemote ones, but didn't appear in the io scan out of the box
        public const int AsyncIoGpibNi488 = AsyncTmoBase;
        public const int VisaTmoGpibNi488 = VisaTmoBase;
        public const int SiclTmoGpibNi488 = SiclTmoBase;
        public const int LockTmoNi488 = LockTmoBase*10;

        public const int AsyncIoVxiFirewire = AsyncTmoBase;
        public const int VisaTmoVxiFirewire = VisaTmoBase;
        public const int SiclTmoVxiFirewire = SiclTmoBase;

        //---------------------iofactory timeouts (all iol base + other base)---------------------
        public const int AsyncIoUsbRemote = AsyncTmoBase;
        public const int VisaTmoUsbRemote = VisaTmoBase;
        public const int SiclTmoUsbRemote = SiclTmoBase;

        public const int AsyncIoAsrlRemote = AsyncTmoBase;
        public const int VisaTmoAsrlRemote = VisaTmoBase;
        public const int SiclTmoAsrlRemote = SiclTmoBase;

        public const int AsyncIoGpibRemote = AsyncTmoBase;
        public const int VisaTmoGpibRemote = VisaTmoBase;
        public const int SiclTmoGpibRemote = SiclTmoBase;
    }
}

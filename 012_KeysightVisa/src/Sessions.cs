using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>A session to GPIB and GPIB-VXI instruments.</summary>
    public sealed class GpibSession : MessageBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public GpibSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.GpibSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to serial (ASRL) instruments.</summary>
    public sealed class SerialSession : MessageBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public SerialSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.SerialSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to LAN (TCPIP INSTR) instruments.</summary>
    public sealed class TcpipSession : MessageBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public TcpipSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.TcpipSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to raw TCPIP sockets.</summary>
    public sealed class TcpipSocketSession : MessageBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public TcpipSocketSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.TcpipSocketSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to USB instruments.</summary>
    public sealed class UsbSession : MessageBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public UsbSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.UsbSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to VXI instruments.</summary>
    public sealed class VxiSession : RegisterBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public VxiSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.VxiSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to PXI instruments.</summary>
    public sealed class PxiSession : RegisterBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public PxiSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.PxiSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to PXI memory access.</summary>
    public sealed class PxiMemorySession : RegisterBasedSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public PxiMemorySession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.PxiMemorySession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }

    /// <summary>A session to GPIB interfaces.</summary>
    public sealed class GpibInterfaceSession : VisaSession
    {
        /// <summary>Opens a session to the resource with the access mode and open timeout given.</summary>
        public GpibInterfaceSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.GpibInterfaceSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
    }
}

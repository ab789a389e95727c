/*
 * Wraps a native VISA default resource manager handle behind the IVI IResourceManager interface.
 * The constructor opens that handle through NativeWrapper, and every later call passes the same
 * Handle back to the native layer: finding resources, parsing names, and reading or writing
 * attributes. Open first runs the native parser on the resource name, then picks a session class
 * from the returned resource class and hardware interface type, so parsing must succeed before any
 * session is built. Disposal closes the handle at most once under a lock, and the attribute
 * properties check for disposal before they use the handle.
 */
namespace Keysight.Visa;



using System;

using Ivi.Visa;


using System.Collections.Generic;



/// <summary>
/// Instantiates a resource manager object for the associated Keysight VISA implementation of an interface and provides ways to search for resources and open sessions to resources.
/// </summary>
/// <seealso href="VisaResourceManager.html">VisaResourceManager class</seealso>
/// <seealso href="Fl488ResourceManager.html">Fl488ResourceManager class</seealso>
/// <seealso href="GpibInterface.html">GpibInterface session class</seealso>
/// <seealso href="SerialInterface.html">SerialInterface session class</seealso>
/// <seealso href="UsbInterface.html">UsbInterface session class</seealso>
/// <seealso href="PxiBackplane.html">PxiBackplane session class</seealso>
/// <seealso href="VxiBackplane.html">VxiBackplane session class</seealso>
/// <seealso href="GpibInstrument.html">GpibInstrument session class</seealso>
/// <seealso href="SerialInstrument.html">SerialInstrument session class</seealso>
/// <seealso href="UsbInstrument.html">UsbInstrument session class</seealso>
/// <seealso href="PxiInstrument.html">PxiInstrument session class</seealso>
/// <seealso href="TcpipSocket.html">TcpipSocket session class</seealso>
/// <seealso href="VxiInstrument.html">VxiInstrument session class</seealso>
/// <seealso href="GpibMemory.html">GpibMemory session class</seealso>
/// <seealso href="PxiMemory.html">PxiMemory session class</seealso>
/// <seealso href="VxiMemory.html">VxiMemory session class</seealso>
public class ResourceManager : IResourceManager, IDisposable
{


    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceManager"/> class.
    /// </summary>
    public ResourceManager() : this(false)
    {
    }



    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceManager"/> class with options about which resources to find.
    /// </summary>
    /// <param name="onlyFindExportedResources">Whether to look only for exported VISA resources or to find both local and exported VISA resources.</param>
    public ResourceManager(bool onlyFindExportedResources)
    {
        // The lock object is created before the native handle is opened because Dispose(bool),
        // which can also run from the finalizer, always locks on it.
        IsDisposedSyncRoot = new object();
        IsDisposed = false;

        // Every member passes this handle to NativeWrapper, and it stays in use until
        // Dispose(bool) closes it.
        Handle = NativeWrapper.OpenDefaultRM();
        // This goes through the property setter, so the flag is written as a native attribute on
        // the new handle rather than kept in a field. The parameterless constructor passes false,
        // so both local and exported resources are found.
        FindExportedResourcesOnly = onlyFindExportedResources;
    }

    /// <summary>
    /// Releases the unmanaged resources of the <see cref="ResourceManager"/> class.
    /// </summary>
    ~ResourceManager() // Finalizer.
    {
        // This runs only if Dispose() was never called, because that call suppresses finalization.
        // It passes false because other managed objects may already have been finalized at this
        // point.
        Dispose(false);
    }

    #region Public/Protected Methods and Properties


    /// <summary>
    /// Closes visa resource manager session and all child sessions that may have been opened by this object.
    /// </summary>
    public void Dispose()
    {
        // Passing true marks this as an explicit dispose rather than finalizer cleanup.
        Dispose(true);

        GC.SuppressFinalize(this); // Do not call finalize now that dispose has already done the actual cleanup.
    }


    /// <summary>
    /// Closes visa resource manager session and all child sessions that may have been opened by this object.
    /// </summary>
    /// <param name="disposing">Whether this is running through IDisposable.Dispose().</param>
    protected virtual void Dispose(bool disposing)
    {
        // The lock makes the check and the close one atomic step, so two concurrent Dispose calls,
        // or a Dispose racing the finalizer, close the native handle at most once.
        lock (IsDisposedSyncRoot)
        {
            if (IsDisposed)
            {
                // A repeated call does nothing, so Dispose may safely be called any number of
                // times.
                return;
            }

            // Free all unmanaged resources.
            NativeWrapper.Close(Handle);

            // The flag is set only after Close returns, so if Close throws, the flag stays false
            // and a later call will attempt the close again.
            IsDisposed = true;
        }
    }



    /// <summary>
    /// If this object has been disposed, throws exception. Otherwise, does nothing.
    /// </summary>
    /// <exception cref="ObjectDisposedException">Thrown if this object has been disposed.</exception>
    internal void CheckDisposed()
    {
        // This reads the flag without taking the lock. The attribute properties below call it
        // before they pass Handle to the native layer, and after disposal it throws with the
        // runtime type name.
        if (IsDisposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    /// <summary>
    /// Holds the native resource manager session handle, which is assigned only in the constructor.
    /// </summary>
    internal uint Handle {get; private set;}

    /// <summary>
    /// This flag is written only inside the lock in Dispose(bool).
    /// </summary>
    bool IsDisposed {get; set;}   

    object IsDisposedSyncRoot {get; set;}



    #endregion


    #region IResourceManager Members


    /// <summary>
    /// Finds all instruments/interfaces on the system that match the pattern.
    /// </summary>
    public IEnumerable<string> Find(string pattern)
    {
        // Pattern matching is done by the native find on this handle, so the
        // FindExportedResourcesOnly and ReturnAll attributes set on the same handle can affect
        // what comes back.
        return NativeWrapper.FindRsrc(Handle, pattern);
    }

    /// <summary>
    /// Gets the implementation version of the resource manager.
    /// </summary>
    public Version ImplementationVersion
    {
        get
        {
            // The version and manufacturer values come from VisaUtility rather than from the
            // handle, so they are the same for every instance.
            return VisaUtility.ImplementationVersion;
        }
    }

    /// <summary>
    /// Gets the unique identifier of the latest wrapper/driver to have modified this vendor's resource.
    /// </summary>
    public short ManufacturerId
    {
        get
        {
            return VisaUtility.ManufacturerID;
        }
    }

    /// <summary>
    /// Gets the vendor that implemented this resource manager object.
    /// </summary>
    public string ManufacturerName
    {
        get
        {
            return VisaUtility.ManufacturerName;
        }
    }

    /// <summary>
    /// Opens a new session to the specified resource.
    /// </summary>
    /// <param name="resourceName">
    /// Unique symbolic name of a resource.
    /// </param>
    /// <returns>
    /// Session that could be used to communicate with the resource.
    /// </returns>
    public IVisaSession Open(string resourceName)
    {
         ResourceOpenStatus ignoredOpenStatus;
         // Uses no special access mode and a 2000 ms open timeout, and the open status is thrown
         // away.
         return Open(resourceName, AccessModes.None, 2000, out ignoredOpenStatus);
    }

    /// <summary>
    /// Opens a new session to the specified resource with the specified open parameters.
    /// </summary>
    /// <param name="resourceName">
    /// Unique symbolic name of a resource.
    /// </param>
    /// <param name="accessModes">
    /// Access mode of a resource.
    /// </param>
    /// <param name="timeoutMilliseconds">
    /// Timeout value in millieseconds that are used when opening the resource.
    /// </param>
    /// <returns>
    /// Session that could be used to communicate with the resource.
    /// </returns>
    public IVisaSession Open(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
    {
         ResourceOpenStatus ignoredOpenStatus;
         // Forwards to the full overload and discards the open status.
         return Open(resourceName, accessModes, timeoutMilliseconds, out ignoredOpenStatus);
    }

    /// <summary>
    /// Opens a new session to the specified resource with the specified open parameters.
    /// </summary>
    /// <param name="resourceName">
    /// Unique symbolic name of a resource.
    /// </param>
    /// <param name="accessModes">
    /// Access mode of a resource.
    /// </param>
    /// <param name="timeoutMilliseconds">
    /// Timeout value in millieseconds that are used when opening the resource.
    /// </param>
    /// <param name="openStatus">
    /// Result status of the open.
    /// </param>
    /// <returns>
    /// Session that could be used to communicate with the resource.
    /// </returns>
    public IVisaSession Open(string resourceName, AccessModes accessModes, int timeoutMilliseconds, out ResourceOpenStatus openStatus)
    {
        // The status starts as Unknown and becomes Success only at the end, after a session object
        // has been chosen. Every rejection path throws before reaching that point.
        openStatus = ResourceOpenStatus.Unknown;
        if (resourceName == null)
        throw new ArgumentNullException("resourceName");
        // The native parser gives back the resource class string and the interface type, and the
        // two switches below combine them to pick a session class. For example, class SOCKET with
        // interface Tcpip yields a TcpipSocketSession, while class INSTR with Tcpip yields a
        // TcpipSession.
        ParseResult result = this.Parse(resourceName);
        IVisaSession session = null;
        switch(result.ResourceClass)
        {
            // For the instrument class, each bus maps to its own session type, and GpibVxi
            // instruments reuse GpibSession just as plain Gpib ones do.
            case "INSTR":
                switch(result.InterfaceType)
                {
                    case HardwareInterfaceType.Gpib:
                        session = new GpibSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Vxi:
                        session = new VxiSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.GpibVxi:
                        session = new GpibSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Serial:
                        session = new SerialSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Pxi:
                        session = new PxiSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Tcp:
                        session = new TcpipSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Usb:
                        session = new UsbSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    default:
                        // Any interface type without a case here raises ArgumentException, with
                        // the interface type formatted into the localized message. The other
                        // resource classes below follow the same pattern.
                        throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.UnknownVisaInterfaceType, result.InterfaceType));
                }
                break;
            // For the interface class, a Gpib interface gets a GpibInterfaceSession.
            case "INTFC":
                switch (result.InterfaceType)
                {
                    case HardwareInterfaceType.Gpib:
                        session = new GpibInterfaceSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.GpibVxi:
                        session = new GpibInterfaceSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    default:
                        throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.UnknownVisaInterfaceType, result.InterfaceType));
                }
                break;
            // Memory access sessions are built only for the Vxi and Pxi buses, each with its own
            // memory session class.
            case "MEMACC":
                switch(result.InterfaceType)
                {
                    case HardwareInterfaceType.Vxi:
                        session = new VxiMemorySession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Pxi:
                        session = new PxiMemorySession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    default:
                        throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.UnknownVisaInterfaceType, result.InterfaceType));
                }
                break;
            // Raw socket sessions are accepted only over Tcpip, and every other bus with this
            // class is rejected.
            case "SOCKET":
                switch(result.InterfaceType)
                {
                    case HardwareInterfaceType.Tcp:
                        session = new TcpipSocketSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    default:
                        throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.UnknownVisaInterfaceType, result.InterfaceType));
                }
                break;
            // Backplane sessions exist only for Vxi and Pxi, mirroring the memory access cases.
            case "BACKPLANE":
                switch(result.InterfaceType)
                {
                    case HardwareInterfaceType.Vxi:
                        session = new VxiBackplaneSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    case HardwareInterfaceType.Pxi:
                        session = new PxiBackplaneSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    default:
                        throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.UnknownVisaInterfaceType, result.InterfaceType));
                }
                break;
            default:
                // An unknown resource class is reported with the same resource message, filled in
                // with the interface type that the parser returned.
                throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.UnknownVisaInterfaceType, result.InterfaceType));
        }

        openStatus = ResourceOpenStatus.Success;
        return session;
    }

    /// <summary>
    /// Parses a resource string to get the interface information and the resource class.
    /// </summary>
    /// <param name="resourceName">The resource string to be parsed.</param>
    /// <returns>Resource parsing result.</returns>
    /// <remarks>This method doesn't open a session to any resource. It only performs string manipulation and looks for session objects that have already been opened by this resource manager to verify that they are mapped correctly.</remarks>
    public ParseResult Parse(String resourceName)
    {
        // A null name is replaced with an empty string, so the native call never receives null.
        if(resourceName == null) resourceName = String.Empty;
        // The parse goes through this resource manager's handle rather than being pure string
        // handling on the managed side.
        return NativeWrapper.ParseRsrcEx(Handle, resourceName);
    }

    /// <summary>
    /// Gets the version of the VISA specification to which the implementation is compliant.
    /// </summary>
    public Version SpecificationVersion
    {
        get
        {
            return VisaUtility.SpecificationVersion;
        }
    }

    #endregion

    #region Non-IVI Specific Properties


    /// <summary>
    /// The directory path of where the IO Libraries are installed.
    /// </summary>
    public String IOLibrariesPath
    {
        get
        {
            // Attribute access needs a live handle, so every property below checks disposal first
            // and throws ObjectDisposedException once Dispose has run.
            this.CheckDisposed();
            // Reads a string attribute of the resource manager handle, with the attribute id
            // passed through to the native layer unchanged.
            return NativeWrapper.GetAttributeString(Handle, 0x0FFF003C);
        }
    }

    /// <summary>
    /// The registry key of the IO Libraries.
    /// </summary>
    public String IOLibrariesRegistryKey
    {
        get
        {
            this.CheckDisposed();
            // Read the same way as IOLibrariesPath, only with a different attribute id.
            return NativeWrapper.GetAttributeString(Handle, 0x0FFF003D);
        }
    }

        /// <summary>
        /// This flag value affects operation of the FindResources method on this resource manager. If set to
        /// true then find operation will return only exported resources. If set to false then find operation 
        /// will return both exported and local resources.
        /// </summary>
        /// <seealso href="ResourceManager.Find.html">ResourceManager.Find method</seealso>
        public Boolean FindExportedResourcesOnly
        {
            get
            {
                this.CheckDisposed();
                // The flag lives in the native session rather than in a field, so the getter
                // always reports what the native layer currently holds, including the value the
                // constructor wrote.
                return NativeWrapper.GetAttributeBoolean(Handle, 0x0FFF0021);
            }
            set
            {
                this.CheckDisposed();
                // The value is written straight to the handle that Find also passes to the native
                // find call.
                NativeWrapper.SetAttributeBoolean(Handle, 0x0FFF0021, value);
            }
        }


    /// <summary>
    /// The directory path of where the VISA .NET library is installed.
    /// </summary>
    public String VisaFrameworkPath
    {
        get
        {
            this.CheckDisposed();
            // Another string attribute read from the same handle, guarded by the same disposal
            // check.
            return NativeWrapper.GetAttributeString(Handle, 0x0FFF003B);
        }
    }

    /// <summary>
    /// Returns all aliases, agent notations, and mapped session objects from the NI-VISA 4.0 registry.  Normally this should be false, because found resources are usually more useful.  When set to true the contents of the VISA 3.0 registry are ignored, and the VISA 4.0 aliases are found instead.
    /// </summary>
    /// <seealso href="ResourceManager.Find.html">VisaResourceManager.Find method</seealso>
    public Boolean ReturnAll
    {
        get
        {
            this.CheckDisposed();
            // Like FindExportedResourcesOnly, this is a boolean attribute of Handle, with no
            // managed copy kept.
            return NativeWrapper.GetAttributeBoolean(Handle, 0x0FFF0062);
        }
        set
        {
            this.CheckDisposed();
            // The new value is stored on the handle that Find uses, and it is checked for disposal
            // like the getter.
            NativeWrapper.SetAttributeBoolean(Handle, 0x0FFF0062, value);
        }
    }

    #endregion
} // class ResourceManager

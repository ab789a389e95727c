/*
 * Holds one record per PCIe/PXI module and fills those records from the native agModInst library.
 * GetPxiModuleList first asks the library for a packed ID for each module. It splits each ID into
 * interface, bus, device and function numbers, then opens the module with those numbers to read
 * its six BAR windows and its vendor, model, slot and simulation attributes. Any field whose read
 * fails keeps the constructor default, so -1 or an empty string means the value was not read.
 * Errors go to the Windows event log through WriteEventLog, which sets the log up on first use.
 */
using System;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Agilent.TMFramework.Connectivity
{
	/// <summary>
	/// Summary description for DeviceInfo.
	/// </summary>
	public class DeviceInfo
	{
		private string				m_vendor;
		private string				m_model;
		private int					m_vendor_ID;
		private int					m_model_ID;
		/// <summary>
		/// Slot path text as returned by the library; reading the attribute replaces the whole
		/// builder rather than appending to it.
		/// </summary>
		private StringBuilder		m_slot_path;
		private int					m_intf_num;
		private int					m_bus_num;
		private int					m_dev_num;
		private int					m_fun_num;

		private bool				m_isAgilentDev;
		private int					m_driverInstalled;
		/// <summary>
		/// Holds DeviceResource values, one for each BAR that reported a nonzero space type.
		/// </summary>
		private ArrayList			m_resourceList;
		private bool				m_useTranslationDll;
		/// <summary>
		/// Holds the raw 16-bit attribute value, so any nonzero value is possible, not only 0 and
		/// 1.
		/// </summary>
		private int					m_isSimulated;
		private int					m_slotNumber;

		public ArrayList ChildrenList
		{
			get { return m_childrenList; }
			set { m_childrenList = value; }
		}
		private int					m_PCIRootBus;

		public UInt32 DevInstID
		{
			get { return m_devInstID; }
			set { m_devInstID = value; }
		}
		public UInt32 ParentDevInstID
		{
			get { return m_parentDevInstID; }
			set { m_parentDevInstID = value; }
		}
		public int PCIRootBus
		{
			get { return m_PCIRootBus; }
			set { m_PCIRootBus = value; }
		}
		public int SlotNumber
		{
			get { return m_slotNumber; }
			set { m_slotNumber = value; }
		}
		public int IsSimulated
		{
			get { return m_isSimulated; }
			set { m_isSimulated = value; }
		}
		public bool UseTranslationDll
		{
			get { return m_useTranslationDll; }
			set { m_useTranslationDll = value; }
		}

		public int DriverInstalled
		{
			get { return m_driverInstalled; }
			set	{ m_driverInstalled = value; }
		}
		public bool IsAgilentDev
		{
			get { return m_isAgilentDev; }
			set	{ m_isAgilentDev = value; }
		}

		public ArrayList ResourceList
		{
			get { return m_resourceList; }
			set { m_resourceList = value; }
		}

		public string Vendor
		{
			get { return m_vendor; }
			set { m_vendor = value; }
		}

		public string Model
		{
			get	{ return m_model; }
			set { m_model = value; }
		}

		public int Vendor_ID
		{
			get	{ return m_vendor_ID; }
			set	{ m_vendor_ID = value; }
		}

		public int Model_ID
		{
			get	{ return m_model_ID; }
			set	{ m_model_ID = value; }
		}

		public StringBuilder Slot_path
		{
			get	{ return m_slot_path; }
			set	{ m_slot_path = value; }
		}

		public int Intf_num
		{
			get	{ return m_intf_num; }
			set {m_intf_num = value; }
		}

		public int Bus_num
		{
			get
			{
				return m_bus_num;
			}
			set
			{
				m_bus_num = value; 
			}
		}

		public int Dev_num
		{
			get
			{
				return m_dev_num;
			}
			set { m_dev_num = value; }
		}

		public int Fun_num
		{
			get { return m_fun_num; }
			set { m_fun_num = value; }
		}

		/// <summary>
		/// Packs the four location numbers into one 64-bit value, 16 bits each: interface in bits
		/// 48-63, bus in 32-47, device in 16-31 and function in 0-15. For example, interface 0, bus
		/// 5, device 0 and function 1 give 0x0000000500000001. Each part is masked to 16 bits, so a
		/// -1 default comes out as 0xFFFF. The setter reverses the same layout.
		/// </summary>
		public UInt64 deviceId
		{
			get
			{
				UInt64 a = (UInt64)(m_intf_num & 0xFFFFu) << 48;
				UInt64 b = (UInt64)(m_bus_num & 0xFFFFu) << 32;
				UInt64 c = (UInt64)(m_dev_num & 0xFFFFu) << 16;
				UInt64 d = (UInt64)(m_fun_num & 0xFFFFu);

				UInt64	r = a + b + c + d;
				return r;
			}
			set
			{
				m_intf_num = (int) ((value >> 48) & 0xFFFFu);
				m_bus_num = (int) ((value >> 32) & 0xFFFFu);
				m_dev_num = (int) ((value >> 16) & 0xFFFFu);
				m_fun_num = (int) (value & 0xFFFFu);
			}
		}

		/// <summary>
		/// IDs, bus, device, function and slot start at -1 so a consumer can tell a value that was
		/// never read from a real zero; the interface number starts at 0.
		/// </summary>
		public DeviceInfo()
		{
			m_vendor = string.Empty;
			m_model = string.Empty;
			m_vendor_ID = -1;
			m_model_ID = -1;
			m_slot_path = new StringBuilder( "" );
			m_intf_num = 0;
			m_bus_num = -1;
			m_dev_num = -1;
			m_fun_num = -1;
			m_resourceList = new ArrayList();
			m_isAgilentDev = false;
			m_driverInstalled = 0;
			m_useTranslationDll = false;
			m_isSimulated = 0;
			m_slotNumber = -1;
			m_PCIRootBus = 0;
			m_devInstID = 0;
			m_parentDevInstID = 0;
			m_childrenList = new ArrayList();
		}

		private ArrayList m_childrenList;
		private UInt32 m_devInstID;
		private UInt32 m_parentDevInstID;
	}

	/// <summary>
	/// Summary description for AgModInst.
	/// </summary>
	public class AgModInst
	{
		/// <summary>
		/// Success code returned by the native calls; every other value is treated as a failure.
		/// </summary>
		private const int I_ERR_NOERROR			= 0;
		private const int I_ERR_OS				= 18;
		private const int I_MAP_PXI_CFG_MEM		= 12;

		/// <summary>
		/// Attribute IDs passed to agPcieGetDeviceAttribute. The string-valued ones need unchecked
		/// casts because their hex values exceed int.MaxValue.
		/// </summary>
		public const int VI_ATTR_MANF_ID			= 0x3FFF00D9;
		public const int VI_ATTR_MODEL_CODE		= 0x3FFF00DF;
		public const int VI_ATTR_MANF_NAME			= unchecked((int)0xBFFF0072);
		public const int VI_ATTR_MODEL_NAME		= unchecked((int)0xBFFF0077);
		public const int VI_ATTR_PXI_SLOTPATH		= unchecked((int)0xBFFF0207);
		public const int VI_ATTR_SLOT				= 0x3FFF00E8;
		public const int VI_AGATTR_PXI_SIMULATED	= 0x0FFF0059;

		/// <summary>
		/// Created lazily by WriteEventLog and reused for every later entry.
		/// </summary>
		private static System.Diagnostics.EventLog AgModInstEventLog;
		private const string eventLogSource = "AgPxiService";
		private const string eventLogName = "AgilentIOLibraries";
		private static bool m_eventLogInitialized = false;

		/// <summary>
		/// Fills deviceIdArray with up to arrayElementCount packed IDs and reports the number found
		/// in deviceCount. EntryPoint maps the native PxiGetDeviceIDs onto this _raw name, leaving
		/// the plain name to the managed wrapper below.
		/// </summary>
		[DllImport("agModInst.dll", EntryPoint = "PxiGetDeviceIDs", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int PxiGetDeviceIDs_raw(int arrayElementCount, long[] deviceIdArray, ref int deviceCount);

		[DllImport("agModInst.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int agPcieOpen(int intfc, int bus, int device, int function, [Out] out IntPtr handle);

		[DllImport("agModInst.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int agPcieClose(IntPtr handle);

		[DllImport("agModInst.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int agPcieGetSpaceInfo(IntPtr handle, int bar, ref short spaceType, ref ulong spaceBase, ref ulong spaceSize);

		/// <summary>
		/// Three overloads of one native export: the marshaller passes a pointer to an unsigned or
		/// signed 16-bit value, or an ANSI character buffer for strings. The caller must pick the
		/// overload that matches the attribute's type.
		/// </summary>
		[DllImport("agModInst.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int agPcieGetDeviceAttribute(IntPtr handle, int attributeID, ref UInt16 attributeValue);

		[DllImport("agModInst.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int agPcieGetDeviceAttribute(IntPtr handle, int attributeID, ref Int16 attributeValue);

		[DllImport("agModInst.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int agPcieGetDeviceAttribute(IntPtr handle, int attributeID, StringBuilder attributeValue);

		private static bool Is64bit
		{
			get
			{
				return IntPtr.Size == 8;
			}
		}


		/// <summary>
		/// On the first call it creates the event source under the log if the source is missing,
		/// binds the instance to it and lets the log overwrite old entries when full. Only the
		/// write itself sits inside the try, so a failure during setup reaches the caller while a
		/// failed write is dropped. Each entry is prefixed with the local time, milliseconds and
		/// UTC offset.
		/// </summary>
		private static void WriteEventLog(string message, EventLogEntryType eventType)
		{
			if (!m_eventLogInitialized)
			{
				AgModInstEventLog = new System.Diagnostics.EventLog();
				if (!System.Diagnostics.EventLog.SourceExists(eventLogSource))
				{
					System.Diagnostics.EventLog.CreateEventSource(eventLogSource, eventLogName);
				}
				AgModInstEventLog.Source = eventLogSource;
				AgModInstEventLog.Log = eventLogName;
				AgModInstEventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
				m_eventLogInitialized = true;
			}
			try
			{
				DateTime now = DateTime.Now;
				string nowStr = now.ToString("yyyyMMdd.HH:mm:ss.fffzzz");
				string combinedMessage = string.Format("{0}:\n{1}", nowStr, message);
				AgModInstEventLog.WriteEntry(combinedMessage, eventType);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns the packed IDs trimmed to the reported count, or an empty array if anything
		/// throws. The library's return code is not examined, so the count alone decides the
		/// result.
		/// </summary>
		static long[] PxiGetDeviceIDs()
		{
			long[] deviceIds = new long[0];
			try
			{
				int arraySize = 0x100;  // hopefully the max needed array size, but doubt we can handle more cards than this, anyway.
				long[] devIds = new long[arraySize];
				int deviceCount = 0;
				PxiGetDeviceIDs_raw( arraySize, devIds, ref deviceCount);
				// Copying only deviceCount entries drops the unused tail of the 256-slot buffer.
				deviceIds = new long[deviceCount];
				for (int i = 0; i < deviceCount; ++i)
				{
					deviceIds[i] = devIds[i];
				}
			}
			catch (Exception ex)
			{
				WriteEventLog(string.Format("PxiGetDeviceIDs: exception thrown:\n{0}", ex.ToString()), EventLogEntryType.Error);
			}
			return deviceIds;
		}

		/// <summary>
		/// Reverses the deviceId packing: 0x0000000500000001 yields interface 0, bus 5, device 0
		/// and function 1.
		/// </summary>
		private static void DeviceIdToIBDF(long deviceId, out int intf, out int bus, out int dev, out int func)
		{
			intf = (int)((deviceId >> 48) & 0xFFFF);
			bus = (int)((deviceId >> 32) & 0xFFFF);
			dev = (int)((deviceId >> 16) & 0xFFFF);
			func = (int)(deviceId & 0xFFFF);
		}

		private static long DeviceIdFromIBDF(int intf, int bus, int dev, int func)
		{
			long result = (((long)(intf & 0xFFFF) << 48) + ((long)(bus & 0xFFFF) << 32) + ((long)(dev & 0xFFFF) << 16) + (long)(func & 0xFFFF));
			return result;
		}

		/// <summary>
		/// Returns one DeviceInfo per ID. If an exception stops the loop, the error is logged and
		/// the rest of the array stays null, so callers must skip null entries. Every listed module
		/// is marked as vendor-owned with a driver installed before it is opened.
		/// </summary>
		public static DeviceInfo[] GetPxiModuleList()
		{
			long[] deviceIds = PxiGetDeviceIDs();
			DeviceInfo[] devices = new DeviceInfo[deviceIds.Length];

			try
			{
				for (int i = 0; i < deviceIds.Length; ++i )
				{
					DeviceInfo device = new DeviceInfo();
					devices[i] = device;

					int intf;
					int bus;
					int dev;
					int func;
					DeviceIdToIBDF(deviceIds[i], out intf, out bus, out dev, out func);
					device.IsAgilentDev = true;
					device.DriverInstalled = 1;
					device.Intf_num = intf;
					device.Bus_num = bus;
					device.Dev_num = dev;
					device.Fun_num = func;

					IntPtr handle;
					// Every read below needs this handle; when the open fails, only the location
					// numbers are kept and the error is logged.
					int rc = agPcieOpen(intf, bus, dev, func, out handle);
					if (rc == I_ERR_NOERROR)
					{
						// Probes the six PCI BARs; a zero space type means the BAR is not
						// implemented, so it is left out of the list.
						for (int barNum = 0; barNum < 6; ++barNum)
						{
							short spaceType = 0;
							UInt64 baseA = 0;
							UInt64 sizeA = 0;
							rc = agPcieGetSpaceInfo(handle, barNum, ref spaceType, ref baseA, ref sizeA);
							if (rc == I_ERR_NOERROR && spaceType != 0)
							{
								DeviceResource devResrc = new DeviceResource();
								devResrc.bar_num = barNum;
								devResrc.type = (int)spaceType;
								devResrc.min = baseA;
								// Max is inclusive: a base of 0xF0000000 with a size of 0x1000
								// gives a max of 0xF0000FFF.
								devResrc.max = baseA + sizeA - 1;
								device.ResourceList.Add(devResrc);
							}
						}
						// Device Vendor ID attribute
						UInt16 vendor_id = 0;
						// Each attribute read stores its value only on success. A failed read
						// leaves the constructor default (-1, an empty string or 0) and does not
						// stop the later reads.
						rc = agPcieGetDeviceAttribute(handle, VI_ATTR_MANF_ID, ref vendor_id);
						if (rc == I_ERR_NOERROR)
						{
							device.Vendor_ID = vendor_id;
						}
						// Device Model ID attribute
						UInt16 model_id = 0;
						rc = agPcieGetDeviceAttribute(handle, VI_ATTR_MODEL_CODE, ref model_id);
						if (rc == I_ERR_NOERROR)
						{
							device.Model_ID = model_id;
						}
						// Device Manufacturer attribute
						StringBuilder vendor_str = new StringBuilder(1024);
						// The 1024-character capacity is the buffer size the library sees for the
						// string attribute.
						rc = agPcieGetDeviceAttribute(handle, VI_ATTR_MANF_NAME, vendor_str);
						if (rc == I_ERR_NOERROR)
						{
							device.Vendor = vendor_str.ToString();
						}
						// Device Model attribute
						StringBuilder model_str = new StringBuilder(1024);
						rc = agPcieGetDeviceAttribute(handle, VI_ATTR_MODEL_NAME, model_str);
						if (rc == I_ERR_NOERROR)
						{
							device.Model = model_str.ToString();
						}
						// Device Slot_Path attribute
						StringBuilder path_str = new StringBuilder(1024);
						rc = agPcieGetDeviceAttribute(handle, VI_ATTR_PXI_SLOTPATH, path_str);
						if (rc == I_ERR_NOERROR)
						{
							// Keeps the filled buffer object itself as the slot path instead of
							// copying its text.
							device.Slot_path = path_str;
						}
						// Device Slot attribute
						Int16 slot = 0;
						// Slot uses the signed 16-bit overload, so a negative value from the
						// library stays negative.
						rc = agPcieGetDeviceAttribute(handle, VI_ATTR_SLOT, ref slot);
						if (rc == I_ERR_NOERROR)
						{
							device.SlotNumber = slot;
						}
						// Device SIMULATED attribute
						UInt16 simulated = 0;
						rc = agPcieGetDeviceAttribute(handle, VI_AGATTR_PXI_SIMULATED, ref simulated);
						if (rc == I_ERR_NOERROR)
						{
							device.IsSimulated = simulated;
						}
					}
					else
					{
						WriteEventLog(string.Format("ERROR: GetPxiModuleList: agPcieOpen({0},{1},{2},{3}) returned {4}", intf, bus, dev, func, rc), EventLogEntryType.Error);
					}
					rc = agPcieClose(handle);
				}
			}
			catch (Exception ex)
			{
				WriteEventLog(string.Format("GetPxiModuleList: exception thrown:\n{0}", ex.ToString()), EventLogEntryType.Error);
			}
			return devices;
		}
	}
}

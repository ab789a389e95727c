/*
 * Wraps a native chassis trigger library that is loaded at run time and whose functions are looked
 * up by exported name. LoadTriggerManager loads the library from a file path and keeps its module
 * handle in managerHandle, the only state the methods share. Each PXISA_ChassisTrig_* method finds
 * the export of the same name through that handle, turns the pointer into a matching delegate and
 * calls it. Callers load the library first, call OpenChassis to get a session, pass that session
 * to the other calls, then call CloseChassis and FreeTriggerManager. A missing export or any
 * caught exception gives -1, or nothing for CloseChassis.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class TriggerManager
    {
        /// <summary>
        /// These delegate types copy the native signatures so Marshal.GetDelegateForFunctionPointer
        /// can build callable wrappers. A parameter mismatch here would corrupt the native call
        /// stack rather than fail cleanly.
        /// </summary>
        delegate int TriggerManager_ClearAllRoutesAndReservations(IntPtr session);
        delegate int TriggerManager_ClearRoute(IntPtr session, int dest_bus, int dest_line);
        delegate void TriggerManager_CloseChassis(IntPtr session);
        /// <summary>
        /// The native side writes the owner text into the StringBuilder's buffer, so the caller
        /// must give it enough capacity beforehand.
        /// </summary>
        delegate int TriggerManager_GetLineInformation(IntPtr session, int bus, int line, out int reserve_state, out int rout_src_bus, out int rout_src_line, StringBuilder owner);
        delegate int TriggerManager_OpenChassis(int chassis_num, string client_label, out IntPtr session);
        delegate int TriggerManager_SetReservation(IntPtr session, int bus, int line, int reserve);
        delegate int TriggerManager_SetReservationMultiple(IntPtr session, int num_elements, int[] buses, int[] lines, out int indexOfFailure);
        delegate int TriggerManager_SetRoute(IntPtr session, int src_bus, int src_line, int dest_bus, int dest_line);

        /// <summary>
        /// GetProcAddress matches these export names exactly and is case-sensitive, so any change
        /// must match the names the native library exports.
        /// </summary>
        private const string OpenChassis = "PXISA_ChassisTrig_OpenChassis";
        private const string CloseChassis = "PXISA_ChassisTrig_CloseChassis";
        private const string SetReservation = "PXISA_ChassisTrig_SetReservation";
        private const string SetReservationMultiple = "PXISA_ChassisTrig_SetReservationMultiple";
        private const string SetRoute = "PXISA_ChassisTrig_SetRoute";
        private const string ClearRoute = "PXISA_ChassisTrig_ClearRoute";
        private const string GetLineInformation = "PXISA_ChassisTrig_GetLineInformation";
        private const string ClearAllRoutesAndReservations = "PXISA_ChassisTrig_ClearAllRoutesAndReservations";

        /// <summary>
        /// Module handle from LoadLibrary; zero means no library is loaded. Every wrapper method
        /// passes it to GetProcAddress.
        /// </summary>
        private IntPtr managerHandle;
        public IntPtr ManagerHandle
        {
            get { return managerHandle;}
            set { managerHandle = value; }
        }

        public TriggerManager()
        {
            managerHandle = IntPtr.Zero;
        }

        public void LoadTriggerManager(string path)
        {
            if (System.IO.File.Exists(path))
            {
                // LoadLibrary returns zero on failure, so a bad library still leaves the handle at
                // zero.
                managerHandle = WinAPIs.LoadLibrary(path);                
            }
            else
            {
                // A missing file resets the handle instead of keeping one from an earlier load.
                managerHandle = IntPtr.Zero;
            }
            int error = WinAPIs.GetLastError();
        }

        public void FreeTriggerManager()
        {
            // Only a positive handle is freed, so calling this before any successful load does
            // nothing.
            if (managerHandle.ToInt64() > 0)
            {
                WinAPIs.FreeLibrary(managerHandle);
            }
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch below also catch corrupted-state
        /// exceptions, such as access violations from native code. A bad session or buffer then
        /// returns -1 instead of ending the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_OpenChassis(int chassis_num, string client_label, out IntPtr session)
        {
            // The out parameter must be set on every path, including the -1 returns, so it starts
            // as a zero handle.
            session = IntPtr.Zero;

            try
            {
                // The export is looked up again on each call rather than cached, so the method
                // always uses the library that managerHandle holds now.
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, OpenChassis);
                // A zero pointer means the library has no such export, or no library is loaded,
                // and the method returns -1 without calling anything.
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_OpenChassis tmInstance = (TriggerManager_OpenChassis)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_OpenChassis));
                    // The native status code comes back unchanged; -1 is the only value this
                    // wrapper adds itself.
                    return tmInstance(chassis_num, client_label, out session);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns no status: a missing export and a caught exception both pass silently.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void PXISA_ChassisTrig_CloseChassis(IntPtr session)
        {
            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, CloseChassis);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_CloseChassis tmInstance = (TriggerManager_CloseChassis)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_CloseChassis));
                    tmInstance(session);
                }                
            }
            catch
            {
            }
        }

        /// <summary>
        /// reserve is passed to the native function as a raw int flag. Its meaning is set by the
        /// native library.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_SetReservation(IntPtr session, int bus, int line, int reserve)
        {
            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, SetReservation);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_SetReservation tmInstance = (TriggerManager_SetReservation)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_SetReservation));
                    return tmInstance(session, bus, line, reserve);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// buses and lines are passed as native arrays together with num_elements. The native side
        /// reads num_elements entries from each, so both arrays need at least that many. For
        /// example, num_elements 2 with buses {0,0} and lines {3,4} sends the pairs (0,3) and
        /// (0,4).
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_SetReservationMultiple(IntPtr session, int num_elements, int[] buses, int[] lines, out int indexOfFailure)
        {
            // Starts at -1 so the out value is defined when the export is missing or an exception
            // is caught.
            indexOfFailure = -1;

            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, SetReservationMultiple);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_SetReservationMultiple tmInstance = (TriggerManager_SetReservationMultiple)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_SetReservationMultiple));
                    return tmInstance(session, num_elements, buses, lines, out indexOfFailure);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Passes one source bus and line and one destination bus and line straight to the native
        /// call.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_SetRoute(IntPtr session, int src_bus, int src_line, int dest_bus, int dest_line)
        {
            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, SetRoute);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_SetRoute tmInstance = (TriggerManager_SetRoute)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_SetRoute));
                    return tmInstance(session, src_bus, src_line, dest_bus, dest_line);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Only the destination bus and line are passed; the source is not given to this call.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_ClearRoute(IntPtr session, int dest_bus, int dest_line)
        {
            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, ClearRoute);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_ClearRoute tmInstance = (TriggerManager_ClearRoute)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_ClearRoute));
                    return tmInstance(session, dest_bus, dest_line);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_GetLineInformation(IntPtr session, int bus, int line, out int reserve_state, out int rout_src_bus, out int rout_src_line, StringBuilder owner)
        {
            // Each out value starts at -1, so callers see -1 in all three when the lookup fails or
            // the call throws.
            reserve_state = -1;
            rout_src_bus = -1;
            rout_src_line = -1;
            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, GetLineInformation);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_GetLineInformation tmInstance = (TriggerManager_GetLineInformation)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_GetLineInformation));
                    return tmInstance(session, bus, line, out reserve_state, out rout_src_bus, out rout_src_line, owner);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Takes only the session and passes it straight to the native call, with no bus or line.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_ClearAllRoutesAndReservations(IntPtr session)
        {
            try
            {
                var methodPointer = WinAPIs.GetProcAddress(managerHandle, ClearAllRoutesAndReservations);
                if (methodPointer.ToInt64() > 0)
                {
                    TriggerManager_ClearAllRoutesAndReservations tmInstance = (TriggerManager_ClearAllRoutesAndReservations)Marshal.GetDelegateForFunctionPointer(methodPointer, typeof(TriggerManager_ClearAllRoutesAndReservations));
                    return tmInstance(session);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }
    }
}

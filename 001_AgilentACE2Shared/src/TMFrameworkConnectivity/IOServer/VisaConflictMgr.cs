/*
 * Declares P/Invoke entry points into the native conflict-manager library and holds no managed
 * state of its own. Each static extern method binds by name to an export of visacm32.dll and
 * passes the native int result back unchanged, without interpreting it. Text results come back
 * through StringBuilder buffers that the caller creates, and numbers through out parameters. Any
 * order of calls, such as VISACM_Initialize before the others and VISACM_Close at the end, is left
 * to the callers and the native library.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// Calls into the native VISA conflict-manager library (visacm32.dll), which keeps the table of
    /// which installed VISA handles which interface. No stand-in of it is built here: a call throws
    /// DllNotFoundException, which its callers catch.
    /// </summary>
    public static class VisaConflictMgr
    {
        /// <summary>
        /// Every DllImport below names this constant, so the one library file is loaded on the
        /// first call to any of them and then serves them all.
        /// </summary>
        public const string ConflictMgrLibrary = "visacm32.dll";

        /// <summary>
        /// No CharSet is given on any declaration, so string and StringBuilder arguments are
        /// marshalled with the default ANSI setting.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_Initialize();
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_Close();
        /// <summary>
        /// Flags and interface numbers cross as 16-bit integers; the managed side treats them only
        /// as numbers.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_SetStoreConflictsOnly(Int16 storeConflicts);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetStoreConflictsOnly(out Int16 conflictSetting);
        /// <summary>
        /// A StringBuilder argument is an output buffer: its Capacity sets how many characters the
        /// native code may write, so it must be sized before the call.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetConflictTableFilename(StringBuilder filename);
        /// <summary>
        /// The resource count is the bound of the resourceIndex taken by VISACM_QueryResource,
        /// VISACM_QueryResourceHandler and VISACM_DeleteResourceByIndex.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetResourceCount(out int numberRsrcs);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_ClearResourceHandlersFromTable();
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType,
                                                                                     string guid_SRM, Int16 conflictHandlerType, string comments);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, string guid_SRM);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_DeleteHandlerByGUID(string guid_SRM);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_DeleteResourceByIndex(int resourceIndex);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType,
                                                                                         StringBuilder guid_SRM, out Int16 conflictHandlerType);
        /// <summary>
        /// numHandlers gives how many handler indices VISACM_QueryResourceHandler may be asked for
        /// on this resource.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_QueryResource(int resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber,
                                                                                     StringBuilder sessionType, out Int16 numHandlers);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex, StringBuilder guid_SRM,
                                                                                            out Int16 conflictHandlerType, StringBuilder comments);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetVisaPreferred(StringBuilder guid_SRM);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_SetVisaPreferred(string guid_SRM);
        /// <summary>
        /// The installed count bounds the index passed to VISACM_GetInstalledVisa.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetInstalledVisaCount(out int numberOfVisas);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetInstalledVisa(int index, out Int16 vendorID, StringBuilder guid_SRM,
                                                                                        StringBuilder visaPathLocation, StringBuilder visaFriendlyName, StringBuilder comments);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetVisaEnabled(string guid_SRM, out Int16 enabled);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_SetVisaEnabled(string guid_SRM, Int16 enabled);
        /// <summary>
        /// The returned flag tells the caller whether the file on disk was newer than the table in
        /// memory.
        /// </summary>
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_GetIsDirty(out Int16 isDirty);
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_ReloadFile();
        [DllImport(ConflictMgrLibrary)] public static extern int VISACM_ClearEntireTable();
    }
}

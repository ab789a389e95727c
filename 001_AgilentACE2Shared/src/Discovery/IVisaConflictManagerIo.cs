/*
 * Declares calls into a VISA conflict-manager table. The table keys resources by interface type,
 * interface number and session type, and lists handlers identified by a GUID, along with
 * installed-VISA entries, enabled and preferred settings, and the table's file. Every member
 * returns an int status. Results come back through out parameters or ref StringBuilder buffers
 * that the callee fills. Tables are walked by index, with a count method giving the bound and a
 * query method called once per index.
 */
namespace Agilent.ACE2.Shared.Discovery
{
    using System.Text;

    public interface IVisaConflictManagerIo
    {
        int VISACM_ClearEntireTable();
        int VISACM_ClearResourceHandlersFromTable();
        int VISACM_Close();
        /// <summary>
        /// CreateHandler and DeleteHandler take the same four-part key, whereas DeleteHandlerByGUID
        /// removes by GUID alone.
        /// </summary>
        int VISACM_CreateHandler(short interfaceType,
                                 short interfaceNumber,
                                 string sessionType,
                                 string guid_SRM,
                                 short conflictHandlerType,
                                 string comments);
        int VISACM_DeleteHandler(short interfaceType,
                                 short interfaceNumber,
                                 string sessionType,
                                 string guid_SRM);
        int VISACM_DeleteHandlerByGUID(string guid_SRM);
        int VISACM_DeleteResourceByIndex(int resourceIndex);
        int VISACM_FindChosenHandler(short interfaceType,
                                     short interfaceNumber,
                                     string sessionType,
                                     ref StringBuilder guid_SRM,
                                     out short conflictHandlerType);
        /// <summary>
        /// Flags such as behavior, fileOnDiskWasNewer, isDirty and enabled are passed as short
        /// values, not bool.
        /// </summary>
        int VISACM_FlushConflictFile(short behavior, out short fileOnDiskWasNewer);
        int VISACM_GetConflictTableFilename(ref StringBuilder filename);
        int VISACM_GetInstalledVisa(int index,
                                    out short vendorID,
                                    ref StringBuilder guid_SRM,
                                    ref StringBuilder visaPathLocation,
                                    ref StringBuilder visaFriendlyName,
                                    ref StringBuilder comments);
        int VISACM_GetInstalledVisaCount(out int numberOfVisas);
        int VISACM_GetIsDirty(out short isDirty);
        int VISACM_GetResourceCount(out int numberRsrcs);
        int VISACM_GetStoreConflictsOnly(out short conflictSetting);
        int VISACM_GetVisaEnabled(string guid_SRM, out short enabled);
        int VISACM_GetVisaPreferred(ref StringBuilder guid_SRM);
        int VISACM_Initialize();
        /// <summary>
        /// QueryResource returns numHandlers for one resource. QueryResourceHandler then reads each
        /// handler using the same resourceIndex plus a handlerIndex, so a full walk is two nested
        /// loops bounded by GetResourceCount and numHandlers.
        /// </summary>
        int VISACM_QueryResource(int resourceIndex,
                                 out short interfaceType,
                                 out short interfaceNumber,
                                 ref StringBuilder sessionType,
                                 out short numHandlers);
        int VISACM_QueryResourceHandler(int resourceIndex,
                                        int handlerIndex,
                                        ref StringBuilder guid_SRM,
                                        out short conflictHandlerType,
                                        ref StringBuilder comments);
        int VISACM_ReloadFile();
        int VISACM_SetStoreConflictsOnly(short storeConflicts);
        int VISACM_SetVisaEnabled(string guid_SRM, short enabled);
        int VISACM_SetVisaPreferred(string guid_SRM);
    }
}

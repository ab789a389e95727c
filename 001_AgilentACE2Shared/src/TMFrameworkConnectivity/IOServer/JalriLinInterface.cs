/*
 * Declares the calls a client makes on the I/O server; being a MarshalByRefObject, the server's
 * implementation is reached through a proxy, so every call and its arguments cross a process
 * boundary. Most members repeat, under a Sicl, Vi or VISACM_ prefix, a native call of Sicl, Visa
 * or AgVisa with matching parameters, keeping the out and ref pattern so results travel back to
 * the caller. The others, such as Ready, Exit, the GPIB and VXI search calls and IsServerPresent,
 * have no same-named call in those classes.
 */
using System;
using System.Text;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// The remoting contract of the I/O server process (JalriLin): the client side holds a proxy
    /// of this class and the server registers its implementation under ipcURIName on an IPC port
    /// named ipcPortNameBase + client process id + "_" + counter.
    /// </summary>
    public abstract class JalriLinInterface : MarshalByRefObject
    {
        /// <summary>The object URI the server registers its implementation under.</summary>
        public const string ipcURIName = "JalriLinInterface";

        /// <summary>The start of every IPC port name a client opens.</summary>
        public const string ipcPortNameBase = "JalriLinIpc_";

        /// <summary>A made-up remote name: a server that opens it accepts any remote name.</summary>
        public const string cUniversalRemoteName = "RemoteName";

        public abstract void SetUseAgilentVisa(bool useAgilentVisa);
        public abstract bool GetUseAgilentVisa();
        public abstract void Exit();
        public abstract bool Ready();
        /// <summary>
        /// Takes the address text Sicl.iopen takes; on the native side a session id of 0 means the
        /// open failed and igeterrno tells why, which here is a separate remote call.
        /// </summary>
        public abstract int SiclOpen(String siclAddress);
        public abstract int SiclClose(int id);
        public abstract int SiclItimeout(int id, int timeoutval);
        public abstract int SiclIlock(int id);
        public abstract int SiclIunlock(int id);
        /// <summary>
        /// Same shape as the Sicl.iread wrapper: text comes back as an out string, and reason is
        /// ref so that the value set on the server side returns to the client.
        /// </summary>
        public abstract int SiclIread(int id, out String asciiResults, int maxCount, ref int reason);
        /// <summary>
        /// Takes text where Sicl.iwrite takes a byte buffer and its length; actualCnt is ref so
        /// that the written count comes back across the boundary.
        /// </summary>
        public abstract int SiclIwrite(int id, String dataToWrite, int endi, ref int actualCnt);
        /// <summary>
        /// The two overloads match the two Sicl.icmd forms; an array crossing the remoting boundary
        /// is serialized, not shared, so data must be ref for the server's changes to reach the
        /// client.
        /// </summary>
        public abstract int SiclIcmd(int id, int docmd, ref byte[] data);
        public abstract int SiclIcmd(int id, int docmd, ref int[] data);
        public abstract int SiclIgeterrno();
        public abstract String SiclIgeterrstr(int errno);
        public abstract int SiclIgetintftype(int id, ref int pdata);
        public abstract int SiclIgetsesstype(int id, ref int pdata);
        public abstract int SiclIgpibbusstatus(int id, int request, ref int result);
        /// <summary>
        /// Sicl.VxiInfo can cross the boundary because it is marked Serializable; ref carries the
        /// filled record back.
        /// </summary>
        public abstract int SiclIvxirminfo(int id, int laddr, ref Sicl.VxiInfo info);
        public abstract int SiclIvxiwaitnormop(int id);
        public abstract void Sicl_read_hw_info();
        /// <summary>
        /// The out controllerAddress is the same kind of value GPIBDevFound takes as ctlrPrimAddr,
        /// next to a device's primary and secondary addresses.
        /// </summary>
        public abstract bool GPIBSearchInitialize(int id, out int controllerAddress);
        public abstract void GPIBSearchUninitialize(int id);
        public abstract bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr);
        public abstract bool VXIDevFound(int id, int logicalAddress);
        public abstract int USBFindDevice(int id, ref byte[] findData);
        /// <summary>
        /// Takes the same LanProtocolEnum and millisecond timeout as GetServerList.GetLocalServers,
        /// but for one given address; Both is among the values a caller can pass.
        /// </summary>
        public abstract bool IsServerPresent(IPAddressEX ipAddressEX, IPAddressEX.LanProtocolEnum protocol, int timeoutMilliSecs);
        public abstract bool IsInst0Present(IPAddressEX ipAddressEX);
        /// <summary>
        /// Two separate millisecond timeouts; the int result is a status and the text comes back
        /// through the out idnString.
        /// </summary>
        public abstract int GetIdnString(String siclAddress, int lockTimeoutMs, int idnTimeoutMs, out String idnString);
        /// <summary>
        /// Vi members mirror the Visa and AgVisa functions of the same name; a StringBuilder is
        /// serialized across remoting, so only a ref StringBuilder brings back the text the server
        /// writes.
        /// </summary>
        public abstract int ViOpenDefaultRM(out int session);
        public abstract int ViOpen(int sesn, String viDesc, int mode, int timeout, out int vi);
        public abstract int ViClose(int vi);
        public abstract int ViClear(int vi);
        public abstract int ViLock(int vi, int lockType, int timeout, String requestedKey, ref StringBuilder accessKey);
        public abstract int ViUnlock(int vi);
        public abstract int ViFindRsrc(int sesn, String expr, out int vi, out int retCount, ref StringBuilder desc);
        public abstract int ViFindNext(int vi, ref StringBuilder desc);
        public abstract int ViParseRsrcEx(int sesn, String desc, ref short intfType, ref short intfNum, ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName, ref StringBuilder aliasIfExists);
        /// <summary>
        /// The overloads differ only in the out type; the one the caller picks fixes the width the
        /// value travels in.
        /// </summary>
        public abstract int ViGetAttribute(int vi, int attrName, out byte attrValue);
        public abstract int ViGetAttribute(int vi, int attrName, out short attrValue);
        public abstract int ViGetAttribute(int vi, int attrName, out int attrValue);
        public abstract int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue);
        /// <summary>
        /// The set overloads match Visa.viSetAttribute, which widens each value to the
        /// pointer-sized attribute type.
        /// </summary>
        public abstract int ViSetAttribute(int vi, int attrName, byte attrValue);
        public abstract int ViSetAttribute(int vi, int attrName, short attrValue);
        public abstract int ViSetAttribute(int vi, int attrName, int attrValue);
        public abstract int ViGpibControlREN(int vi, short mode);
        /// <summary>
        /// buffer is ref because the array is serialized across the boundary; without ref the bytes
        /// read would stay on the server.
        /// </summary>
        public abstract int ViRead(int vi, ref byte[] buffer, int count, out int retCount);
        public abstract int ViRead(int vi, out String asciiResults, int maxCount);
        public abstract int ViWrite(int vi, byte[] buffer, int count, out int retCount);
        /// <summary>
        /// Takes a single string with no arguments to fill.
        /// </summary>
        public abstract int ViPrintf(int vi, String writeFmt);
        public abstract int ViStatusDesc(int vi, int status, ref StringBuilder desc);
        /// <summary>
        /// VISACM_ members pass yes/no values such as storeConflicts, enabled and isDirty as Int16
        /// rather than bool, so callers set and compare them as numbers; their text results also
        /// come back through ref StringBuilder.
        /// </summary>
        public abstract int VISACM_Initialize();
        public abstract int VISACM_Close();
        public abstract int VISACM_SetStoreConflictsOnly(Int16 storeConflicts);
        public abstract int VISACM_GetStoreConflictsOnly(out Int16 conflictSetting);
        public abstract int VISACM_GetConflictTableFilename(ref StringBuilder filename);
        public abstract int VISACM_GetResourceCount(out int numberRsrcs);
        public abstract int VISACM_ClearResourceHandlersFromTable();
        public abstract int VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM, Int16 conflictHandlerType, String comments);
        public abstract int VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM);
        public abstract int VISACM_DeleteHandlerByGUID(String guid_SRM);
        public abstract int VISACM_DeleteResourceByIndex(int resourceIndex);
        public abstract int VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, ref StringBuilder guid_SRM, out Int16 conflictHandlerType);
        public abstract int VISACM_QueryResource(int resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber, ref StringBuilder sessionType, out Int16 numHandlers);
        public abstract int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex, ref StringBuilder guid_SRM, out Int16 conflictHandlerType, ref StringBuilder comments);
        public abstract int VISACM_GetVisaPreferred(ref StringBuilder guid_SRM);
        public abstract int VISACM_SetVisaPreferred(String guid_SRM);
        public abstract int VISACM_GetInstalledVisaCount(out int numberOfVisas);
        public abstract int VISACM_GetInstalledVisa(int index, out Int16 vendorID, ref StringBuilder guid_SRM, ref StringBuilder visaPathLocation, ref StringBuilder visaFriendlyName, ref StringBuilder comments);
        public abstract int VISACM_GetVisaEnabled(String guid_SRM, out Int16 enabled);
        public abstract int VISACM_SetVisaEnabled(String guid_SRM, Int16 enabled);
        public abstract int VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer);
        public abstract int VISACM_GetIsDirty(out Int16 isDirty);
        public abstract int VISACM_ReloadFile();
        public abstract int VISACM_ClearEntireTable();
    }
}

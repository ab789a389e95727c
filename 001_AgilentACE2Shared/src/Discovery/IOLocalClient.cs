/*
 * Gives in-process access to the SICL, VISA and VISA conflict manager libraries behind
 * IIORemoteClient, and keeps no state except one flag that picks which VISA binding serves each Vi
 * call. Most members pass their arguments straight through and return the library's status code
 * unchanged. The GPIB helpers combine several SICL calls: GPIBSearchInitialize takes a SICL lock,
 * and GPIBSearchUninitialize releases it and closes the session. The timed SiclOpen runs the
 * blocking open through an asynchronous delegate, so a hung open can be abandoned and its late
 * session closed when it finally returns.
 */
using System;
using System.Text;
using Agilent.ACE2.Shared.Interface_Definitions;

using Sicl = Agilent.TMFramework.Connectivity.IOServer.Sicl;
using Visa = Agilent.TMFramework.Connectivity.IOServer.Visa;
using AgVisa = Agilent.TMFramework.Connectivity.IOServer.AgVisa;
using Agilent.TMFramework.Connectivity.MdnsBrowser.LximDnsBrowser;
using VisaCM = Agilent.TMFramework.Connectivity.IOServer.VisaConflictMgr;

namespace Agilent.ACE2.Shared.Discovery
{
    /// <summary>
    /// Gives in-process access to the SICL, VISA and VISA conflict manager libraries.
    /// </summary>
    internal class IOLocalClient : IIORemoteClient
    {
        /// <summary>
        /// Every Vi method reads this flag at call time; it is not stored per session. True sends
        /// the call to the AgVisa bindings and false to the Visa bindings. If SetUseAgilentVisa
        /// flips it after ViOpen, later calls on that handle go to the other library.
        /// </summary>
        private bool _useAgilentVisa = true;

        #region Constructors / Destructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="useAgilentVisa">
        /// True to route VISA calls to the vendor VISA library, false to use the default VISA library.
        /// </param>
        internal IOLocalClient(bool useAgilentVisa)
        {
            _useAgilentVisa = useAgilentVisa;
        }

        /// <summary>
        /// Initializes the class. Descendents can use this method to execute code for initialization rather than
        /// requiring descendents to override the default constructor.
        /// </summary>
        public void Initialize()
        {
            //do nothing
        }

        /// <summary>
        /// Cleans up any resources being used. Implements the Dispose pattern. Thus, everything is safe to call Dispose.
        /// </summary>
        public void Dispose()
        {
            //do nothing
        }

        #endregion
        #region Sicl Methods

        /// <summary>
        /// Sends a short addressing command on an open GPIB session and reports whether the
        /// follow-up bus status query gives a nonzero result. It returns false when id is not
        /// positive or when any SICL step fails.
        /// </summary>
        public bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr)
        {
            byte[] data = new byte[5];
            int datacnt;
            int result = 0;

            if (id <= 0) return false;

            // Each address is added to a fixed offset, and a 0 terminator follows the last command
            // byte. For example, ctlrPrimAddr 0, primAddr 5 and secAddr 2 give 63, 64, 37, 98, 0
            // with a count of 4.
            data[0] = 63;
            data[1] = (byte)(64 + ctlrPrimAddr);
            data[2] = (byte)(32 + primAddr);
            // A secAddr of -1 means no secondary address, so only three command bytes are sent.
            // The 0 terminator in the buffer is never counted in datacnt.
            if (secAddr == -1)
            {       // No SecAddress specified
                data[3] = 0;
                datacnt = 3;
            }
            else
            {
                data[3] = (byte)(96 + secAddr);
                data[4] = 0;
                datacnt = 4;
            }

            // Each SICL call runs only if every earlier one returned 0, so the first failure skips
            // the remaining calls and leads to false.
            int siclStatus = Sicl.igpibsendcmd(id, data, datacnt);
            if (siclStatus == 0) siclStatus = Sicl.igpibatnctl(id, 0);
            if (siclStatus == 0) siclStatus = Sicl.igpibbusstatus(id, 3, ref result);
            if (siclStatus != 0) return false;
            return result == 0 ? false : true;
        }

        /// <summary>
        /// Prepares a GPIB session for a search and returns the controller address through the out
        /// parameter. On success the session stays locked, and the caller must later call
        /// GPIBSearchUninitialize to unlock and close it. On failure this method unlocks the
        /// session itself but does not close it.
        /// </summary>
        public bool GPIBSearchInitialize(int id, out int controllerAddress)
        {
            bool status = true;
            controllerAddress = -1;
            // The longer timeout is set before ilock, so the lock wait gets it. Later bus calls
            // then run under the shorter value. Status codes from itimeout, ilock and igpibatnctl
            // are overwritten without being checked; only the two bus status queries decide the
            // result.
            int siclStatus = Sicl.itimeout(id, 4000);
            siclStatus = Sicl.ilock(id);
            siclStatus = Sicl.itimeout(id, 2000);
            int busStatus = 0;
            siclStatus = Sicl.igpibatnctl(id, 1);
            siclStatus = Sicl.igpibbusstatus(id, 3, ref busStatus);
            // A zero answer to bus status request 3 stops the search before the controller address
            // is queried.
            if (busStatus == 0)
            {
                Sicl.iunlock(id);
                status = false;
            }
            if (status)
            {
                //Get controller address
                siclStatus = Sicl.igpibbusstatus(id, 8, ref controllerAddress);
                if (siclStatus != 0)
                {
                    Sicl.iunlock(id);
                    status = false;
                }
            }
            // The mask keeps only the low five bits, so 37 becomes 5. When the address query was
            // never reached, the starting value of -1 comes out as 31.
            controllerAddress = controllerAddress & 31; //Strip upper 3 bits that won't be needed.

            return status;
        }

        /// <summary>
        /// Ends a search started by GPIBSearchInitialize by unlocking and then closing the session.
        /// After this call the id must not be reused.
        /// </summary>
        public void GPIBSearchUninitialize(int id)
        {
            Sicl.iunlock(id);
            Sicl.iclose(id);
        }

        /// <summary>
        /// The in-process client has no port, so this always returns an empty string.
        /// </summary>
        public string PortName
        {
            get { return ""; }
        }

        /// <summary>
        /// Passes findData to SICL icmd with command code 32 and returns the SICL status unchanged.
        /// </summary>
        public int USBFindDevice(int id, ref byte[] findData)
        {
            int siclStatus = Sicl.icmd(id, 32, findData);
            return siclStatus;
        }

        #endregion
        #region AgVisa32 Methods
        /// <summary>
        /// Changes which VISA binding serves every later Vi call on this instance, including calls
        /// on handles already opened.
        /// </summary>
        public void SetUseAgilentVisa(bool useAgilentVisa)
        {
            _useAgilentVisa = useAgilentVisa;
        }

        public bool GetUseAgilentVisa()
        {
            return _useAgilentVisa;
        }

        /// <summary>
        /// This method and each Vi method below it forward their arguments unchanged to the binding
        /// selected by _useAgilentVisa. They return the VISA status code as it comes back, and out
        /// values are filled in by that library.
        /// </summary>
        public int ViClear(int vi)
        {
            return _useAgilentVisa ? AgVisa.viClear(vi) : Visa.viClear(vi);
        }

        public int ViClose(int vi)
        {
            return _useAgilentVisa ? AgVisa.viClose(vi) : Visa.viClose(vi);
        }
        
        public int ViFindNext(int vi, ref System.Text.StringBuilder desc)
        {
            return _useAgilentVisa ? AgVisa.viFindNext(vi, desc) : Visa.viFindNext(vi, desc);
        }

        public int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref System.Text.StringBuilder desc)
        {
            return _useAgilentVisa ? AgVisa.viFindRsrc(sesn, expr, out vi, out retCount, desc) : Visa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
        }

        public int ViGetAttribute(int vi, int attrName, out byte attrValue)
        {
            return _useAgilentVisa ? AgVisa.viGetAttribute(vi, attrName, out attrValue) : Visa.viGetAttribute(vi, attrName, out attrValue);
        }

        public int ViGetAttribute(int vi, int attrName, out short attrValue)
        {
            return _useAgilentVisa ? AgVisa.viGetAttribute(vi, attrName, out attrValue) : Visa.viGetAttribute(vi, attrName, out attrValue);
        }

        public int ViGetAttribute(int vi, int attrName, out int attrValue)
        {
            return _useAgilentVisa ? AgVisa.viGetAttribute(vi, attrName, out attrValue) : Visa.viGetAttribute(vi, attrName, out attrValue);
        }

        public int ViGetAttribute(int vi, int attrName, ref System.Text.StringBuilder attrValue)
        {
            return _useAgilentVisa ? AgVisa.viGetAttribute(vi, attrName, attrValue) : Visa.viGetAttribute(vi, attrName, attrValue);
        }

        public int ViGpibControlREN(int vi, short mode)
        {
            return _useAgilentVisa ? AgVisa.viGpibControlREN(vi, mode) : Visa.viGpibControlREN(vi, mode);
        }

        public int ViLock(int vi, int lockType, int timeout, string requestedKey, ref System.Text.StringBuilder accessKey)
        {
            return _useAgilentVisa ? AgVisa.viLock(vi, lockType, timeout, requestedKey, accessKey) : Visa.viLock(vi, lockType, timeout, requestedKey, accessKey);
        }

        public int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
        {
            return _useAgilentVisa ? AgVisa.viOpen(sesn, viDesc, mode, timeout, out vi) : Visa.viOpen(sesn, viDesc, mode, timeout, out vi);
        }

        public int ViOpenDefaultRM(out int session)
        {
            return _useAgilentVisa ? AgVisa.viOpenDefaultRM(out session) : Visa.viOpenDefaultRM(out session);
        }

        public int ViParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, ref System.Text.StringBuilder rsrcClass, ref System.Text.StringBuilder expandedUnaliasedName, ref System.Text.StringBuilder aliasIfExists)
        {
            return _useAgilentVisa ? AgVisa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists) :
                                     Visa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists);
        }

        public int ViPrintf(int vi, string writeFmt)
        {
            return _useAgilentVisa ? AgVisa.viPrintf(vi, writeFmt) : Visa.viPrintf(vi, writeFmt);
        }

        public int ViRead(int vi, out string asciiResults, int maxCount)
        {
            return _useAgilentVisa ? AgVisa.viRead(vi, out asciiResults, maxCount) : Visa.viRead(vi, out asciiResults, maxCount);
        }

        public int ViRead(int vi, ref byte[] buffer, int count, out int retCount)
        {
            return _useAgilentVisa ? AgVisa.viRead(vi, buffer, count, out retCount) : Visa.viRead(vi, buffer, count, out retCount);
        }

        public int ViSetAttribute(int vi, int attrName, byte attrValue)
        {
            return _useAgilentVisa ? AgVisa.viSetAttribute(vi, attrName, attrValue) : Visa.viSetAttribute(vi, attrName, attrValue);
        }

        public int ViSetAttribute(int vi, int attrName, short attrValue)
        {
            return _useAgilentVisa ? AgVisa.viSetAttribute(vi, attrName, attrValue) : Visa.viSetAttribute(vi, attrName, attrValue);
        }

        public int ViSetAttribute(int vi, int attrName, int attrValue)
        {
            return _useAgilentVisa ? AgVisa.viSetAttribute(vi, attrName, attrValue) : Visa.viSetAttribute(vi, attrName, attrValue);
        }

        public int ViStatusDesc(int vi, int status, ref System.Text.StringBuilder desc)
        {
            return _useAgilentVisa ? AgVisa.viStatusDesc(vi, status, desc) : Visa.viStatusDesc(vi, status, desc);
        }

        public int ViUnlock(int vi)
        {
            return _useAgilentVisa ? AgVisa.viUnlock(vi) : Visa.viUnlock(vi);
        }

        public int ViWrite(int vi, byte[] buffer, int count, out int retCount)
        {
            return _useAgilentVisa ? AgVisa.viWrite(vi, buffer, count, out retCount) : Visa.viWrite(vi, buffer, count, out retCount);
        }
        #endregion
        #region VXIML Methods
        /// <summary>
        /// Reports true when ivxirminfo returns 0 for the logical address; the VxiInfo it fills is
        /// thrown away. Any negative id returns false without calling SICL.
        /// </summary>
        public bool VXIDevFound(int id, int logicalAddress)
        {
            bool found = false;
            if (id >= 0)
            {
                Sicl.VxiInfo viInfo = new Sicl.VxiInfo();
                int result = Sicl.ivxirminfo(id, logicalAddress, ref viInfo);
                if (result == 0)
                    found = true;
            }
            return found;
        }

        #endregion
        #region Sicl Methods

        /// <summary>
        /// The methods in this region call SICL directly, are not affected by _useAgilentVisa, and
        /// return its status or result unchanged.
        /// </summary>
        public void Sicl_read_hw_info()
        {
            Sicl.sicl_read_hw_info();
        }

        public int SiclClose(int id)
        {
            return Sicl.iclose(id);
        }

        public int SiclIcmd(int id, int docmd, ref byte[] data)
        {
            return Sicl.icmd(id, docmd, data);
        }

        public int SiclIcmd(int id, int docmd, ref int[] data)
        {
            return Sicl.icmd(id, docmd, data);
        }

        public int SiclIgeterrno()
        {
            return Sicl.igeterrno();
        }

        public string SiclIgeterrstr(int errno)
        {
            return Sicl.igeterrstr(errno);
        }

        public int SiclIgetintftype(int id, ref int pdata)
        {
            return Sicl.igetintftype(id, ref pdata);
        }

        public int SiclIgetsesstype(int id, ref int pdata)
        {
            return Sicl.igetsesstype(id, ref pdata);
        }

        public int SiclIgpibbusstatus(int id, int request, ref int result)
        {
            return Sicl.igpibbusstatus(id, request, ref result);
        }

        public int SiclItimeout(int id, int timeoutval)
        {
            return Sicl.itimeout(id, timeoutval);
        }

        public int SiclIvxiwaitnormop(int id)
        {
            return Sicl.ivxiwaitnormop(id);
        }

        public int SiclOpen(string siclAddress)
        {
            return Sicl.iopen(siclAddress);
        }

        // Describes method signatures for async method
        private delegate int SiclOpenDelegate(string siclAddress);

        // Opens session to siclAddress asychronously,
        // timing out on given timeout value; 'hasCompleted' tells whether the call finished in time
        public int SiclOpen(string siclAddress, System.TimeSpan timeout, out bool hasCompleted)
        {
            // On timeout this returns 0 with hasCompleted false. Callers should check hasCompleted
            // rather than the returned id.
            int returnValue = 0;
            hasCompleted = false;

            //Create async delegate to call SiclOpen()
            SiclOpenDelegate siclAsync = SiclOpen;
            // The sync lock and the abandoned flag ensure that EndInvoke runs exactly once: either
            // this method or the completion callback calls it, never both.
            object sync = new object();
            bool abandoned = false;
            IAsyncResult setList = siclAsync.BeginInvoke(siclAddress, delegate(IAsyncResult ar)
            {
                lock (sync)
                {
                    // If the caller has not given up, it will call EndInvoke itself, so the
                    // callback leaves the result alone.
                    if (!abandoned) return;
                }
                // The caller has already returned. The callback collects the result here and
                // closes any nonzero id, so a session that opens after the timeout does not stay
                // open with no owner.
                int lateId = siclAsync.EndInvoke(ar);
                ar.AsyncWaitHandle.Close();
                if (lateId != 0) Sicl.iclose(lateId);
            }, null);

            //Wait for given timeout or until async method returns
            setList.AsyncWaitHandle.WaitOne(timeout, false);

            //hasCompleted flag determines whether call to SiclOpen() succeeded or timed out
            lock (sync)
            {
                // IsCompleted is read under the same lock the callback checks. A call that
                // finishes during this check is either seen as completed here or seen as abandoned
                // by the callback, but not both.
                hasCompleted = setList.IsCompleted;
                abandoned = !hasCompleted;
            }
            // Only a call that completed in time is ended here, so EndInvoke never blocks past the
            // timeout.
            if (hasCompleted)
            {
                returnValue = siclAsync.EndInvoke(setList);
                setList.AsyncWaitHandle.Close();
            }

            return returnValue;
        }
        #endregion
        #region VISA Connection manager methods
        //Connection manager
        public int VISACM_Initialize()
        {
            // The VISACM methods pass their arguments straight to the conflict manager and return
            // its status code unchanged. StringBuilder arguments are handed to it for filling, and
            // out values come straight from it.
            int returnValue = VisaCM.VISACM_Initialize();
            return returnValue;
        }
        public int VISACM_Close()
        {
            int returnValue = VisaCM.VISACM_Close();
            return returnValue;
        }
        public int VISACM_SetStoreConflictsOnly(short storeConflicts)
        {
            int returnValue = VisaCM.VISACM_SetStoreConflictsOnly(storeConflicts);
            return returnValue;
        }
        public int VISACM_GetStoreConflictsOnly(out short conflictSetting)
        {
            int returnValue = VisaCM.VISACM_GetStoreConflictsOnly(out conflictSetting);
            return returnValue;
        }
        public int VISACM_GetConflictTableFilename(ref StringBuilder filename)
        {
            int returnValue = VisaCM.VISACM_GetConflictTableFilename(filename);
            return returnValue;
        }
        public int VISACM_GetResourceCount(out int numberRsrcs)
        {
            int returnValue = VisaCM.VISACM_GetResourceCount(out numberRsrcs);
            return returnValue;
        }
        public int VISACM_ClearResourceHandlersFromTable()
        {
            int returnValue = VisaCM.VISACM_ClearResourceHandlersFromTable();
            return returnValue;
        }
        public int VISACM_CreateHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM, short conflictHandlerType, string comments)
        {
            int returnValue = VisaCM.VISACM_CreateHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, conflictHandlerType, comments);
            return returnValue;
        }
        public int VISACM_DeleteHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM)
        {
            int returnValue = VisaCM.VISACM_DeleteHandler(interfaceType, interfaceNumber, sessionType, guid_SRM);
            return returnValue;
        }
        public int VISACM_DeleteHandlerByGUID(string guid_SRM)
        {
            int returnValue = VisaCM.VISACM_DeleteHandlerByGUID(guid_SRM);
            return returnValue;
        }
        public int VISACM_DeleteResourceByIndex(int resourceIndex)
        {
            int returnValue = VisaCM.VISACM_DeleteResourceByIndex(resourceIndex);
            return returnValue;
        }
        public int VISACM_FindChosenHandler(short interfaceType, short interfaceNumber, string sessionType, ref StringBuilder guid_SRM, out short conflictHandlerType)
        {
            int returnValue = VisaCM.VISACM_FindChosenHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, out conflictHandlerType);
            return returnValue;
        }
        public int VISACM_QueryResource(int resourceIndex, out short interfaceType, out short interfaceNumber, ref StringBuilder sessionType, out short numHandlers)
        {
            int returnValue = VisaCM.VISACM_QueryResource(resourceIndex, out interfaceType, out interfaceNumber, sessionType, out numHandlers);
            return returnValue;
        }
        public int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex, ref StringBuilder guid_SRM, out short conflictHandlerType, ref StringBuilder comments)
        {
            int returnValue = VisaCM.VISACM_QueryResourceHandler(resourceIndex, handlerIndex, guid_SRM, out conflictHandlerType, comments);
            return returnValue;
        }
        public int VISACM_GetVisaPreferred(ref StringBuilder guid_SRM)
        {
            int returnValue = VisaCM.VISACM_GetVisaPreferred(guid_SRM);
            return returnValue;
        }
        public int VISACM_SetVisaPreferred(string guid_SRM)
        {
            int returnValue = VisaCM.VISACM_SetVisaPreferred(guid_SRM);
            return returnValue;
        }
        public int VISACM_GetInstalledVisaCount(out int numberOfVisas)
        {
            int returnValue = VisaCM.VISACM_GetInstalledVisaCount(out numberOfVisas);
            return returnValue;
        }
        public int VISACM_GetInstalledVisa(int index, out short vendorID, ref StringBuilder guid_SRM, ref StringBuilder visaPathLocation,
                                            ref StringBuilder visaFriendlyName, ref StringBuilder comments)
        {
            int returnValue = VisaCM.VISACM_GetInstalledVisa(index, out vendorID, guid_SRM, visaPathLocation, visaFriendlyName, comments);
            return returnValue;
        }
        public int VISACM_GetVisaEnabled(string guid_SRM, out short enabled)
        {
            int returnValue = VisaCM.VISACM_GetVisaEnabled(guid_SRM, out enabled);
            return returnValue;
        }
        public int VISACM_SetVisaEnabled(string guid_SRM, short enabled)
        {
            int returnValue = VisaCM.VISACM_SetVisaEnabled(guid_SRM, enabled);
            return returnValue;
        }
        public int VISACM_FlushConflictFile(short behavior, out short fileOnDiskWasNewer)
        {
            int returnValue = VisaCM.VISACM_FlushConflictFile(behavior, out fileOnDiskWasNewer);
            return returnValue;
        }
        public int VISACM_GetIsDirty(out short isDirty)
        {
            int returnValue = VisaCM.VISACM_GetIsDirty(out isDirty);
            return returnValue;
        }
        public int VISACM_ReloadFile()
        {
            int returnValue = VisaCM.VISACM_ReloadFile();
            return returnValue;
        }
        public int VISACM_ClearEntireTable()
        {
            int returnValue = VisaCM.VISACM_ClearEntireTable();
            return returnValue;
        }
        #endregion
    }
}

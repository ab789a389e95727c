/*
 * Declares VISA calls and bus-search helpers that work on int handles. ViOpenDefaultRM yields a
 * resource-manager session, which ViOpen and ViFindRsrc take in order to produce further handles
 * that the other Vi* members use and ViClose releases. Most members return an int status, and
 * ViStatusDesc writes the text for a status into a StringBuilder.
 */
using System;
using System.Text;

namespace Agilent.ACE2.Shared.Discovery
{
    public interface IVisaIo
    {
        bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr);
        /// <summary>
        /// The id passed here is the one that GPIBDevFound and GPIBSearchUninitialize take, and the
        /// controller address returned can serve as their ctlrPrimAddr.
        /// </summary>
        bool GPIBSearchInitialize(int id, out int controllerAddress);
        void GPIBSearchUninitialize(int id);
        string PortName { get; }
        int USBFindDevice(int id, ref Byte[] findData);
        void SetUseAgilentVisa(bool useAgilentVisa);
        bool GetUseAgilentVisa();
        int ViClear(int vi);
        int ViClose(int vi);
        int ViFindNext(int vi, ref StringBuilder desc);
        /// <summary>
        /// Following the VISA standard, ViFindRsrc puts the first match in desc, the match count in
        /// retCount and a find handle in vi. ViFindNext on that handle then yields each further
        /// match, so three matches take two ViFindNext calls.
        /// </summary>
        int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref StringBuilder desc);
        /// <summary>
        /// The overloads differ only in the width of the attribute value (byte, short, int or
        /// string buffer), so the caller must pick the one that matches the attribute.
        /// </summary>
        int ViGetAttribute(int vi, int attrName, out byte attrValue);
        int ViGetAttribute(int vi, int attrName, out short attrValue);
        int ViGetAttribute(int vi, int attrName, out int attrValue);
        int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue);
        int ViGpibControlREN(int vi, short mode);
        int ViLock(int vi, int lockType, int timeout, string requestedKey, ref StringBuilder accessKey);
        int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        int ViOpenDefaultRM(out int session);
        int ViParseRsrcEx(int sesn,
                          string desc,
                          ref short intfType,
                          ref short intfNum,
                          ref StringBuilder rsrcClass,
                          ref StringBuilder expandedUnaliasedName,
                          ref StringBuilder aliasIfExists);
        int ViPrintf(int vi, string writeFmt);
        int ViRead(int vi, out string asciiResults, int maxCount);
        int ViRead(int vi, ref Byte[] buffer, int count, out int retCount);
        int ViSetAttribute(int vi, int attrName, byte attrValue);
        int ViSetAttribute(int vi, int attrName, short attrValue);
        int ViSetAttribute(int vi, int attrName, int attrValue);
        int ViStatusDesc(int vi, int status, ref StringBuilder desc);
        int ViUnlock(int vi);
        int ViWrite(int vi, Byte[] buffer, int count, out int retCount);
        bool VXIDevFound(int id, int logicalAddress);
    }
}

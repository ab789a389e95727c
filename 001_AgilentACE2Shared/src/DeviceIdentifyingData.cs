/*
 * Asks an instrument for its identification string over a VISA session held by a remote client,
 * then splits the reply into manufacturer, model, serial number and firmware revision.
 * ReadAndParseIdnStringData locks the session and optionally enables termination-character reads.
 * It then writes the query, reads and parses the reply, unlocks, and returns a GPIB device to
 * local control. Errors are not thrown; they are recorded as text in FailedReason.
 */
using System.Text;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared
{
    public class DeviceIdentifyingData
    {
        public string Manufacturer { get; set; }

        public string ModelNumber { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareRevision { get; set; }

        public string FailedReason { get; set; }

        public string WarningReason { get; set; }

        public string IdnString { get; private set; }

        /// <summary>
        /// Every text property starts empty, and ParseIdnString relies on this to decide which
        /// fields it may fill.
        /// </summary>
        public DeviceIdentifyingData()
        {
            Manufacturer = string.Empty;
            ModelNumber = string.Empty;
            SerialNumber = string.Empty;
            FirmwareRevision = string.Empty;
            FailedReason = string.Empty;
            WarningReason = string.Empty;
            IdnString = string.Empty;
        }

        public void ReadAndParseIdnStringData(IIORemoteClient remoteClient, int vi, string visaAddress, bool useTermChar = false, int lockTmoOverride = 0, StringBuilder accesskey = null)
        {
            // The lock wait defaults to 500 milliseconds, and any nonzero override replaces it.
            int timeout = 500;

            if (lockTmoOverride != 0)
            {
                timeout = lockTmoOverride;
            }

            StringBuilder receivedKey = new StringBuilder(256);
            int status = 0;

            // Without an access key the session takes an exclusive lock. With a key it joins a
            // shared lock using that key.
            if (accesskey == null)
            {
                status = remoteClient.ViLock(vi, VisaBase.VI_EXCLUSIVE_LOCK, timeout, string.Empty, ref receivedKey);
            }
            else
            {
                status = remoteClient.ViLock(vi, VisaBase.VI_SHARED_LOCK, timeout, accesskey.ToString(), ref receivedKey);
            }

            // A negative VISA status is an error, while zero or positive means success or a
            // warning, so warnings still proceed.
            if (status >= 0)
            {
                if (useTermChar)
                {
                    // VI_ATTR_TERMCHAR_EN
                    status = remoteClient.ViSetAttribute(vi, 1073676344, (short)1);
                }

                //------------------------------------------------------
                // EXECUTE READ OF IDSTRING (*IDN?)
                //------------------------------------------------------
                status = remoteClient.ViPrintf(vi, "*IDN?" + '\n'); //LF
                if (status >= 0)
                {
                    // Replies longer than 256 characters are cut to what this one read returns.
                    int buffLen = 256;
                    string response;

                    status = remoteClient.ViRead(vi, out response, buffLen);
                    if (status >= 0)
                    {
                        IdnString = response;
                        ParseIdnString(response);
                        // A missing serial number or "0" is replaced by "*" plus the VISA address,
                        // for example "*GPIB0::5::INSTR", so the value stays distinct per address.
                        if (string.IsNullOrEmpty(SerialNumber) || (SerialNumber == "0"))
                        {
                            this.SerialNumber = "*" + visaAddress;
                        }
                    }
                    else
                    {
                        FailedReason = "IDN read failed with status " + VisaBase.StatusToString(status);
                    }
                }
                else
                {
                    FailedReason = "Write of '*IDN?' failed with status " + VisaBase.StatusToString(status);
                }

                // Unlock runs whether or not the query succeeded. An unlock error replaces any
                // FailedReason set by the write or read.
                status = remoteClient.ViUnlock(vi);
                if (status < 0)
                {
                    FailedReason = "Unlock for IDN read failed with status " + VisaBase.StatusToString(status);
                }

                // Return to local runs only once the lock was granted, and after the unlock.
                PutDeviceInLocalMode(remoteClient, vi);
            }
            else
            {
                // VI_ERROR_TMO
                if (status == -1073807339)
                {
                    FailedReason = "Lock for IDN read timed out with status " + VisaBase.StatusToString(status);
                }
                else
                {
                    FailedReason = "Lock for IDN read failed with status " + VisaBase.StatusToString(status);
                }
            }
        }

        private void ParseIdnString(string idnString)
        {
            char[] delims = { '\n', ' ' };

            // Example: "MFR,MODEL,SN1,FW2\n" trims to "MFR,MODEL,SN1,FW2" and splits into four
            // fields. A reply with only two commas leaves FirmwareRevision empty.
            string trimmedIdnString = idnString.TrimEnd(delims);
            char[] delimiter = { ',' };
            string[] substrings = trimmedIdnString.Split(delimiter);
            int ss = substrings.Length;

            // Each field is filled only while it is still empty, so values set before the read
            // take precedence over the reply.
            if ((ss > 0) && (Manufacturer == string.Empty))
            {
                Manufacturer = substrings[0].Trim(delims);
            }

            if ((ss > 1) && (ModelNumber == string.Empty))
            {
                ModelNumber = substrings[1].Trim(delims);
            }

            if ((ss > 2) && (SerialNumber == string.Empty))
            {
                SerialNumber = substrings[2].Trim(delims);
            }

            if ((ss > 3) && (FirmwareRevision == string.Empty))
            {
                FirmwareRevision = substrings[3].Trim(delims);
            }
        }

        private void PutDeviceInLocalMode(IIORemoteClient remoteClient, int vi)
        {
            // VI_ATTR_GPIB_REN_STATE
            short renState = -1;
            int status;
            // Reading the REN state doubles as a GPIB check. Sessions that lack it return one of
            // the two errors tested below, and the method ends without sending anything.
            status = remoteClient.ViGetAttribute(vi, 1073676673, out renState);

            if (status < 0)
            {
                // VI_ERROR_NSUP_ATTR
                if (status == -1073807331)
                {
                    // Do nothing: It's expected
                    return;
                }
                
                // VI_ERROR_NSUP_OPER
                if (status == -1073807257)
                {
                    // Do nothing: It's expected
                    return;
                }
                
                // ignore all others
                renState = -1;
            }

            // Any other read error has reset renState to -1, so no REN command is sent.
            if (renState != -1)
            {
                bool deasserted = (renState == 0);
                short renAttrib;
                
                // VI_GPIB_REN_DEASSERT_GTL when REN is deasserted, otherwise VI_GPIB_REN_ADDRESS_GTL
                renAttrib = deasserted ? (short)2 : (short)6;
                
                // This is a bus level command, it doesn't make sense except on GPIB
                status = remoteClient.ViGpibControlREN(vi, renAttrib);
                if (status < 0)
                {
                    // A REN failure is only logged and leaves FailedReason untouched.
                    IoLog.Error(string.Format("viGpibControlREN returned {0}", VisaBase.StatusToString(status)), nameof(visaDiscoveryP) + "." + nameof(visaDiscoveryP.GetIdnData));
                }
            }
        }
    }
}

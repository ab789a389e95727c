/*
 * Stands in for the real server behind the same remoting entry point: when test mode is selected,
 * each remote call gets one of these instead of a JalriLinImplementation, and its overrides return
 * canned answers. SiclOpen parses the address with ParseSiclAddress and reads the bracketed IPv4
 * address, deriving from its last byte both an accept-or-reject outcome and a delay. The search
 * overrides report a fixed set of GPIB, VXI and USB devices. Logging goes through the inherited
 * DebugPrint, gated by VerboseLevel thresholds that differ from method to method.
 */
namespace Agilent.TMFramework.Connectivity.IOServer
{
    using System;
    using System.Net;

    using Agilent.TMFramework.Connectivity.Common.AgilentIO;

    public class TestIORemoteServerImplementation : JalriLinImplementation
    {
        /// <summary>
        /// Defaults to true, so SiclOpen sleeps unless a caller clears WaitEnabled first.
        /// </summary>
        private bool mWaitEnabled = true;

        public bool WaitEnabled
        {
            get { return this.mWaitEnabled; }
            set { this.mWaitEnabled = value; }
        }

        public TestIORemoteServerImplementation()
        {
        }

        public override int SiclOpen(string siclAddress)
        {
            string method = "TestSiclOpen";
            if (VerboseLevel > 0)
            {
                this.DebugPrint(string.Format("{0}({1})", method, siclAddress));
            }

            int returnValue = 0;
            string interfaceString;
            string bracket;
            string colon;
            int primaryAddress;
            int secondaryAddress;
            int protocol;

            // The out arguments are passed in a different order from the parameter names: the
            // local named bracket receives the interface name, and interfaceString receives the
            // text between the square brackets, which is what gets parsed as the IP address below.
            ParseSiclAddress(
                siclAddress, out bracket, out primaryAddress, out secondaryAddress, out protocol, out interfaceString, out colon);

            // The address must carry a bracketed IP address, because IPAddress.Parse throws on the
            // empty string that is left otherwise; for IPv4 the bytes come back in written order,
            // so index 3 is the last octet.
            IPAddress ipAddress = IPAddress.Parse(interfaceString);
            Byte[] ipAddressBytes = ipAddress.GetAddressBytes();
            int type = ipAddressBytes[3] & 0x03;
            int typeData = (ipAddressBytes[3] >> 4) & 0x0F;
            // A high nibble of 15 stands for a 300-second delay rather than 15 seconds.
            if (typeData == 15)
            {
                typeData = 300;
            }

            int instance = 0;
            // Scans back from the end of colon over trailing digits to read an instance number, so
            // "inst12" gives 12, and a colon with no trailing digits leaves instance at 0.
            int j = colon.Length - 1;
            bool digit = false;

            while (j >= 0 && char.IsDigit(colon, j))
            {
                digit = true;
                j--;
            }

            if (digit)
            {
                instance = int.Parse(colon.Substring(j + 1));
            }

            // Returns 1 unless the type accepts the colon: type 0 accepts only instance 0, type 1
            // accepts instances below 2 and type 2 accepts any instance, each only when colon
            // differs from cUniversalRemoteName; type 3 always gives 1.
            switch (type)
            {
                case 0: // SICLLAN Server
                    if (colon != JalriLinInterface.cUniversalRemoteName && instance == 0)
                    {
                        returnValue = 1;
                    }

                    break;

                case 1: // VXI-11 Server
                    if (colon != JalriLinInterface.cUniversalRemoteName && instance < 2)
                    {
                        returnValue = 1;
                    }

                    break;

                case 2: // USB-SICLLAN Server
                    if (colon != JalriLinInterface.cUniversalRemoteName)
                    {
                        returnValue = 1;
                    }

                    break;

                default:
                    returnValue = 1;
                    break;
            }

            // Sleeps on the thread serving the remote call, so the client's open takes typeData
            // seconds, up to 300, before it returns.
            if (this.mWaitEnabled)
            {
                if (VerboseLevel > 0)
                {
                    this.DebugPrint(string.Format(" waiting {0} seconds", typeData));
                }

                System.Threading.Thread.Sleep(typeData * 1000);
            }

            if (VerboseLevel > 0)
            {
                this.DebugPrint(string.Format(" returned {0}\n", returnValue));
            }

            return returnValue;
        }

        /// <summary>
        /// Accepts any id and always returns 0.
        /// </summary>
        public override int SiclClose(int id)
        {
            string method = "TestSiclClose";
            if (VerboseLevel > 0)
            {
                this.DebugPrint(string.Format("{0}({1})", method, id));
            }

            int returnValue = 0;
            if (VerboseLevel > 0)
            {
                this.DebugPrint(string.Format(" returned {0}\n", returnValue));
            }

            return returnValue;
        }

        public override bool GPIBSearchInitialize(int id, out int controllerAddress)
        {
            string method = "GPIBSearchInitialize";
            if (VerboseLevel > 1)
            {
                this.DebugPrint(string.Format("{0}({1}", method, id));
            }

            // Always reports controller address 21; the 5-bit mask keeps the value within 0 to 31
            // and leaves 21 unchanged.
            controllerAddress = 21;
            bool returnValue = true;
            controllerAddress &= 0x1F;
            if (VerboseLevel > 1)
            {
                this.DebugPrint(string.Format("{0}) returned {1}\n", controllerAddress, returnValue));
            }

            return returnValue;
        }

        public override void GPIBSearchUninitialize(int id)
        {
            string method = "GPIBSearchUninitialize";
            if (VerboseLevel > 1)
            {
                this.DebugPrint(string.Format("{0}({1})", method, id));
            }

            if (VerboseLevel > 1)
            {
                this.DebugPrint("\n");
            }
        }

        public override bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr)
        {
            string method = "GPIBDevFound";
            if (VerboseLevel > 3)
            {
                this.DebugPrint(string.Format("{0}({1}, {2}, {3}, {4})", method, id, ctlrPrimAddr, primAddr, secAddr));
            }

            bool returnValue = false;
            // Reports exactly two GPIB devices for any positive id: primary 10 with no secondary
            // address (-1), and primary 11 with secondary 0.
            if (id > 0)
            {
                switch (primAddr)
                {
                    case 10:
                        if (secAddr == -1)
                        {
                            returnValue = true;
                        }

                        break;

                    case 11:
                        if (secAddr == 0)
                        {
                            returnValue = true;
                        }

                        break;
                }
            }

            if (VerboseLevel > 3)
            {
                this.DebugPrint(string.Format(" returned {0}\n", returnValue));
            }

            return returnValue;
        }

        public override bool VXIDevFound(int id, int logicalAddress)
        {
            string method = "VXIDevFound";
            if (VerboseLevel > 3)
            {
                this.DebugPrint(string.Format("{0}({1}, {2})", method, id, logicalAddress));
            }

            bool returnValue = false;
            // Unlike GPIBDevFound, id 0 is accepted here; only logical address 24 is reported as
            // present.
            if (id >= 0)
            {
                switch (logicalAddress)
                {
                    case 24:
                        returnValue = true;
                        break;
                }
            }

            if (VerboseLevel > 3)
            {
                this.DebugPrint(string.Format(" returned {0}\n", returnValue));
            }

            return returnValue;
        }

        /// <summary>
        /// findData is a command buffer: byte 0 selects the command, byte 1 must be 1, and the
        /// other bytes carry data in both directions, so the caller's array must be large enough
        /// for the bytes written below.
        /// </summary>
        public override int USBFindDevice(int id, ref byte[] findData)
        {
            string method = "USBFindDevice";
            if (VerboseLevel > 3)
            {
                this.DebugPrint(string.Format("{0}({1}, [{2} ...])", method, id, findData[0].ToString()));
            }

            int returnValue = 0;
            // Any value other than 1 in byte 1 returns 5 at once, before the command byte is
            // looked at and without the verbose result line.
            if (findData[1] != 1)
            {
                returnValue = 5;
                return returnValue;
            }

            switch (findData[0])
            {
                // Command 31 writes the fixed version triple 12.5.1 into bytes 2 to 4.
                case 31:
                    findData[2] = 0x0C; // Major
                    findData[3] = 0x05; // Minor
                    findData[4] = 0x01; // Patch
                    break;

                // Command 33 clears byte 2 and sets the remaining-device count in byte 4 to 0, so
                // a following command 32 returns 20 unless the caller has put a count in byte 4.
                case 33:
                    findData[2] = 0; // error code
                    findData[4] = 0; // number of devices found
                    break;

                case 32:
                    // Byte 4 counts the devices still to report and is decremented on each call;
                    // while it was above 0, the fixed connection string is written as ASCII from
                    // the offset held in byte 3, followed by two zero bytes. For offset 8, the 22
                    // string bytes fill 8 to 29 and the zeros go to 30 and 31.
                    if (findData[4]-- > 0)
                    {
                        string connectionString = "1234::5678::testDevice";
                        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                        byte[] connectionStringBytes = encoding.GetBytes(connectionString);
                        int j = findData[3];
                        for (int i = 0; i < connectionStringBytes.Length; i++)
                        {
                            findData[j++] = connectionStringBytes[i];
                        }

                        findData[j++] = 0;
                        findData[j++] = 0;
                    }
                    else
                    {
                        // Returned once the count in byte 4 has reached 0.
                        returnValue = 20;
                    }

                    break;

                default:
                    // Unknown command bytes return 5, the same code as a bad byte 1.
                    returnValue = 5;
                    break;
            }

            if (VerboseLevel > 3)
            {
                this.DebugPrint(string.Format(" returned {0}\n", returnValue));
            }

            return returnValue;
        }

        /// <summary>
        /// Walks the address from delimiter to delimiter: the text before the first delimiter
        /// becomes interfaceName, then each separator decides how the following text is read, until
        /// a colon takes the rest or parsing stops. For "GPIB0,22:INSTR", interfaceName is "GPIB0",
        /// the comma reads "22" as primaryAddress 22, and the colon takes "INSTR".
        /// </summary>
        public static bool ParseSiclAddress(string address, out string interfaceName, out int primaryAddress, out int secondaryAddress, out int protocol, out string bracket, out string colon)
        {
            // IMPORTANT: Always check reported failures before using output values

            /* ParseSiclAddress - This method parses the EasyIO siclAddress string into its various sub-components.
             * Components that are not specified, retain their default value.
             * The elipses indicates zero or more of the prior separator/component.
             *
             * EasyIO siclAddress string format:
             * SiclDevice[/interface]{,[;protocol]}...{[secondaryAddress]:[colon]}...[{[bracket]}[:colon]]...
             *
             * Definition of variables/inputs
             *    1) SiclDevice - e.g. "Device". Default value will be used, if unspecified
             *    2) [/interface] - e.g. "/GPIB0". Default value will be used, if unspecified
             *    2) [,[;protocol]] - e.g. ",USBTMC" or ","
             *    4) [secondaryAddress] - e.g. 1 or "" . Default value will be used, if unspecified
             *    5) [colon] - e.g. INSTR or ""
             *    6) [bracket] - e.g. "172.18.64.16" or "" (follow with :SICLLAN for exact identifier match)
             *
             * Examples:
             *    1) "GPIB0,22"
             *    2) "GPIB0,22:INSTR"
             *    3) "GPIB0,22::PENCIL:CUP"
             *    4) "GPIB0,22::PENCIL::INSTR"
             *    5) "GPIB0,INSTR"
             *    6) "GPIB0,INSTR"
             *    7) "GPIB0,:GC_ECD"
             *    8) ",:INSTR,[172.18.60.77]:INSTR"
             *    9) "GPIB1,1:INSTR,[172.18.60.77]"
             *   10) "DEVICE,1:INSTR,[172.18.60.77]"
             */
            interfaceName = string.Empty;
            // The outputs are assigned before parsing, so on a false return any component parsed
            // before the failure keeps its value and the rest keep these defaults; -1 means no
            // address given, and primaryAddress also uses -2 and -3 for the cmdr and servant
            // keywords.
            primaryAddress = -1;
            secondaryAddress = -1;
            protocol = 0;
            bracket = string.Empty;
            colon = string.Empty;
            bool returnValue = true;
            bool hasPrimaryAddress = false;

            try
            {
                char[] delimiters = new char[] { ',', ';', '[', ':' };
                string work = address;
                int i = work.IndexOfAny(delimiters);

                // With no delimiter at all, the whole string is the interface name and the result
                // is true.
                if (i == -1)
                {
                    interfaceName = work; // assume simple interface name
                    return returnValue;
                }

                interfaceName = work.Substring(0, i); // assume simple interface name

                // i is the position of the next delimiter within work; the loop continues only
                // while that position is past 0, and each case either sets it for the next pass or
                // sets it to -1 to stop.
                while (i > 0)
                {
                    // Takes the delimiter character and drops it and everything before it from
                    // work, so the case below sees only the text after the separator.
                    string separator = work.Substring(i, 1);
                    i++;
                    work = work.Substring(i);
                    switch (separator)
                    {
                        // A colon ends parsing: everything after it, including any further
                        // delimiters, becomes colon.
                        case ":": // colon
                            {
                                colon = work;
                                i = -1; // finished parsing decoration
                                break;
                            }

                        // The bracket content runs to the next ']', and i is then left on the
                        // character after ']', which the next pass reads as a separator; a missing
                        // ']' makes the result false and stops parsing.
                        case "[": // left-bracket:
                            {
                                i = work.IndexOf("]");
                                if (i >= 0)
                                {
                                    bracket = work.Substring(0, i);
                                    i++; // skip the delimiter
                                }
                                else
                                {
                                    returnValue = false;
                                    i = -1; // finished parsing decoration
                                }

                                break;
                            }

                        case ";": // semicolon
                            {
                                string temp;

                                // The protocol text runs to the next delimiter or to the end of
                                // work, and is lowered so names match case-insensitively.
                                i = work.IndexOfAny(delimiters, 0);
                                if (i >= 0)
                                {
                                    temp = work.Substring(0, i).ToLower();
                                }
                                else
                                {
                                    temp = work.ToLower();
                                }

                                // A leading digit means a numeric protocol passed through
                                // int.Parse; an empty protocol text throws here, and the catch
                                // below turns any exception into a false result.
                                if (char.IsDigit(temp, 0))
                                {
                                    protocol = int.Parse(temp);
                                }
                                else
                                {
                                    switch (temp)
                                    {
                                        case "default":
                                            protocol = 0;
                                            break;

                                        case "auto":
                                            protocol = 1;
                                            break;

                                        case "vxi11":
                                        case "vxi-11":
                                            protocol = 2;
                                            break;

                                        case "sicllan":
                                        case "sicl-lan":
                                            protocol = 3;
                                            break;

                                        // An unknown protocol name makes the result false, but
                                        // parsing continues with the next separator.
                                        default:
                                            returnValue = false;
                                            break;
                                    }
                                }

                                break;
                            }

                        case ",": // comma
                            {
                                string temp = string.Empty;
                                i = work.IndexOfAny(delimiters, 0);
                                if (i != -1)
                                {
                                    temp = work.Substring(0, i);
                                }
                                else
                                {
                                    temp = work;
                                }

                                // The first comma's text becomes the primary address and any later
                                // comma's text overwrites secondaryAddress, so "GPIB0,22,3" gives
                                // 22 and 3.
                                if (!hasPrimaryAddress)
                                {
                                    hasPrimaryAddress = true;
                                    switch (temp)
                                    {
                                        case "cmdr":
                                            primaryAddress = -2;
                                            break;

                                        case "servant":
                                            primaryAddress = -3;
                                            break;

                                        default:
                                            primaryAddress = int.Parse(temp);
                                            break;
                                    }
                                }
                                else
                                {
                                    secondaryAddress = int.Parse(temp);
                                }

                                break;
                            }

                        default:
                            {
                                returnValue = false;
                                i = -1;
                                break;
                            }
                    }
                }
            }
            catch (Exception)
            {
                // catch all for string and other errors
                returnValue = false;
            }

            return returnValue;
        }
    }
}

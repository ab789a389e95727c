/*
 * Sets the TCP/IP TcpAckFrequency registry value for the network interface whose address matches a
 * command-line IP, writing 2 for "On" and 1 for any other second argument. Main checks that two
 * arguments were given, then scans the subkeys under the TCPIP Interfaces key for a DHCP or static
 * address match. It reopens the matching subkey with write access and writes the value only when
 * it differs or is absent. Results and failures are reported on the console, and the change needs
 * a reboot to apply.
 */
using System;
using Microsoft.Win32;

namespace DelayedACK
{
    class Program
    {
        static void Main(string[] args)
        {
            bool bDelayedACKOn;
            string strInterfaceIPAddress;
            RegistryKey rkInterfaces, rkInterfaceKeyOfInterest;
            string strInterfaceToModify = string.Empty;

            // Process the command-line arguments
            if (args.Length != 2)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("DelayedACK <InterfaceIPAddress> [On | Off]");
                return;
            }
            else
            {
                strInterfaceIPAddress = args[0];
                // The comparison is case-sensitive, so "on", "ON" or any other text is treated as
                // Off.
                bDelayedACKOn = (args[1] == "On");
                if (bDelayedACKOn)
                    Console.WriteLine("Turning Delayed ACK On for {0}", strInterfaceIPAddress);
                else
                {
                    Console.WriteLine("Turning Delayed ACK Off for {0}", strInterfaceIPAddress);
                    Console.WriteLine("NOTE: this setting increases ACK traffic on {0} for all TCP applications", strInterfaceIPAddress);
                }
            }
            // Get a handle to TCPIP's Interfaces root key
            rkInterfaces = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\TCPIP\Parameters\Interfaces");
            foreach (string strInterfaceSubKeyName in rkInterfaces.GetSubKeyNames())
            {
                rkInterfaceKeyOfInterest = rkInterfaces.OpenSubKey(strInterfaceSubKeyName);
                // Is interface DHCP-enabled with a matching IP address?
                string strDhcpIPAddress = (string)rkInterfaceKeyOfInterest.GetValue("DhcpIPAddress", string.Empty);
                // Because GetValue is given string.Empty as its default, a missing DhcpIPAddress
                // yields the empty string rather than null, and the equality test below decides
                // the match.
                if (strDhcpIPAddress != null)
                {
                    if (strInterfaceIPAddress == strDhcpIPAddress)
                    {
                        strInterfaceToModify = strInterfaceSubKeyName;
                        rkInterfaceKeyOfInterest.Close();
                        break;
                    }
                }
                // Is interface statically mapped with matching IP address?
                int nEnableDhcp = (int)rkInterfaceKeyOfInterest.GetValue("EnableDHCP", 1);
                // IPAddress is read as a multi-string array, and only its first entry is compared;
                // it replaces the DHCP address read above.
                string[] strIpAddresses = (string[])rkInterfaceKeyOfInterest.GetValue("IPAddress");
                if (strIpAddresses != null)
                    strDhcpIPAddress = strIpAddresses[0];
                // A static match needs EnableDHCP to be 0. A missing EnableDHCP defaults to 1, so
                // such an interface can match only through DhcpIPAddress.
                if (nEnableDhcp == 0 && strDhcpIPAddress != null && strDhcpIPAddress == strInterfaceIPAddress)
                {
                    strInterfaceToModify = strInterfaceSubKeyName;
                    rkInterfaceKeyOfInterest.Close();
                    break;
                }
                rkInterfaceKeyOfInterest.Close();
            }
            // An empty name means the scan ended without any subkey matching the given address.
            if (strInterfaceToModify != string.Empty)
            {
                try
                {
                    RegistryKey rkInterfaceModify;
                    int nDelayedACKRegistryValue;
                    // The second argument opens the key with write access, so permission failures
                    // appear here or at SetValue and are handled by the catch below.
                    rkInterfaceModify = rkInterfaces.OpenSubKey(strInterfaceToModify, true);
                    nDelayedACKRegistryValue = 2;
                    if (!bDelayedACKOn)
                    {
                        nDelayedACKRegistryValue = 1;
                    }
                    // A default of -1 marks an absent value, and the cast below expects a DWORD.
                    // When a positive value is stored, the code writes only if it differs: for
                    // example, stored 2 with On requested prints "already in this state". An
                    // absent value or 0 is always overwritten.
                    object objPreviousValue = rkInterfaceModify.GetValue("TcpAckFrequency", -1);
                    Int32 nPreviousValue = (Int32)objPreviousValue;
                    if (nPreviousValue > 0)
                    {
                        if (nDelayedACKRegistryValue != nPreviousValue)
                        {                         
                            rkInterfaceModify.SetValue("TcpAckFrequency", nDelayedACKRegistryValue);
                            Console.WriteLine("Registry changed: reboot required.");
                        }
                        else
                            Console.WriteLine("Registry entry already in this state. No changes performed.");
                    }
                    else
                    {
                        rkInterfaceModify.SetValue("TcpAckFrequency", nDelayedACKRegistryValue);
                        Console.WriteLine("Registry changed: reboot required.");
                    }
                    rkInterfaceModify.Close();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Unable to update Delayed ACK registry entry");
                    Console.WriteLine("Exception: " + exception.Message);
                    // Only these three exception types add the hint about administrator rights;
                    // other exceptions print just their message.
                    if (exception is System.AccessViolationException || exception is System.Security.SecurityException || exception is UnauthorizedAccessException)
                        Console.WriteLine("This utility must be run with Admin priviledges");
                }
            }
            else
            {
                Console.WriteLine("No interface with that IP address found: no changes performed");
            }
            // The root key stays open through both the scan and the write, because the matching
            // subkey is reopened from it.
            rkInterfaces.Close();
        }
    }
}

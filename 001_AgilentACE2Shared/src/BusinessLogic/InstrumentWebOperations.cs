using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class InstrumentWebOperations
    {
        public static void ShowWebPage(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ApplicationException("URL cannot be null or empty");
            }
            // A whitespace-only host passes the check above but comes back as an empty string
            // here, so the Uri constructor below rejects it and the caller gets the invalid-URL
            // exception.
            string url = FormCannonicalHttpUrl(host);
            Uri instrumentUrl = null;
            try
            {
                instrumentUrl = new Uri(url);
            }
            catch (System.UriFormatException ex)
            {
                throw new ApplicationException(string.Format("Web page URL was invalid: {0}", url), ex);
            }

            if (instrumentUrl == null) return;

            string tmpString = instrumentUrl.ToString();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(tmpString);
                // Only the returned Process handle is disposed; the program that was started keeps
                // running.
                using (Process.Start(startInfo))
                {
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Error opening web page at URL {0}", tmpString), ex);
            }
        }

        public static string FormCannonicalHttpUrl(string hostOrIpAddress)
        {
            if (string.IsNullOrWhiteSpace(hostOrIpAddress)) return string.Empty;

            string hostNameOrIpAddress = hostOrIpAddress.Trim();

            string instrumentUrlPath = string.Empty;
            string fullLanAddress = string.Empty;
            if (!hostNameOrIpAddress.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase) &&
                !hostNameOrIpAddress.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase))
            {
                fullLanAddress = MakeWrappedIpAddress(hostNameOrIpAddress);
                instrumentUrlPath = string.Format("http://{0}", fullLanAddress);
            }
            else
            {
                instrumentUrlPath = hostNameOrIpAddress;
            }

            return instrumentUrlPath;
        }

        public static string MakeWrappedIpAddress(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;

            string ipAddress = host.Trim();

            //We're using IP address. VXI-11 standard says IPV6 addreses must be shown in brackets '[' ']'. See VXI-11 Standard, section 3.2.3
            if(ipAddress.StartsWith("[",StringComparison.InvariantCultureIgnoreCase))
            {
                return ipAddress;
            }

            bool isIpAddress = false;
            IPAddress hostIpAddress = null;
            try
            {
                isIpAddress = IPAddress.TryParse(host, out hostIpAddress);
            }
            catch
            {
                isIpAddress = false;
            }

            // Only a string that parses as an IPv6 address is bracketed; IPv4 addresses and host
            // names are returned trimmed but otherwise unchanged.
            if (isIpAddress && hostIpAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                //IPAddress is IPV6
                ipAddress = string.Format("[{0}]", ipAddress);
            }

            return ipAddress;
        }
    }
}

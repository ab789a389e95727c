using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Agilent.ACE2.Shared.BusinessLogic;

namespace ACE2_UI.Utilities
{
    /// <summary>
    /// Starts the programs the UI hands work to: the web browser and other applications, each as its own process.
    /// </summary>
    public static class ExternalAppLinks
    {
        /// <summary>Opens http://host (an IPv6 address in brackets, a full http: URL as it is) in the browser.</summary>
        public static void ShowWebPageAsSeparateProcess(string host)
        {
            InstrumentWebOperations.ShowWebPage(host);
        }

        /// <summary>Starts the program with the argument; a failure comes back as ApplicationException.</summary>
        public static void LaunchApplicationAsSeparateProcess(string path, string argument)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ApplicationException("The program path is empty");
            }

            try
            {
                Process.Start(new ProcessStartInfo(path, argument ?? string.Empty) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Error starting {0}", path), ex);
            }
        }

        /// <summary>
        /// The URL of the product search for a model on the company web site: the setting ModelFindQueryUrl of the
        /// program's configuration, with {0} replaced by the escaped model.
        /// </summary>
        public static string FormCompanyModelFindQuery(string model)
        {
            string format = ConfigurationManager.AppSettings["ModelFindQueryUrl"];
            if (string.IsNullOrEmpty(format))
            {
                format = "http://127.0.0.1/search?query={0}";
            }
            return string.Format(format, Uri.EscapeDataString(model ?? string.Empty));
        }

        /// <summary>True (and the address set) for a complete IPv4 (four numbers) or IPv6 address.</summary>
        public static bool IsValidIPAddress(string text, ref IPAddress address)
        {
            IPAddress parsed;
            if (string.IsNullOrEmpty(text) || !IPAddress.TryParse(text.Trim(), out parsed))
            {
                return false;
            }
            if (parsed.AddressFamily == AddressFamily.InterNetwork && text.Trim().Split('.').Length != 4)
            {
                return false;
            }
            address = parsed;
            return true;
        }
    }
}

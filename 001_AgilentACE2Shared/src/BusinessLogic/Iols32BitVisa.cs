using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    ///  This class provides information about a 32 bit VISA installed in the system.
    /// </summary>
    public class Iols32BitVisa
    {
        [DllImport("Kernel32.dll")]
        static extern int GetSystemWow64Directory(
            [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder lpBuffer, 
            [MarshalAs(UnmanagedType.U4)] UInt32 size);

            public enum VisaStatus
        {
            Missing = 0, // Nothing further needs to be done since VISA32 is not in the system directory
            Primary = 1, // The file version block had AGILENT or KEYSIGHT 
            Secondary = 2, // The file version block did not indicate AGILENT or KEYSIGHT
        };

        /// <summary>
        /// determine if a VISA32.DLL is installed
        /// </summary>
        /// <returns>enumeration result</returns>
        public static VisaStatus Status
        {
            get
            {
                VisaStatus result = VisaStatus.Missing;

                string sysFolder = Get32BitSystemDirectory();
                string fullPath = System.IO.Path.Combine(sysFolder, "visa32.dll");
                FileInfo info = new FileInfo(fullPath);

                if (info.Exists)
                {
                    try
                    {
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fullPath);

                        string company = fvi.CompanyName.ToLower();
                        if(company.IndexOf("agilent")>=0 || company.IndexOf("keysight")>=0)
                        {
                            result = VisaStatus.Primary;
                        }
                        else
                        {
                            result = VisaStatus.Secondary;
                        }
                    }
                    catch(Exception)
                    {
                        result = VisaStatus.Secondary;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Determine where the 32bit system directory is and return it.
        /// </summary>
        /// <returns>path of 32bit system directory</returns>
        private static string Get32BitSystemDirectory()
        {
            string result = System.Environment.SystemDirectory;

            // If we are running in a 64bit process, we use native API to get our 
            // SystemWow64Directory
            if (IntPtr.Size == 8)
            {
                StringBuilder pathString = new StringBuilder(1024);
                GetSystemWow64Directory(pathString, 1024);
                result = pathString.ToString();
            }

            return result;
        }
    }
}

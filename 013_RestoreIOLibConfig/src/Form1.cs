/*
 * Restores I/O library configuration saved under the user's roaming application data folder back
 * to machine-wide locations, all from Main without showing the form. It reads the install base
 * directory from a machine registry key and quits if that key, the saved folder or its XML file is
 * missing. It then stops a named discovery service, copies interface config files, moves etc
 * subfolders, and recreates registry keys and string values from the XML. The saved folder is
 * deleted only if every registry step succeeded, and the service is restarted last.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;

using Microsoft.Win32;


namespace RestoreIOLibConfig
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;

		public Form1()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(104, 0);
			this.Name = "Form1";
			this.Text = "Form1";

		}
		#endregion

		[STAThread]
		static void Main() 
		{
			RegistryKey rkIOLibHKLM;
			// OpenSubKey opens the key read-only and returns null when it is absent, so the
			// program exits before changing anything.
			rkIOLibHKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion");
			if (rkIOLibHKLM == null)
			{
				return;
			}

			string strCommonAppDataPath =System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
			// Interface config files go under the install base directory read from this key, while
			// etc subfolders go to a fixed path under the common application data folder.
			string strBaseDir = rkIOLibHKLM.GetValue("BaseDir").ToString();
			string strIntfcfgAppDataPath = strBaseDir + @"\intfcfg";
			
			string strDestEtcPath = strCommonAppDataPath + @"\Keysight\Keysight IO Libraries\VXI\etc";
			rkIOLibHKLM.Close();


			string strUserAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
		
			string strIOInfoPath = strUserAppDataPath + @"\agtIOInfo";
			string strIORegInfoXMLPath = strIOInfoPath + @"\ioRegInfo.xml";
			string strIORegInfoIntfcfgPath = strIOInfoPath + @"\intfcfg";
			string strIORegInfoEtcPath = strIOInfoPath + @"\etc";

			// Without both the saved folder and ioRegInfo.xml there is nothing to restore, so the
			// program exits before the service is stopped.
			if ((!Directory.Exists(strIOInfoPath)) || (!File.Exists (strIORegInfoXMLPath)))
			{
				return;
			}


			// shut down Agilent Instrument Discovery Service
			string serviceName = "Agilent Instrument Discovery Service";
			ServiceController [] services = ServiceController.GetServices();
			ServiceController svc = null;
			foreach (ServiceController service in services)
			{
				// The reference is kept even when the service is already stopped, so it is still
				// started at the end; Stop only sends the request and does not wait.
				if (service.DisplayName.Equals(serviceName, StringComparison.InvariantCulture))
				{
					svc = service;
					if (service.Status == ServiceControllerStatus.Stopped)
						break;
					service.Stop();
					break;
				}
			}


			DirectoryInfo dirIOReg_Intfcfg = new DirectoryInfo(strIORegInfoIntfcfgPath);
			DirectoryInfo dirIOReg_Etc = new DirectoryInfo(strIORegInfoEtcPath);
			// A missing source folder yields an empty array, so the matching loop does nothing.
			FileInfo[] arrFiles = dirIOReg_Intfcfg.Exists ? dirIOReg_Intfcfg.GetFiles() : new FileInfo[0];
			DirectoryInfo[] arrSubDirs = dirIOReg_Etc.Exists ? dirIOReg_Etc.GetDirectories() : new DirectoryInfo[0];

			// copy all the files
			foreach (FileInfo fileTmp in arrFiles)
			{
				string sourceFile = strIORegInfoIntfcfgPath + @"\" + fileTmp.Name;
				string destFile = strIntfcfgAppDataPath + @"\" + fileTmp.Name;
				
				File.Copy(sourceFile, destFile,true);
			}
			foreach (DirectoryInfo dirTmp in arrSubDirs)
			{
				string sourceSubDir = strIORegInfoEtcPath + @"\" + dirTmp.Name;
				string destSubDir = strDestEtcPath + @"\" + dirTmp.Name;
				
				// A destination subfolder that already exists is left untouched, and its saved
				// copy stays in place.
				if (!Directory.Exists(destSubDir))
				{
					Directory.Move(sourceSubDir, destSubDir);
				}
			}

			// create all HKLM registry keys
			// and set related value names' value from the ioRegInfo.xml doc
			System.Data.DataSet ds = new System.Data.DataSet("IORegInfo");
			// ReadSchema uses the schema inside the XML to build the IORegEntries and
			// RegValueNames tables.
			ds.ReadXml (strIORegInfoXMLPath, XmlReadMode.ReadSchema);
					
			DataTable tables;
			bool restoreFailed = false;
			tables = ds.Tables["IORegEntries"];
			// Keys are created before any values are written, so the next loop's OpenSubKey can
			// find them; a failed create only sets the flag.
			foreach (DataRow row in tables.Rows)
			{
				string subKeyStr = row["RegEntries"].ToString();
				try 
				{
					RegistryKey hklmSubKey = Registry.LocalMachine.CreateSubKey(subKeyStr);
					if (hklmSubKey != null) 
					{
						hklmSubKey.Close();
					}
				}
				catch (Exception)
				{
					restoreFailed = true;
				}
			}

			tables = ds.Tables["RegValueNames"];
			foreach (DataRow row in tables.Rows)
			{
				string subKey = row["SubKeyName"].ToString();
				string valueName = row["ValueName"].ToString();
				string valueStr = row["Value"].ToString();
				try 
				{
					// A key that cannot be opened is skipped without setting the flag, and every
					// value is written as a string.
					RegistryKey hklmSubKey = Registry.LocalMachine.OpenSubKey(subKey, true);
					if (hklmSubKey != null) 
					{
						hklmSubKey.SetValue(valueName, valueStr);
						hklmSubKey.Close();
					}
				}
				catch (Exception)
				{
					restoreFailed = true;
				}
			}
			
			// If any registry step failed, the saved folder is kept so a later run can try again.
			if (!restoreFailed)
				Directory.Delete(strIOInfoPath, true);

			// start "Agilent Instruments Discovery Service" 

			if (svc != null) 
			{
				svc.Refresh();

				// check that Instrument discovery service has completely stopped before starting it again
				int sleepTime = 200;
				int maxWaitTime = 5000;    // 5 seconds
				// Polls every 200 ms for up to 5000 ms, at most 25 sleeps, because the earlier
				// Stop call returns before the service has actually stopped.
				for (int i = 0; i < maxWaitTime; i += sleepTime)
				{
					if (svc.Status == ServiceControllerStatus.Stopped)
					{
						break;
					}
					System.Threading.Thread.Sleep(sleepTime);
					svc.Refresh();
				}

				// Any exception from Start is ignored, and the program then ends.
				try
				{
					svc.Start();
				}
				catch (Exception)
				{
					// it's possible the service is already running
				}
			}
		}
	}
}

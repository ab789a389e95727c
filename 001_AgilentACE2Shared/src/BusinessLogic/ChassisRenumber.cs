/*
 * Changes one chassis's assigned number in the chassis-number XML file. Both numbers are
 * range-checked first. The whole file is then read into Chassis objects. The change is refused if
 * the new number is already taken or the old one is absent. Otherwise the matching object is
 * updated and the file is regenerated from the list. Results are reported as an empty string on
 * success or an error message otherwise, and each failure is also logged when a log is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Connectivity.CommonOsAbstractions;
using System.Reflection;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class ChassisRenumber
    {
        private IAceLog _log;
        private string _renumberFilePath = string.Empty;
        /// <summary>
        /// Valid chassis numbers run from 1 to 32767.
        /// </summary>
        private const int MAX_CHASSIS_NUMBER = 32767;        

        public ChassisRenumber(CommonUtilities.IAppConfig appConfig, IAceLog log)
        {
            _log = log;
            // appConfig must be non-null; the file path is fixed here and read on every
            // RenumberOneChassis call.
            _renumberFilePath = Path.Combine(appConfig.ChassisRenumberPath, appConfig.ChassisRenumberFile);
        }

        /// <summary>
        /// This method takes the old chassis number and the new chassis number
        /// and reassigns the old chassis number.
        /// </summary>
        /// <param name="oldChassisNumber">The chassis number to be converted.</param>
        /// <param name="newChassisNumber">The new chassis number.</param>
        /// <returns>An empty string if successful, or error message.</returns>
        public string RenumberOneChassis(int oldChassisNumber, int newChassisNumber)
        {
            string retMessage = string.Empty;

            if (oldChassisNumber < 1 || oldChassisNumber > MAX_CHASSIS_NUMBER)
            {
                retMessage = string.Format("oldChassisNumber is out of range: {0}", oldChassisNumber);
                if(_log != null)
                    _log.Error(retMessage, MethodBase.GetCurrentMethod().Name);
                return retMessage;
            }

            if (newChassisNumber < 1 || newChassisNumber > MAX_CHASSIS_NUMBER)
            {
                retMessage = string.Format("newChassisNumber is out of range: {0}", newChassisNumber);
                if (_log != null)
                    _log.Error(retMessage, MethodBase.GetCurrentMethod().Name);
                return retMessage;
            }

            try
            {
                List<Chassis> chassis = ReadChassisNumberFile(_renumberFilePath);
                // The taken-number check runs before the old-number lookup, so renumbering chassis
                // 3 to 3 fails with "already assigned".
                var found = chassis.Find(item => item.ChassisNumber == newChassisNumber);
                if (found != null)
                {
                    retMessage = string.Format("Chassis number {0} is already assigned to another chassis.", newChassisNumber);
                    if(_log != null)
                        _log.Error(retMessage, MethodBase.GetCurrentMethod().Name);
                    return retMessage;
                }
                var foundPair = chassis.Find(item => item.ChassisNumber == oldChassisNumber);
                if (foundPair == null)
                {
                    retMessage = string.Format("Error renumbering chassis {0}: chassis not found in the chassis number file", oldChassisNumber);
                    if(_log != null)
                        _log.Error(retMessage, MethodBase.GetCurrentMethod().Name);
                    return retMessage;
                }
                // Only the number changes; the other fields are written back as they were read.
                foundPair.ChassisNumber = newChassisNumber;
                WriteChassisNumberFile(chassis, _renumberFilePath);	
            }
            catch (Exception ex)
            {
                // Parse failures, missing attributes and file errors all produce this same message
                // for the caller; the exception text goes only to the log.
                retMessage = "Error trapped reading or writing the chassis number file.";
                if(_log != null)
                {
                    string msg = string.Format("Error trapped reading or writing the chassis number file. Error is\n{0}", ex.Message);
                    _log.Error(msg, MethodBase.GetCurrentMethod().Name);
                }
            }

            return retMessage;
        }

        /// <summary>
        /// Holds one entry's attributes; the string properties keep the raw attribute text, so bus
        /// lists and line counts are not parsed here.
        /// </summary>
        public class Chassis
        {
            public Chassis()
            {
                ChassisNumber = -1;
                Vendor = string.Empty;
                Model = string.Empty;
                SerialNumber = string.Empty;
                PciBus1 = string.Empty;
                TrigBusList = string.Empty;
                NumOfTrigLines = string.Empty;
            }

            public int ChassisNumber { get; set; }
            public string Vendor { get; set; }
            public string Model { get; set; }
            public string SerialNumber { get; set; }
            public string PciBus1 { get; set; }
            public string TrigBusList { get; set; }
            public string NumOfTrigLines { get; set; }
        } // Chassis

        private List<Chassis> ReadChassisNumberFile(string path)
        {
            XElement document = XElement.Load(path);
            // Every child element of the root must carry all seven attributes: a missing one
            // throws a NullReferenceException and a non-numeric Chassis_Num throws a
            // FormatException, both caught by RenumberOneChassis.
            List<Chassis> chassisList = document.Elements()
            .Select(c => new Chassis
            {
                ChassisNumber = Int32.Parse(c.Attribute("Chassis_Num").Value.ToString()),
                Vendor = c.Attribute("Vendor").Value.ToString(),
                Model = c.Attribute("Model").Value.ToString(),
                SerialNumber = c.Attribute("Serial_Num").Value.ToString(),
                PciBus1 = c.Attribute("PCI_Bus1").Value.ToString(),
                TrigBusList = c.Attribute("TrigBusList").Value,
                NumOfTrigLines = c.Attribute("NumOfTrigLines").Value
            })
            .ToList();

            return chassisList;
        }

        /// <summary>
        /// This method writes the chassis number file from the Chassis list.
        /// </summary>
        /// <param name="chassis">List of chassis information.</param>
        /// <param name="path">Path to write file to.</param>
        public void WriteChassisNumberFile(List<Chassis> chassis, string path)
        {
            // The file is rebuilt from scratch with a declaration, a comment and the root
            // Chassis_Root. Attributes or elements not held in Chassis are not written back.
            XDocument doc = new XDocument(
                        new XDeclaration("1.0", "UTF-8", null),
                        new XComment("This file contains the chassis number information for all the enumerated chassis."));
            XElement root = new XElement("Chassis_Root");
            doc.Add(root);
            foreach (Chassis item in chassis)
            {
                XElement chas = new XElement("Chassis");
                // Attribute names match the ones ReadChassisNumberFile expects, so the written
                // file can be read again.
                chas.Add(new XAttribute("Chassis_Num", item.ChassisNumber));
                chas.Add(new XAttribute("Vendor", item.Vendor));
                chas.Add(new XAttribute("Model", item.Model));
                chas.Add(new XAttribute("Serial_Num", item.SerialNumber));
                chas.Add(new XAttribute("PCI_Bus1", item.PciBus1));
                chas.Add(new XAttribute("TrigBusList", item.TrigBusList));
                chas.Add(new XAttribute("NumOfTrigLines", item.NumOfTrigLines));
                root.Add(chas);
            }
            doc.Save(path);
        } // WriteChassisNumberFile        
    }
}

using System;
using System.IO;
using System.Xml;

namespace Agilent.TMFramework.Connectivity.Common.AgilentIO
{
    /// <summary>
    /// Debug settings of the I/O programs, read from AgDebugSettings.xml beside the program: an element per program with
    /// its settings as attributes, e.g. &lt;JalriLin Verbosity="2" /&gt;.
    /// </summary>
    public static class AgDebugSettings
    {
        private const string FileName = "AgDebugSettings.xml";

        /// <summary>The integer attribute of the first element of that name; the default when the file or entry is absent.</summary>
        public static int GetAttributeValueInt(string element, string attribute, int defaultValue)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName));
                XmlElement node = doc.GetElementsByTagName(element)[0] as XmlElement;
                int value;
                if (node != null && int.TryParse(node.GetAttribute(attribute), out value))
                {
                    return value;
                }
            }
            catch (Exception)
            {
                // no settings file
            }

            return defaultValue;
        }
    }
}

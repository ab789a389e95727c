using System;

namespace Agilent.ACE2.Shared.OtherAgents.IVI_Drivers
{
    /// <summary>
    /// Class that holds API information for IVI drivers.
    /// </summary>
    public class ApiInfo
    {
        private string _name = string.Empty;
        private string _type = string.Empty;
        private string _majorVersion = string.Empty;
        private string _minorVersion = string.Empty;

        /// <summary>
        /// Gets and sets name of API
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Gets and sets API type
        /// </summary>
        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Gets and sets API major version
        /// </summary>
        public string MajorVersion
        {
            get
            {
                return _majorVersion;
            }
            set
            {
                _majorVersion = value;
            }
        }

        /// <summary>
        /// Gets and sets API minor version
        /// </summary>
        public string MinorVersion
        {
            get
            {
                return _minorVersion;
            }
            set
            {
                _minorVersion = value;
            }
        }

        /// <summary>
        /// Ctor of empty API info
        /// </summary>
        public ApiInfo()
        {
        }
    }
}

/*
 * Holds one error report as plain data: the api and agent it came from, a numeric code and a list
 * of string parameters, all readable and writable through properties.
 */
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.Kingfisher
{
    public class Ace2Error
    {
        private string _agent = string.Empty;
        private string _api = string.Empty;
        /// <summary>
        /// -1 marks a code that was never set; the parameterless constructor leaves it at that
        /// value.
        /// </summary>
        private int _errorCode = -1;
        private List<string> _errorParameters = new List<string>();

        public Ace2Error()
        {
        }

        /// <summary>
        /// Leaves the parameter list as the empty list made by the field initializer, so callers
        /// add parameters through Parameters.
        /// </summary>
        public Ace2Error(string api, string agent, int errorCode)
        {
            _api = api;
            _agent = agent;
            _errorCode = errorCode;
        }

        public string Api
        {
            get
            {
                return _api;
            }
            set
            {
                _api = value;
            }
        }

        public string Agent
        {
            get
            {
                return _agent;
            }
            set
            {
                _agent = value;
            }
        }

        public int ErrorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                _errorCode = value;
            }
        }

        /// <summary>
        /// The getter returns the live list, so adding to it changes this error; the setter
        /// replaces the list outright with no null check.
        /// </summary>
        public List<string> Parameters
        {
            get
            {
                return _errorParameters;
            }
            set
            {
                _errorParameters = value;
            }
        }
    }
}

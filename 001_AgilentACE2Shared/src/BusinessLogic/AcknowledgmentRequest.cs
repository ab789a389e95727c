using System;
using System.Collections.Generic;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.ACEModel;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    /// Provides an abstraction to hold data for an acknowledgment request.
    /// </summary>
    public class AcknowledgmentRequest
    {
        private bool _isCompleted;
        private string _id = string.Empty;
        private string _passResponse = string.Empty;
        private string _failResponse = string.Empty;
        private string _noopResponse = string.Empty;

        private string _response = string.Empty;
        private List<string> _parmRequests = new List<string>();
        private Dictionary<string, string> _parmReturns = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AcknowledgmentRequest"/> class.
        /// </summary>
        public AcknowledgmentRequest() {}
        /// <summary>
        /// Initializes a new instance of the <see cref="AcknowledgmentRequest"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="passResponse">The pass response.</param>
        /// <param name="failResponse">The fail response.</param>
        /// <param name="noopResponse">The noop response.</param>
        public AcknowledgmentRequest(string id, string passResponse, string failResponse, string noopResponse ="")
        {
            _id = id;
            _passResponse = passResponse;
            _failResponse = failResponse;
            _noopResponse = noopResponse;
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public string Id
        {
            get { return _id;}
            set { _id = value; }
        }
        /// <summary>
        /// Gets or sets the success response.
        /// </summary>
        /// <value>
        /// The success response.
        /// </value>
        public string SuccessResponse 
        { 
            get { return _passResponse; }
            set { _passResponse = value; }
        }
        /// <summary>
        /// Gets or sets the fail response.
        /// </summary>
        /// <value>
        /// The fail response.
        /// </value>
        public string FailResponse 
        {
            get { return _failResponse; }
            set { _failResponse = value; }
        }
        /// <summary>
        /// Gets or sets the indeterminate response.
        /// </summary>
        /// <value>
        /// The indeterminate response.
        /// </value>
        public string IndeterminateResponse 
        {
            get { return _noopResponse; }
            set { _noopResponse = value; }
        }
        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        /// <value>
        /// The response.
        /// </value>
        public string Response 
        {
            get { return _response; }
            set { _response = value; }
        }

        /// <summary>
        /// Gets the parm requests.
        /// </summary>
        /// <value>
        /// The parm requests.
        /// </value>
        public List<string> ParmRequests { get { return _parmRequests; } }
        /// <summary>
        /// Gets the parm returns.
        /// </summary>
        /// <value>
        /// The parm returns.
        /// </value>
        public Dictionary<string, string> ParmReturns { get { return _parmReturns;  } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is completed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is completed; otherwise, <c>false</c>.
        /// </value>
        public bool IsCompleted 
        { 
            get { return _isCompleted; } 
            private set { _isCompleted = value; }
        }
        /// <summary>
        /// Gets a value indicating whether this instance is ack requested.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is ack requested; otherwise, <c>false</c>.
        /// </value>
        public bool IsAckRequested 
        {
            get
            {
                if (string.IsNullOrEmpty(Id))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Signals that the operation associated with the ack request has succeeded.
        /// </summary>
        public void OperationSucceeded()
        {
            Response = SuccessResponse;
            IsCompleted = true;
        }
        /// <summary>
        /// Signals that the operation associated with the ack request has failed.
        /// </summary>
        public void OperationFailed()
        {
            Response = FailResponse;
            IsCompleted = true;
        }
        /// <summary>
        /// Signals that the operation associated with the ack request has completed, but the
        /// status of the operation's result is indeterminate.
        /// </summary>
        public void OperationIndeterminate()
        {
            Response = IndeterminateResponse;
            IsCompleted = true;
        }
        /// <summary>
        /// Fills the return data.
        /// </summary>
        /// <param name="parmCallback">The parm callback.</param>
        public void FillReturnData(Func<string, string> parmCallback)
        {
            string value;
            foreach (string parm in ParmRequests)
            {
                value = parmCallback(parm);
                if (value != null)
                {
                    // parm was satisfied
                    ParmReturns.Add(parm, value); // store it
                }
            }
        }
    }
}

/*
 * Bundles a model element with an intent and with an optional agent, request tracker and
 * acknowledgment request. It also carries manual-release VISA and SICL ids and the error details
 * collected while the item is handled. Each constructor sets every member it does not take to
 * null, or to empty for the two ids, with the intent defaulting to WorkItemIntent.Default. Error
 * state is filled through AddErrorParameter and ErrorCode and reset by ClearErrors.
 */
using System.Collections.Generic;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.Discovery
{
    public class WorkItem
    {
        /// <summary>
        /// No constructor sets ErrorCode, so it stays null until it is assigned or ClearErrors
        /// runs.
        /// </summary>
        public WorkItem()
        {
            Element = null;
            Intent = WorkItemIntent.Default;
            Agent = null;
            Tracker = null;
            Acknowledgment = null;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        public WorkItem( ModelElement element )
        {
            Element = element;
            Intent = WorkItemIntent.Default;
            Agent = null;
            Tracker = null;
            Acknowledgment = null;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        public WorkItem(ModelElement element, WorkItemIntent intent)
        {
            Element = element;
            Intent = intent;
            Agent = null;
            Tracker = null;
            Acknowledgment = null;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        public WorkItem(ModelElement element, WorkItemIntent intent, IBasicAgent agent)
        {
            Element = element;
            Intent = intent;
            Agent = agent;
            Tracker = null;
            Acknowledgment = null;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        public WorkItem( ModelElement element, WorkItemIntent intent, RequestTracker tracker )
        {
            Element = element;
            Intent = intent;
            Agent = null;
            Tracker = tracker;
            Acknowledgment = null;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        public WorkItem( ModelElement element, WorkItemIntent intent, IBasicAgent agent, RequestTracker tracker )
        {
            Element = element;
            Intent = intent;
            Agent = agent;
            Tracker = tracker;
            Acknowledgment = null;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        /// <summary>
        /// Copies the element, intent, agent, tracker and acknowledgment, so both items share the
        /// same tracker and acknowledgment objects. The manual-release ids, ErrorCode and error
        /// parameters are not copied. The new item therefore starts with empty ids, a null
        /// ErrorCode and its own empty parameter list.
        /// </summary>
        public WorkItem( WorkItem source )
        {
            Element = source.Element;
            Intent = source.Intent;
            Agent = source.Agent;
            Tracker = source.Tracker;
            Acknowledgment = source.Acknowledgment;
            ManualReleaseVisaId = string.Empty;
            ManualReleaseSiclId = string.Empty;
        }

        public ModelElement Element { get; set; }
        public WorkItemIntent Intent { get; set; }
        public IBasicAgent Agent { get; set; }
        public RequestTracker Tracker { get; set; }
        public AcknowledgmentRequest Acknowledgment { get; set; }
        public string ManualReleaseVisaId { get; set; }
        public string ManualReleaseSiclId { get; set; }

        /// <summary>
        /// The list is created once per item and exposed without a setter, so callers add to it or
        /// clear it but cannot replace it.
        /// </summary>
        private List<object> _errorParameters = new List<object>();
        public List<object> ErrorParameters
        {
            get { return _errorParameters; }
        }
        
        public string ErrorCode { get; set; }
        
        /// <summary>
        /// Resets ErrorCode to empty rather than null, so after this call it differs from the null
        /// ErrorCode of a new item.
        /// </summary>
        public void ClearErrors()
        {
            _errorParameters.Clear();
            ErrorCode = string.Empty;
        }

        public void AddErrorParameter( object param )
        {
            _errorParameters.Add( param );
        }

    }
}

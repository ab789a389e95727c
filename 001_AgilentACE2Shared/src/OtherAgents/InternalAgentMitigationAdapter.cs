/*
 * Marks instruments that need automatic GPIB polling disabled and publishes server messages about
 * them. ApplyMitigations walks the mitigation definitions from the instrument info and attaches a
 * message record to each matching device. IsMitigationRequired and SendMitigationMessages later
 * look at an interface's child elements for those attached records and publish them through the
 * request service. SendMitigationRevokeMessage publishes one message saying the condition is
 * cleared. Every method depends on the objects passed to the constructor, and when one it needs is
 * null it does nothing or reports false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.OtherAgents
{
    public class InternalAgentMitigationAdapter : IInternalAgent
    {
        private IRequestService _requestService;
        private AceModelRestricted _model;
        private InternalAgentInstrumentInfo _instInfo;
        private IAceLog _log;

        public InternalAgentMitigationAdapter(IRequestService requestService, AceModelRestricted model, InternalAgentInstrumentInfo instInfo, IAceLog log)
        {
            _requestService = requestService;
            _model = model;
            _instInfo = instInfo;
            _log = log;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IInternalAgent Member
        public void Initialize()
        {
        }

        public void StartBackgroundProcessing(CancellationToken token)
        {
        }
        #endregion

        #region IInternalAgent public members
        public void ApplyMitigations(ModelDevice device)
        {
            // With any dependency missing, no device is marked.
            if ((_model != null) && (_instInfo != null) && _requestService != null)
            {
                MitigationDefinition[] mitigationDefs = _instInfo.GetMitigations();

                foreach (MitigationDefinition mitigationDef in mitigationDefs)
                {
                    // Only the definition whose Id is GpibAutoPollDisable is acted on, compared
                    // ignoring case under the current culture. All other definitions are skipped.
                    if (mitigationDef.Id.Equals("GpibAutoPollDisable", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ApplyGpibAutoPollDisableMitigation(device, mitigationDef);
                    }
                }
            }
        }

        public bool IsMitigationRequired(ModelInterface intfc, string mitigationName)
        {
            bool mitigationRequired = false;

            // The name asked about is the message id that ApplyGpibAutoPollDisableMitigation
            // attaches, not the definition id. Any other name yields false.
            if ("Mitigation_GpibAutoScanDisabled_Id".Equals(mitigationName, StringComparison.CurrentCultureIgnoreCase))
            {
                mitigationRequired = this.IsGpibAutoPollDisableMitigationRequired(intfc);
            }

            return mitigationRequired;
        }

        public void SendMitigationMessages(ModelInterface intfc, string mitigationName)
        {
            // Names other than the GPIB auto-scan message id publish nothing.
            if ("Mitigation_GpibAutoScanDisabled_Id".Equals(mitigationName, StringComparison.CurrentCultureIgnoreCase))
            {
                SendGpibAutoPollDisableMessages(intfc, mitigationName);
            }
        }

        public void SendMitigationRevokeMessage(ModelInterface intfc, string mitigationName)
        {
            if ("Mitigation_GpibAutoScanDisabled_Id".Equals(mitigationName, StringComparison.CurrentCultureIgnoreCase))
            {
                this.SendGpibAutoPollDisableRevokeMessage(intfc, mitigationName);
            }
        }
        #endregion

        #region Private methods
        private void ApplyGpibAutoPollDisableMitigation(ModelDevice device, MitigationDefinition mitigationDef)
        {
            // Only devices whose agent name is one of these two can receive the message.
            string[] gpibIoAgents = new string[] { @"IoAgentGpibPci", @"IoAgentGpibUsb" };

            var existingMessages = device.MitigationMessages.FindMessagesByName("Mitigation_GpibAutoScanDisabled_Id");
            // Every condition must hold. The device has no message with this id yet, so repeated
            // calls attach it once. It is neither failed nor deleted, and its agent is in the
            // list. The definition's first parameter equals its model number, ignoring case.
            // Example: a definition whose first parameter is "ABC" marks a non-failed device with
            // ModelNumber "abc" on IoAgentGpibUsb.
            if (
                (existingMessages.Count <= 0)
                && (device.Failed == false)
                && (device.Deleted == false)
                && gpibIoAgents.Contains(device.AgentName)
                && (mitigationDef.Parameters.Count() > 0)
                && (mitigationDef.Parameters[0].Value.Equals(device.ModelNumber, StringComparison.CurrentCultureIgnoreCase)))
            {
                // The device's parent element supplies the VISA name that becomes the message's
                // second parameter.
                var intf = _model.FindElementById(device.ParentId) as ModelInterface;
                MessageRecord messageRec = new MessageRecord("Mitigation_GpibAutoScanDisabled_Id", "Mitigation_GpibAutoScanDisabled_Format");
                // Parameters go model number first, then VISA name, the same order
                // GetGpibAutoPollDisableMitigationMessages uses when it refills them.
                messageRec.Parameters.Add(device.ModelNumber);
                messageRec.Parameters.Add(intf.VisaName);

                device.MitigationMessages.AddMitigation(messageRec);

                if (_log != null)
                {
                    _log.Message(string.Format("Need mitigation for {0}", device.ModelNumber), LogUtils.MethodName(this));
                }
            }
        }

        private bool IsGpibAutoPollDisableMitigationRequired(ModelInterface intfc)
        {
            var messages = GetGpibAutoPollDisableMitigationMessages(intfc);
            // An interface counts as needing the mitigation as soon as one direct child carries
            // the message.
            return ((messages != null) && (messages.Count > 0));
        }

        private void SendGpibAutoPollDisableMessages(ModelInterface intfc, string mitigationId)
        {            
            if ((_requestService != null) && ((intfc != null) && (string.IsNullOrEmpty(mitigationId) == false)))
            {
                // Keeps records whose MessageId equals the given id with an exact, case-sensitive
                // comparison, unlike the case-insensitive dispatch in SendMitigationMessages.
                var messageRecords = GetGpibAutoPollDisableMitigationMessages(intfc).Where(m => m.MessageId == mitigationId).ToList();
                
                if ((messageRecords != null) && (messageRecords.Count > 0))
                {
                    foreach (MessageRecord mitigationMessage in messageRecords)
                    {
                        // One publish request goes out per record, so an interface with two
                        // flagged instruments publishes twice.
                        _requestService.RequestPublishServerMessage(mitigationMessage);
                    }
                }
            }
        }

        private void SendGpibAutoPollDisableRevokeMessage(ModelInterface intfc, string mitigationId)
        {
            if ((intfc != null) && (_requestService != null) && (string.IsNullOrEmpty(mitigationId) == false))
            {
                // The revoke message is built fresh and carries only the interface's VISA name. It
                // neither reads nor removes the records attached to devices.
                var mitigationRevokeMsg = new MessageRecord("Mitigation_GpibAutoScanEnabled_Id", "Mitigation_GpibAutoScanEnabled_Format");
                mitigationRevokeMsg.AddParameter(intfc.VisaName);

                _requestService.RequestPublishServerMessage(mitigationRevokeMsg);
            }
        }

        private List<MessageRecord> GetGpibAutoPollDisableMitigationMessages(ModelInterface intfc)
        {
            // Returns a list in every case, empty when the model, request service or interface is
            // missing, so callers can count it without a null check.
            List<MessageRecord> messages = new List<MessageRecord>();

            if (_model != null && _requestService != null && intfc != null)
            {
                // Only direct children of the interface are examined.
                ModelElement[] childElements = _model.GetChildren(intfc);
                if (childElements != null)
                {
                    foreach (var child in childElements)
                    {
                        var childMitigationMessages = child.MitigationMessages.FindMessagesByName("Mitigation_GpibAutoScanDisabled_Id");
                        var childDevice = child as ModelDevice;
                        if (childMitigationMessages != null && childMitigationMessages.Count > 0)
                        {
                            foreach (var message in childMitigationMessages)
                            {
                                // Parameters are cleared and refilled with the child's current
                                // model number and the interface's VISA name. Published text
                                // therefore reflects current values rather than those captured
                                // when the message was attached.
                                message.Parameters.Clear();
                                message.AddParameter(childDevice.ModelNumber);
                                message.AddParameter(intfc.VisaName);

                                messages.Add(message);
                            }
                        }
                    }
                }
            }

            return messages;
        }
        #endregion
    }
}

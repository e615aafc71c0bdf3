/*
 * Sends mail for an opened incident by returning the command built by
 * SendNotificationTools.RetrieveFile from the configured attachment settings. If that call throws
 * InvalidOperationException, it instead returns a command carrying a localized agent-version error
 * message, addressed through the recipients inherited from SendMailAction.
 */
using System;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Conformity;
using Miletia.Common.Utils;

namespace Miletia.Manager.AutomaticPolicies.Action
{
    [Serializable]
    public class SendMailWithAttachmentAction : SendMailAction
    {
        public string Attachment { get; set; }
        public bool CompressAttachment { get; set; }
        public bool GetLastModified { get; set; }

        protected override CommandPoco RunAction(DaoTransaction daoTransaction, RecipePoco recipe, IIncidentTriggerData triggerData)
        {
            // Only IncidentOpenedTriggerData is handled; any other type, or null, falls to the
            // else branch and throws.
            var incidentOpenedTriggerData = triggerData as IncidentOpenedTriggerData;
            if (incidentOpenedTriggerData != null)
            {
                try
                {
                    return SendNotificationTools.RetrieveFile(
                        recipe,
                        incidentOpenedTriggerData,
                        Attachment, CompressAttachment, GetLastModified);
                }
                catch (InvalidOperationException)
                {
                    // The exception is not rethrown; the fallback mail passes null as its third
                    // argument and the localized error text as its fourth.
                    var sendMailModel = SendNotificationTools.PrepareMailNotificationForOpenedIncident(
                        incidentOpenedTriggerData.Incident,
                        incidentOpenedTriggerData.Alert,
                        null,
                        Localization.Instance["Mail_Incident_ErrorAgentVersion"]);

                    // The agent is read through triggerData, the same object as
                    // incidentOpenedTriggerData.
                    return SendNotificationTools.CreateCommand(
                        daoTransaction,
                        triggerData.Incident.Agent,
                        sendMailModel,
                        MailingLists,
                        EmailAddresses,
                        CustomFields);
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("triggerData", "Unsupported trigger data type for sending mail.");
            }
        }
    }
}

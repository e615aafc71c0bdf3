/*
 * Builds a mail notification command for incident triggers. The public RunAction accepts any
 * incident trigger data and hands it, with the transaction, to a protected virtual overload. That
 * overload prepares an opened- or closed-incident mail model and passes it, together with the
 * incident's agent and the configured recipients, to SendNotificationTools.CreateCommand.
 * Unsupported triggers throw ArgumentOutOfRangeException, and the public method catches every
 * exception, logs it and returns null.
 */
namespace Miletia.Manager.AutomaticPolicies.Action
{
    using Miletia.Dao;
    using Miletia.Manager.Common.Domain.AutomaticPolicies;
    using Miletia.Manager.AutomaticPolicies.TriggersData;
    using Miletia.Manager.Common.Domain.Tasks;
    using System;
    using Miletia.Common.AutomaticPolicies;
    using Miletia.Manager.AutomaticPolicies.Tools;
    using Miletia.Common.Models;

    [Serializable]
    public class SendMailAction : IActionSettings, IUpdatedAction
    {
        #region Properties
        /// <summary>
        /// The mailing list ids, literal addresses and custom field ids below are passed unchanged
        /// to CreateCommand for both incident kinds.
        /// </summary>
        public int[] MailingLists { get; set; }

        public string[] EmailAddresses { get; set; }

        public int[] CustomFields { get; set; }
        #endregion

        #region Methods
        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            try
            {
                var incidentTriggerData = triggerData as IIncidentTriggerData;

                if (incidentTriggerData != null)
                {
                    return RunAction(transaction, recipe, incidentTriggerData);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("triggerData", "Unsupported trigger data type for sending mail.");
                }
            }
            catch (Exception ex)
            {
                Miletia.Common.Logging.Logger.GetLogger(this).Warn("AutomaticPolicies - SendMailAction failed!", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Overridable; opened incidents are tested before closed ones, and anything else throws.
        /// Putting the transaction first in the parameter list keeps this overload distinct from
        /// the public interface method.
        /// </summary>
        protected
        virtual CommandPoco RunAction(DaoTransaction daoTransaction, RecipePoco recipe, IIncidentTriggerData triggerData)
        {
            var incidentOpenedTriggerData = triggerData as IncidentOpenedTriggerData;
            if (incidentOpenedTriggerData != null)
            {
                var model = SendNotificationTools.PrepareMailNotificationForOpenedIncident(incidentOpenedTriggerData.Incident, incidentOpenedTriggerData.Alert);
                return SendNotificationTools.CreateCommand(daoTransaction, triggerData.Incident.Agent, model, MailingLists, EmailAddresses, CustomFields);
            }

            var incidentClosedTriggerData = triggerData as IncidentClosedTriggerData;
            if (incidentClosedTriggerData != null)
            {
                var model = SendNotificationTools.PrepareMailNotificationForClosedIncident(incidentClosedTriggerData.Incident, incidentClosedTriggerData.Duration, incidentClosedTriggerData.AlertsCount);
                return SendNotificationTools.CreateCommand(daoTransaction, triggerData.Incident.Agent, model, MailingLists, EmailAddresses, CustomFields);
            }
			
            // Reached for incident data that is neither opened nor closed; the public RunAction
            // logs it and returns null.
            throw new ArgumentOutOfRangeException("triggerData", "Unsupported trigger data type for sending mail.");
        }
        #endregion
	}
}

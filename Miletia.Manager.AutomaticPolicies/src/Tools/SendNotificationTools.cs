/*
 * Builds notification e-mails for incident-driven automatic policies and wraps them in commands.
 * The two Prepare methods gather rule, agent and incident details and localized labels. They pass
 * these as a positional array to a built-in template, "incident-opened" or "incident-closed", add
 * the theme logo as an inline picture and, for opened incidents, an optional file attachment.
 * CreateCommand then resolves recipients from numbered mailing-list settings, explicit addresses
 * and, in the transactional overload, agent custom field values, and wraps the model in a
 * MailSendCommand. RetrieveFile separately builds a command that asks one agent, under a recipe,
 * to archive a file for an incident.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Utils;
using Miletia.BaseConfiguration;
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Commands;
using Localization = Miletia.Common.Utils.Localization;
using OemConfiguration = Miletia.Common.OemConfiguration;
using Miletia.Dao.Repository.Common;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Manager.AutomaticPolicies.Tools
{
    public static class SendNotificationTools
    {
        #region Public methods

        /// <summary>
        /// Retourne un objet MailSendModel à partir de l incident et remplit les informations du model à partir de templates built-in
        /// </summary>
        /// <param name="incident"></param>
        /// <param name="alert"></param>
        /// <param name="file"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static MailSendModel PrepareMailNotificationForOpenedIncident(IncidentManagementPoco incident, MonitoringAlertPoco alert = null, FileAgentPoco file = null, string errorMessage = null)
        {
            // The incident's MonitoringRule and Agent are dereferenced without checks, so both
            // must be loaded or this throws NullReferenceException.
            var monitoringRule = incident.MonitoringRule;

            var managerName = Localization.Instance["Header_Manager"];
            // The external HTTPS address is used both as the template base address and as the root
            // of the incident deep link.
            var url = ManagerUtils.GetExternalHttpsAddress();

            var ruleName = monitoringRule.Name;
            var machineName = incident.Agent.MachineName;
            // Converted to server local time and formatted day first, with a two-digit year, a
            // dash and 24-hour time.
            var startDate = incident.StartDate.ToLocalTime().ToString("dd/MM/yy - HH:mm");
            var agentIp = incident.Agent.IpAddress;
            var alertSeverity = monitoringRule.AlertLevel.StoredName();
            var agentMacAddress = incident.Agent.MacAddress;

            // Only the current thread culture is passed, so localized rule texts are built for
            // that single culture.
            var cultures = new List<string> { System.Globalization.CultureInfo.CurrentCulture.ToString() };
            var monitoringRuleModel = UtilsMonitoringAdvanced.CreateMonitoringRuleModelFromRule(monitoringRule, cultures);
            // The optional alert is forwarded as is; the closed-incident method passes null here
            // instead.
            var conditionsHtml = HtmlGenerator.GenerateTableForConditionsTrigger(monitoringRule.ConditionTriggers, monitoringRuleModel, alert);

            // For incident id 42 the link target is url +
            // "/#/Monitoring/IncidentManagement/?incidentId=42".
            var incidentLink = HtmlGenerator.GenerateManagerLink(url + "/#/Monitoring/IncidentManagement/?incidentId=" + incident.Id, "Go to the Incident");
            // A rule without a template shows the localized "none" text in the maintenance task
            // row.
            var taskName = monitoringRule.Template != null ? monitoringRule.Template.Name : Localization.Instance["Common_None"];
            var fileInfo = file != null ? file.Filename : Localization.Instance["Common_None"];
            // An error message replaces the file name in the attachment row and is inserted into
            // the HTML unescaped; the file itself is still attached below if one was given.
            if (errorMessage != null)
            {
                fileInfo = "<span style='color:red;'>" + errorMessage + "</span>";
            }
            var majorHeader = Localization.Instance["Mail_SentBy"];
            // With no arguments, the localized text must contain no {n} placeholders, or
            // string.Format throws FormatException.
            var message = string.Format(Localization.Instance["Mail_ReceiveIncidentOpened"]);
            // The subject format receives the machine name as {0} and the rule name as {1}.
            var subject = string.Format(Localization.Instance["Mail_IncidentOpenedSubject"], machineName, ruleName);
            // The array is positional: header, subject and message come first, then label/value
            // pairs, then the link last. Inserting or reordering entries shifts every value the
            // template receives.
            var args = new string[]
                {
                    majorHeader,
                    subject,
                    message,
                    Localization.Instance["Mail_Incident_RuleName"],
                    ruleName,
                    Localization.Instance["Mail_Incident_Severity"],
                    alertSeverity,
                    Localization.Instance["Mail_Incident_Device"],
                    string.Format("{0} - {1} - {2}", agentIp, machineName, agentMacAddress),
                    Localization.Instance["Mail_Incident_StartDate"],
                    startDate,
                    Localization.Instance["Mail_Incident_MaintenanceTask"],
                    taskName,
                    Localization.Instance["Mail_Incident_Attachment"],
                    fileInfo,
                    Localization.Instance["Mail_Incident_RuleDetails"],
                    conditionsHtml,
                    incidentLink
                };

            // When no mail comes back from the template, null is returned; CreateCommand turns a
            // null model into a null command.
            var mail = MailUtils.GetMailFromTemplate("incident-opened", managerName, url, args);
            if (mail == null)
            {
                return null;
            }

            // The relative path depends on the OEM theme and is registered as the inline picture
            // "logo.png".
            var logoId = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
            mail.Pictures.Add("logo.png", logoId);


            if (file != null)
            {
                // The attachment is keyed by its displayed file name and points at the physical
                // path resolved from the file record.
                var physicalPath = DaoFileBase<FileBasePoco, int>.GetPhysicalFilePath(file);

                mail.FilesToAttach.Add(file.Filename, physicalPath);

                // delete attachments once sent
                mail.DeleteAttachments = true;
            }

            return mail;
        }

        /// <summary>
        /// Retourne un objet MailSendModel à partir de l incident et remplit les informations du model à partir de templates built-in
        /// </summary>
        /// <param name="incident"></param>
        /// <param name="duration"></param>
        /// <param name="alertsCount"></param>
        /// <returns></returns>
        public static MailSendModel PrepareMailNotificationForClosedIncident(IncidentManagementPoco incident, TimeSpan duration, int alertsCount)
        {
            var monitoringRule = incident.MonitoringRule;

            var managerName = Localization.Instance["Header_Manager"];
            var url = ManagerUtils.GetExternalHttpsAddress();

            var ruleName = monitoringRule.Name;
            var machineName = incident.Agent.MachineName;
            var startDate = incident.StartDate.ToLocalTime().ToString("dd/MM/yy - HH:mm");
            // EndDate goes through the same local-time conversion and format as StartDate.
            var endDate = incident.EndDate.ToLocalTime().ToString("dd/MM/yy - HH:mm");
            var agentIp = incident.Agent.IpAddress;
            var alertSeverity = monitoringRule.AlertLevel.StoredName();
            var agentMacAddress = incident.Agent.MacAddress;

            var cultures = new List<string> { CultureInfo.CurrentCulture.ToString() };
            var monitoringRuleModel = UtilsMonitoringAdvanced.CreateMonitoringRuleModelFromRule(monitoringRule, cultures);
            var conditionsHtml = HtmlGenerator.GenerateTableForConditionsTrigger(monitoringRule.ConditionTriggers, monitoringRuleModel, null);
            var incidentLink = HtmlGenerator.GenerateManagerLink(url + "/#/Monitoring/IncidentManagement/?incidentId=" + incident.Id, "Go to the Incident");

            var majorHeader = Localization.Instance["Mail_SentBy"];
            var theMessage = Localization.Instance["Mail_ReceiveIncidentClosed"];
            // The "closed by" suffix is appended only when ClosedBy has non-whitespace content,
            // giving message + " " + label + " " + name.
            if (!string.IsNullOrWhiteSpace(incident.ClosedBy))
            {
                theMessage += " " + Localization.Instance["MonitoringIncidentManagement_ClosedMessage"] + " " +
                              incident.ClosedBy;
            }
            var subject = string.Format(Localization.Instance["Mail_IncidentClosedSubject"], machineName, ruleName);
            // The duration format @"dd\d\ hh\h\ mm\m" renders 1 day 3 h 5 min as "01d 03h 05m".
            // Seconds are dropped, and days use more than two digits when needed.
            var args = new string[]
                {
                    majorHeader,
                    subject,
                    theMessage,
                    Localization.Instance["Mail_Incident_RuleName"],
                    ruleName,
                    Localization.Instance["Mail_Incident_Severity"],
                    alertSeverity,
                    Localization.Instance["Mail_Incident_Device"],
                    string.Format("{0} - {1} - {2}", agentIp, machineName, agentMacAddress),
                    Localization.Instance["Mail_Incident_StartDate"],
                    startDate,
                    Localization.Instance["Mail_Incident_EndDate"],
                    endDate,
                    Localization.Instance["Mail_Incident_Duration"],
                    duration.ToString(@"dd\d\ hh\h\ mm\m"),
                    Localization.Instance["Mail_Incident_NbOfAlerts"],
                    alertsCount.ToString(),
                    Localization.Instance["Mail_Incident_RuleDetails"],
                    conditionsHtml,
                    incidentLink
                };

            // This template gets no attachment; the logo is added only when a mail was produced,
            // and a null result is still returned.
            var mail = MailUtils.GetMailFromTemplate("incident-closed", managerName, url, args);
            if (mail != null)
            {
                var logoId = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                mail.Pictures.Add("logo.png", logoId);
            }

            return mail;
        }

        /// <summary>
        /// Ajoute une commande à la liste avec le type MailSend paramétré avec le model modèle
        /// </summary>
        /// <param name="model"></param>
        /// <param name="mailingLists"></param>
        /// <param name="emailAddresses"></param>
        /// <returns></returns>
        public static CommandPoco CreateCommand(MailSendModel model, int[] mailingLists, string[] emailAddresses = null)
        {
            // The command stays null when the model is null, so results of the Prepare methods can
            // be passed in directly.
            CommandPoco command = null;

            if (model != null)
            {

                model.Html = true;
                // Any recipients already set in model.To are replaced by the resolved list.
                model.To = GetMailList(mailingLists, emailAddresses);

                command = new CommandPoco
                {
                    BinaryCommand = new MailSendCommand
                    {
                        Model = model
                    },
                    CommandType = typeof(MailSendCommand).ToString(),
                    Guid = Guid.NewGuid()
                };

                // The outer CommandPoco and the inner MailSendCommand share one identifier through
                // this copy of the freshly generated Guid.
                command.BinaryCommand.WebGuid = command.Guid;
            }

            return command;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// liste des mails
        /// </summary>
        /// <param name="mailingLists"></param>
        /// <param name="emailAddresses"></param>
        /// <returns></returns>
        private static IList<string> GetMailList(IEnumerable<int> mailingLists, IEnumerable<string> emailAddresses)
        {
            // Mailing-list addresses come first, in list order, then explicit addresses;
            // duplicates are not removed here.
            var mails = new List<string>();

            if (mailingLists != null)
            {
                foreach (var mailListId in mailingLists)
                {
                    var strGroup = GetMailingListForGroup(mailListId);
                    if (!string.IsNullOrWhiteSpace(strGroup))
                    {
                        // Splitting on ';' drops empty parts and the filter drops blank ones, but
                        // entries are not trimmed. "a@x;; b@x" yields "a@x" and " b@x".
                        var lstMails =
                            strGroup.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        mails.AddRange(lstMails.Where(m => !string.IsNullOrWhiteSpace(m)));
                    }
                }
            }

            if (emailAddresses != null && emailAddresses.Any())
            {
                foreach (var emailAddress in emailAddresses)
                {
                    // Each explicit entry may itself hold several ';'-separated addresses, which
                    // are split the same way.
                    if (!string.IsNullOrWhiteSpace(emailAddress))
                    {
                        var lstMails =
                            emailAddress.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        mails.AddRange(lstMails.Where(m => !string.IsNullOrWhiteSpace(m)));
                    }
                }
            }
            return mails;
        }

        private static string GetMailingListForGroup(int mailingListId)
        {
            // Only ids 1 to 5 map to configuration keys. Any other id returns an empty string and
            // adds no recipients.
            switch (mailingListId)
            {
                case 1:
                    return
                        DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP1);
                case 2:
                    return
                        DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP2);
                case 3:
                    return
                        DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP3);
                case 4:
                    return
                        DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP4);
                case 5:
                    return
                        DaoManagerConfiguration.GetConfig(ConfigurationManager.MAIL_TO_GROUP5);
                default:
                    return string.Empty;
            }
        }

        internal static CommandPoco RetrieveFile(RecipePoco recipe, IncidentOpenedTriggerData triggerData, string file, bool compress, bool getLastModified)
        {
            // triggerData.Incident and its Agent are dereferenced directly and must be present.
            var agent = triggerData.Incident.Agent;

            Version agentVersion;
            // A null or unparseable version throws ArgumentException. Version.TryParse needs at
            // least major.minor, so "2" alone fails.
            if (agent.DeviceAgentVersion == null || !Version.TryParse(agent.DeviceAgentVersion, out agentVersion) || agentVersion == null)
            {
                throw new ArgumentException("Agent version is not valid.");
            }

            // check if archive is available in the agent, minimum version is required for this feature
            if (agentVersion.CompareTo(new Version(2, 15, 1, 0)) < 0)
            {
                throw new InvalidOperationException("Agent version is lower than 2.15.1, cannot send notification with files.");
            }

            // This Guid identifies the outer command and is also the WebGuid of the
            // PlayCommandOnAgentCommand.
            var fileArchiveCommandGuid = Guid.NewGuid();

            // The inner archive command gets its own separate WebGuid, reused below as the Guid of
            // the CommandPoco that wraps it.
            var fileArchiveCommand = new FileArchiveCommand
            {
                WebGuid = Guid.NewGuid(),
                Model = new FileArchiveModel
                {
                    TargetPath = file,
                    IncidentId = triggerData.Incident.Id,
                    Compress = compress,
                    GetLastModifiedFile = getLastModified
                }
            };

            // Wraps the archive request so it is played under the recipe's id on exactly one
            // target, the incident's agent identifier.
            var playCommandOnAgentCommand = new PlayCommandOnAgentCommand()
            {
                WebGuid = fileArchiveCommandGuid,
                Model = new PlayCommandOnAgentModel
                {
                    RecipeId = recipe.Id,
                    Commands = new List<CommandPoco>()
                    {
                        new CommandPoco
                        {
                            Guid = fileArchiveCommand.WebGuid,
                            BinaryCommand = fileArchiveCommand,
                            CommandType = typeof(FileArchiveCommand).ToString()
                        }
                    },
                    To = new List<Guid>
                    {
                        agent.AgentIdentifier
                    }
                }
            };

            // The returned command carries the same Guid as the PlayCommandOnAgentCommand's
            // WebGuid, linking both levels.
            var command = new CommandPoco
            {
                Guid = fileArchiveCommandGuid,
                CommandType = typeof(PlayCommandOnAgentCommand).ToString(),
                BinaryCommand = playCommandOnAgentCommand
            };

            return command;
        }

        public static CommandPoco CreateCommand(DaoTransaction daoTransaction, AgentPoco agent, MailSendModel mailSendModel, int[] mailingLists, string[] emailAddresses, int[] customFields)
        {
            // The transaction, agent and model are required; mailingLists, emailAddresses and
            // customFields are passed on without checks.
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }
            if (agent == null)
            {
                throw new ArgumentNullException("agent");
            }
            if (mailSendModel == null)
            {
                throw new ArgumentNullException("mailSendModel");
            }

            // Both DAOs are created on the caller's transaction, so their reads take part in it.
            var daoFactoryTransaction = new DaoFactory();
            var daoCustomField = daoFactoryTransaction.CreateDaoCustomField(daoTransaction);
            var daoAgentCustomField = daoFactoryTransaction.CreateDaoAgentCustomField(daoTransaction);
            IList<string> customFieldsList = new List<string>();

            // Only the requested custom fields of type User are read for recipients.
            var customFieldsForUsers = daoCustomField.GetAll(customFields, CustomFieldType.User);

            foreach (var customField in customFieldsForUsers)
            {
                string customValue = null;
                // An agent's own value takes precedence; the inherited group value is used only
                // when the agent has none.
                var agentCustomField = daoAgentCustomField.Get(customField, agent);
                if (agentCustomField != null)
                {
                    customValue = agentCustomField.Value.Trim();
                }
                else
                {
                    var groupCustomField = daoCustomField.GetInheritedCustomField(customField, agent);
                    if (groupCustomField != null) customValue = groupCustomField.Value.Trim();
                }

                // Values are trimmed, then blank ones are skipped and exact duplicates are kept
                // once.
                if (!string.IsNullOrWhiteSpace(customValue) && !customFieldsList.Contains(customValue))
                {
                    customFieldsList.Add(customValue);
                }
            }

            // A null address array is treated as empty. Union removes duplicates across both
            // sources and keeps explicit addresses first. GetMailList then re-splits each entry on
            // ';', so a custom field value "a@x;b@x" gives two recipients.
            return CreateCommand(mailSendModel, mailingLists,
                (emailAddresses ?? new string[0]).Union(customFieldsList).ToArray());
        }
        #endregion
    }
}

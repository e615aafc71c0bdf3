/*
 * Turns a fired automatic-policy trigger into a mail command or, for incidents, into a GLPI ticket
 * operation, depending on the configured NotificationType. RunAction picks a builder by trigger
 * type. Each mail builder gathers localized strings, HTML-encoded agent tables or task details,
 * and fills a named mail template with a positional parameter array. It then attaches the theme
 * logo and hands the mail to a shared helper, which turns MailGroupsId into numeric group ids and
 * creates the command. The two properties are the only state the builders read. Any exception
 * while building is logged, and a null command is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Common.Models;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.AutomaticPolicies.Tools;
using OemConfiguration = Miletia.Common.OemConfiguration;
using System.Web;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels;
using Miletia.Glpi;

namespace Miletia.Manager.AutomaticPolicies.Action
{
    /// <summary>
    /// Policy action settings that decide how a trigger is announced. The attribute allows
    /// instances to be serialized along with the policy configuration.
    /// </summary>
    [Serializable]
    public class SendNotificationAction : IActionSettings, IUpdatedAction
    {
        /// <summary>
        /// Selects the channel. Every builder handles Mail, and the incident builders also handle
        /// GLPI. Any other value makes the builders return null without doing anything.
        /// </summary>
        public NotificationType NotificationType { get; set; }

        /// <summary>
        /// Recipient mail group ids, kept as strings. They are parsed to integers only when a
        /// command is created, and entries that do not parse are dropped.
        /// </summary>
        public string[] MailGroupsId { get; set; }

       
        /// <summary>
        /// Entry point for the action. It returns the command to queue, or null when the trigger
        /// type has no branch, the notification type is not handled, or building failed. The
        /// transaction is only used by the GLPI ticket creation for opened incidents.
        /// </summary>
        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            // Stays null for trigger types the switch does not list, so those triggers produce no
            // notification.
            CommandPoco commandPoco = null;


            // The trigger data is cast with "as", so data of an unexpected type becomes null. A
            // builder that then dereferences it throws, and the catch below turns that into a
            // logged warning and a null result.
            try
            {
                switch (triggerData.TriggerType)
                {
                    // Successful or stopped task outcomes share one builder, which picks the
                    // template from the trigger type.
                    case TriggerType.TaskDone:
                    case TriggerType.TaskCommandDone:
                    case TriggerType.TaskStopped:
                        commandPoco = PrepareCommandSendMailSuccess(triggerData as ITaskTriggerData);
                        break;
                    // All failure flavours share the failure builder. That builder checks
                    // OnFailedTask separately to choose the unpersisted-task template.
                    case TriggerType.TaskWithFailure:
                    case TriggerType.TaskCommandWithFailure:
                    case TriggerType.OnFailedTask:
                        commandPoco = PrepareCommandSendMailTaskWithFail(triggerData as ITaskTriggerData);
                        break;
                    case TriggerType.IncidentClosed:
                        commandPoco = PrepareCommandSendMail(triggerData as IncidentClosedTriggerData);
                        break;
                    case TriggerType.IncidentOpened:
                        // Only the opened-incident path needs the DAO transaction, because its
                        // GLPI branch writes a ticket.
                        commandPoco = PrepareCommandNotificationForOpenIncident(triggerData as IncidentOpenedTriggerData, transaction);
                        break;
                    case TriggerType.AgentInGroup:
                        var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
                        // When the agent was moved into the group automatically (AutomaticMove is
                        // true), no notification is built and null is returned.
                        if (agentInGroupTriggerData != null && !agentInGroupTriggerData.AutomaticMove)
                            commandPoco = PrepareCommandSendMail(agentInGroupTriggerData, recipe);
                        break;
                    case TriggerType.AgentInventoryChanged:
                        // The same trigger type can carry data about one agent or about several
                        // agents. The runtime type decides which overload runs, and any other type
                        // yields null.
                        if (triggerData is AgentChangedTriggerData)
                            commandPoco = PrepareCommandSendMail(triggerData as AgentChangedTriggerData, recipe);
                        else if (triggerData is MultipleAgentChangedTriggerData)
                            commandPoco = PrepareCommandSendMail(triggerData as MultipleAgentChangedTriggerData, recipe);
                        break;
                    case TriggerType.AgentEnrolled:
                        commandPoco = PrepareCommandSendMail(triggerData as AgentEnrolledTriggerData, recipe);
                        break;
                    case TriggerType.AgentOnStart:
                        commandPoco = PrepareCommandSendMail(triggerData as AgentHelloTriggerData, recipe);
                        break;
                    case TriggerType.OnOffIncident:
                        commandPoco = PrepareCommandSendMail(triggerData as OnOffTriggerData);
                        break;
                }
                
            }
            catch (Exception e)
            {
                // Swallows every exception so a notification failure does not propagate to the
                // caller. The warning log is the only trace left.
                Logger.GetLogger(this).Warn("AutomaticPolicies - Publish Action failed ! ", e);
            }

            return commandPoco;
        }


        #region Prepare Commands

        /// <summary>
        /// Builds the agent start-up mail: a one-row HTML table of the agent's name, IP and MAC,
        /// placed into the "agent-on-start" template. The recipe must be non-null because its name
        /// and description go into the text. RunAction always passes it.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(AgentHelloTriggerData triggerData, RecipePoco recipe = null)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:

                    // The manager's external HTTPS address is passed to the template alongside the
                    // header text.
                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();
                    string greetings = Localization.Instance["Header_Manager"];
                    string sendby = Localization.Instance["Mail_SentBy"];
                    // Example: with a header "Manager" and a recipe named "Nightly", this gives
                    // "Manager - <triggered text> Nightly".
                    string scenarioname = greetings + " - " + Localization.Instance["Mail_Receive_Scenario_triggered"] + " " + recipe.Name;
                    string taskName = Localization.Instance["Mail_Receive_Scenario_triggered_name"] + " : " + recipe.Name;
                    string description = Localization.Instance["Mail_Receive_Scenario_triggered_description"] + " : " + recipe.Description;

                    StringBuilder sbAgent = new StringBuilder();
                    // Inline style inserted through placeholder {3} into every header and data
                    // cell, so each cell gets the same padding.
                    var attributes = "style=\"padding:5px 20px;margin:0;\"";
                    sbAgent.AppendFormat(
                        "<table cellspacing=\"0\" >" +
                        "<tr>" +
                            "<th {3}>{0}</th>" +
                            "<th {3}>{1}</th>" +
                            "<th {3}>{2}</th>" +
                        "</tr>",
                            Localization.Instance["MachineName_Column_Name"],
                            Localization.Instance["NetworksIpAddress_Column_Name"],
                            Localization.Instance["MacAddress_Column_Name"],
                            attributes);
                    // Agent values are HTML-encoded before they are placed into the markup, so
                    // characters such as < or & in a machine name show as text instead of breaking
                    // the table.
                    sbAgent.AppendFormat(
                        "<tr>" +
                            "<td {3}>{0}</td>" +
                            "<td {3}>{1}</td>" +
                            "<td {3}>{2}</td>" +
                        "</tr>",
                        HttpUtility.HtmlEncode(triggerData.Agent.MachineName),
                        HttpUtility.HtmlEncode(triggerData.Agent.IpAddress),
                        HttpUtility.HtmlEncode(triggerData.Agent.MacAddress),
                        attributes);

                    sbAgent.Append("</table>");
                    string tableToDisplay = sbAgent.ToString();
                    string message =Localization.Instance["Mail_Receive_Scenario_triggered_agentHello"];
                    // The template fills its slots by position. The order sendby, scenario name,
                    // task name, description, message, table must match the template's
                    // placeholders.
                    MailSendModel mail = MailUtils.GetMailFromTemplate("agent-on-start",greetings, greetingsChat, new string[]
                    {
                        sendby,
                        scenarioname,
                        taskName,
                        description,message,
                        tableToDisplay
                    });
                    // The logo is attached only when the template produced a mail. The null mail
                    // is still passed on below.
                    if (mail != null)
                    {
                        // Relative, backslash-separated path under the active OEM theme,
                        // registered under the name "logo.png".
                        var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                        mail.Pictures.Add("logo.png", pathLogo);
                    }

                    commandPoco = PrepareCommandSendMail(mail);
                    break;
            }
            return commandPoco;
        }
        /// <summary>
        /// Same structure as the start-up mail, but it uses the "agent-enrolled" template and the
        /// enrolment message key. The recipe must be non-null here as well.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(AgentEnrolledTriggerData triggerData, RecipePoco recipe = null)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:

                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();
                    string greetings = Localization.Instance["Header_Manager"];
                    string sendby = Localization.Instance["Mail_SentBy"];
                    string scenarioname = greetings + " - " + Localization.Instance["Mail_Receive_Scenario_triggered"] + " " + recipe.Name;
                    string taskName = Localization.Instance["Mail_Receive_Scenario_triggered_name"] + " : " + recipe.Name;
                    string description = Localization.Instance["Mail_Receive_Scenario_triggered_description"] + " : " + recipe.Description;

                    StringBuilder sbAgent = new StringBuilder();
                    var attributes = "style=\"padding:5px 20px;margin:0;\"";
                    sbAgent.AppendFormat(
                        "<table cellspacing=\"0\" >" +
                        "<tr>" +
                            "<th {3}>{0}</th>" +
                            "<th {3}>{1}</th>" +
                            "<th {3}>{2}</th>" +
                        "</tr>",
                            Localization.Instance["MachineName_Column_Name"],
                            Localization.Instance["NetworksIpAddress_Column_Name"],
                            Localization.Instance["MacAddress_Column_Name"],
                            attributes);
                    sbAgent.AppendFormat(
                        "<tr>" +
                            "<td {3}>{0}</td>" +
                            "<td {3}>{1}</td>" +
                            "<td {3}>{2}</td>" +
                        "</tr>",
                        HttpUtility.HtmlEncode(triggerData.Agent.MachineName),
                        HttpUtility.HtmlEncode(triggerData.Agent.IpAddress),
                        HttpUtility.HtmlEncode(triggerData.Agent.MacAddress),
                        attributes);

                    sbAgent.Append("</table>");
                    string tableToDisplay = sbAgent.ToString();
                    // This message key is the only text that differs from the start-up mail
                    // besides the template name.
                    string message =Localization.Instance["Mail_Receive_Scenario_triggered_agentEnrolled"];
                    MailSendModel mail = MailUtils.GetMailFromTemplate("agent-enrolled", greetings, greetingsChat, new string[]
                    {
                        sendby,
                        scenarioname,
                        taskName,
                        description,message,
                        tableToDisplay
                    });
                    if (mail != null)
                    {
                        var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                        mail.Pictures.Add("logo.png", pathLogo);
                    }

                    commandPoco = PrepareCommandSendMail(mail);
                    break;
            }
            return commandPoco;

        }

        /// <summary>
        /// Shared final step for every mail builder. It converts MailGroupsId to integers and lets
        /// SendNotificationTools build the command. A null MailGroupsId makes Select throw, and
        /// RunAction catches that.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(MailSendModel mail)
        {
            // Non-numeric ids are skipped rather than rejected. For example, ["3", "x", "7"]
            // becomes [3, 7], and if nothing parses the command gets an empty group array.
            int[] mailGroupsId = MailGroupsId
                .Select(x => { int newMailGroups; if (!int.TryParse(x, out newMailGroups)) return (int?)null; return newMailGroups; })
                .Where(x => x != null)
                .Select(x => x.Value).ToArray();

            return SendNotificationTools.CreateCommand(mail, mailGroupsId);
        }

        /// <summary>
        /// Builds the mail for inventory changes on several agents. It lists no agents: the last
        /// template slot is an empty string and the message is the generic run-once text.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(MultipleAgentChangedTriggerData triggerData, RecipePoco recipe = null)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:

                    string greetings = Localization.Instance["Header_Manager"];
                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();
                    string sendby = Localization.Instance["Mail_SentBy"];
                    string scenarioname = greetings + " - " + Localization.Instance["Mail_Receive_Scenario_triggered"] + " " + recipe.Name;
                    string taskName = Localization.Instance["Mail_Receive_Scenario_triggered_name"] + " : " + recipe.Name;
                    string description = Localization.Instance["Mail_Receive_Scenario_triggered_description"] + " : " + recipe.Description;

                    // The generic run-once text is used here instead of a per-agent message
                    // because no single machine is named.
                    string message = Localization.Instance["Mail_Receive_Scenario_triggered_RunOnce"];
                    var mail = MailUtils.GetMailFromTemplate("agent-inventory-changed", greetings, greetingsChat, new string[]
                    {
                        sendby,
                        scenarioname,
                        taskName,
                        description,message,
                        string.Empty
                    });
                    if (mail != null)
                    {
                        var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                        mail.Pictures.Add("logo.png", pathLogo);
                    }
                    // Parses the groups exactly like the shared helper, dropping non-numeric
                    // entries, and then creates the command directly.
                    int[] mailGroupsId = MailGroupsId
                        .Select(x => { int newMailGroups; if (!int.TryParse(x, out newMailGroups)) return (int?)null; return newMailGroups; })
                        .Where(x => x != null)
                        .Select(x => x.Value).ToArray();

                    commandPoco = SendNotificationTools.CreateCommand(mail, mailGroupsId);
                    break;
            }

            return commandPoco;
        }


        /// <summary>
        /// Builds the single-agent inventory-changed mail. It uses the agent table plus a message
        /// that names the watched value when one is present.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(AgentChangedTriggerData triggerData, RecipePoco recipe = null)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:

                    string greetings = Localization.Instance["Header_Manager"];
                    string sendby = Localization.Instance["Mail_SentBy"];
                    // The null-conditional only protects this read. The table below reads
                    // triggerData.Agent directly, so a null trigger still throws into RunAction's
                    // catch.
                    string machineName = triggerData?.ValueToWatch;
                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();
                    string scenarioname = greetings + " - " + Localization.Instance["Mail_Receive_Scenario_triggered"] + " " + recipe.Name;
                    string taskName = Localization.Instance["Mail_Receive_Scenario_triggered_name"] + " : " + recipe.Name;
                    string description = Localization.Instance["Mail_Receive_Scenario_triggered_description"] + " : " + recipe.Description;
                    StringBuilder sbAgent = new StringBuilder();
                    var attributes = "style=\"padding:5px 20px;margin:0;\"";
                    sbAgent.AppendFormat(
                        "<table cellspacing=\"0\" >" +
                        "<tr>" +
                            "<th {3}>{0}</th>" +
                            "<th {3}>{1}</th>" +
                            "<th {3}>{2}</th>" +
                        "</tr>",
                            Localization.Instance["MachineName_Column_Name"],
                            Localization.Instance["NetworksIpAddress_Column_Name"],
                            Localization.Instance["MacAddress_Column_Name"],
                            attributes);

                    sbAgent.AppendFormat(
                        "<tr>" +
                            "<td {3}>{0}</td>" +
                            "<td {3}>{1}</td>" +
                            "<td {3}>{2}</td>" +
                        "</tr>",
                        HttpUtility.HtmlEncode(triggerData.Agent.MachineName),
                        HttpUtility.HtmlEncode(triggerData.Agent.IpAddress),
                        HttpUtility.HtmlEncode(triggerData.Agent.MacAddress),
                        attributes);

                    sbAgent.Append("</table>");
                    string tableToDisplay = sbAgent.ToString();
                    string message;
                    // Example: if ValueToWatch is "PC-01", the format string receives "PC-01" as
                    // {0}. If it is null, the fixed changed-agent message is used instead.
                    if (machineName != null)
                    {
                        message = String.Format(Localization.Instance["Mail_ReceiveAgentInventoryChanged"], machineName);
                    }
                    else { message = Localization.Instance["Mail_Receive_Scenario_triggered_agentChanged"]; }

                    var mail = MailUtils.GetMailFromTemplate("agent-inventory-changed", greetings, greetingsChat, new string[]
                    {
                        sendby,
                        scenarioname,
                        taskName,
                        description,message,
                        tableToDisplay
                    });
                    if (mail != null)
                    {
                        var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                        mail.Pictures.Add("logo.png", pathLogo);
                    }

                    commandPoco = PrepareCommandSendMail(mail);
                    break;
            }

            return commandPoco;
        }

        /// <summary>
        /// Builds the mail for agents that entered a group. With a named target group it lists
        /// every agent in a table and appends the group name to the message. Without a name it
        /// falls back to the run-once text and an empty table slot.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(AgentInGroupTriggerData triggerData, RecipePoco recipe = null)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {
                case NotificationType.Mail:

                    string greetings = Localization.Instance["Header_Manager"];
                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();
                    // Despite its name, this holds the agent table that goes into the last
                    // template slot. It stays empty when the target group has no name. The sent-by
                    // text is held in sendbyAction.
                    string sendby = string.Empty;
                    // TargetGroup may be null, and then groupName is null, which selects the
                    // fallback branch.
                    string groupName = triggerData.TargetGroup?.Name;
                    string sendbyAction = Localization.Instance["Mail_SentBy"];
                    string scenarioname = greetings + " - " + Localization.Instance["Mail_Receive_Scenario_triggered"] + " " + recipe.Name;
                    string taskName = Localization.Instance["Mail_Receive_Scenario_triggered_name"] + " : " + recipe.Name;
                    string description = Localization.Instance["Mail_Receive_Scenario_triggered_description"] + " : " + recipe.Description;
                    string message = Localization.Instance["Mail_Receive_Scenario_triggered_agentMoved"];
                    if (groupName != null)
                    {
                        StringBuilder sbAgent = new StringBuilder();
                        var attributes = "style=\"padding:5px 20px;margin:0;\"";
                        sbAgent.AppendFormat(
                            "<table cellspacing=\"0\" >" +
                            "<tr>" +
                                "<th {3}>{0}</th>" +
                                "<th {3}>{1}</th>" +
                                "<th {3}>{2}</th>" +
                            "</tr>",
                                Localization.Instance["MachineName_Column_Name"],
                                Localization.Instance["NetworksIpAddress_Column_Name"],
                                Localization.Instance["MacAddress_Column_Name"],
                                attributes);

                        // One row per agent in AgentsList. An empty list yields a table with only
                        // the header row.
                        foreach (var agent in triggerData.AgentsList)
                        {
                            sbAgent.AppendFormat(
                            "<tr>" +
                                "<td {3}>{0}</td>" +
                                "<td {3}>{1}</td>" +
                                "<td {3}>{2}</td>" +
                            "</tr>",
                            HttpUtility.HtmlEncode(agent.MachineName),
                            HttpUtility.HtmlEncode(agent.IpAddress),
                            HttpUtility.HtmlEncode(agent.MacAddress),
                            attributes);
                        }
                        sbAgent.Append("</table>");
                        sendby = sbAgent.ToString();

                        // Example: with group "Servers", the message becomes "<moved text>
                        // Servers".
                        message += " " + groupName;
                    }
                    else
                    {
                        message = Localization.Instance["Mail_Receive_Scenario_triggered_RunOnce"];
                    }


                    // The first slot receives sendbyAction and the last receives the table (or the
                    // empty string), keeping the same positional layout as the other agent
                    // templates.
                    var mail = MailUtils.GetMailFromTemplate("agent-in-group", greetings, greetingsChat, new string[]
                    {
                        sendbyAction,
                        scenarioname,
                        taskName,
                        description, message,
                        sendby
                    });
                    if (mail != null)
                    {
                        var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                        mail.Pictures.Add("logo.png", pathLogo);
                    }

                    commandPoco = PrepareCommandSendMail(mail);
                    break;
            }

            return commandPoco;
        }

        /// <summary>
        /// For opened incidents, the Mail channel returns a command. The GLPI channel builds the
        /// same mail model only to reuse its subject and body as the ticket text, creates the
        /// ticket directly and returns null.
        /// </summary>
        private CommandPoco PrepareCommandNotificationForOpenIncident(IncidentOpenedTriggerData triggerData, DaoTransaction transaction)
        {
            CommandPoco commandPoco = null;
            switch (NotificationType)
            {
                case NotificationType.Mail:
                    // The incident mail content comes ready-made from SendNotificationTools, so
                    // this builder adds no logo or parameters of its own.
                    MailSendModel mail = SendNotificationTools.PrepareMailNotificationForOpenedIncident(triggerData.Incident, triggerData.Alert);
                    commandPoco = PrepareCommandSendMail(mail);
                    break;
                case NotificationType.GLPI:
                    // The mail model is built but never sent. If it came back null, reading
                    // Subject would throw, and RunAction would log that.
                    MailSendModel mailModel =
                        SendNotificationTools.PrepareMailNotificationForOpenedIncident(triggerData.Incident, triggerData.Alert);
                    var glpiManager = new GlpiEngine();
                    // The subject and body are each filled with BodyArgs through Format before
                    // being handed to GlpiEngine. The DAO transaction ties the ticket write to the
                    // caller's unit of work.
                    glpiManager.AddTicket(triggerData.Incident, mailModel.Subject.Format(mailModel.BodyArgs), mailModel.Body.Format(mailModel.BodyArgs), transaction);
                    break;
            }
            return commandPoco;
        }
        /// <summary>
        /// For closed incidents, the Mail channel sends a summary with the incident's duration and
        /// alert count. The GLPI channel closes the ticket linked to the incident and returns no
        /// command.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(IncidentClosedTriggerData triggerData)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {
                case NotificationType.Mail:
                    MailSendModel mail = SendNotificationTools.PrepareMailNotificationForClosedIncident(triggerData.Incident, triggerData.Duration, triggerData.AlertsCount);
                    commandPoco = PrepareCommandSendMail(mail);
                    break;
                case NotificationType.GLPI:
                    var glpiManager = new GlpiEngine();
                    glpiManager.CloseTicket(triggerData.Incident);
                    break;
            }
            return commandPoco;
        }

        /// <summary>
        /// Builds one combined mail for a batch of agents going offline or coming back online.
        /// Nothing is built when both incident lists are empty.
        /// </summary>
        private CommandPoco PrepareCommandSendMail(OnOffTriggerData triggerData)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:

                    // The lists are checked here with Any(), while the message wording below
                    // relies on the OpenedIncidentsNbr and ClosedIncidentsNbr counters.
                    if (triggerData.OpenedIncidents.Any() || triggerData.ClosedIncidents.Any())
                    {
                        string greetings = Localization.Instance["Header_Manager"];
                        string greetingsChat = ManagerUtils.GetExternalHttpsAddress();
                        string sendby = Localization.Instance["Mail_SentBy"];
                        string templateName = "onoff-incident";

                        // The headline starts as the mixed open/close text. It is replaced by the
                        // open-only text when only opened incidents are counted, or by the
                        // close-only text when only closed ones are.
                        string displayMessage = Localization.Instance["Mail_ReceiveMultipleOnOffIncidentOpenClose"];
                        if (triggerData.OpenedIncidentsNbr != 0 && triggerData.ClosedIncidentsNbr == 0)
                            displayMessage = Localization.Instance["Mail_ReceiveMultipleOnOffIncidentOpen"];
                        else if (triggerData.ClosedIncidentsNbr != 0 && triggerData.OpenedIncidentsNbr == 0)
                            displayMessage = Localization.Instance["Mail_ReceiveMultipleOnOffIncidentClose"];
                        // message qui indique l'arrivée d'un off/On

                        string message = triggerData.OpenedIncidentsNbr != 0 ? Localization.Instance["Mail_OnOffIncidentAlert"] : Localization.Instance["Mail_OnOffIncidentEndAlert"];
                        // The message is assembled in order: opening phrase, offline part, joiner,
                        // online part. Example: opened 2 and closed 1 gives the alert phrase, then
                        // MultiOffline formatted with 2, then the "and" joiner, then SingleOnline.
                        if (triggerData.OpenedIncidentsNbr == 1)
                        {
                            message += Localization.Instance["Mail_OnOffIncident_SingleOffline"];
                        }
                        else if (triggerData.OpenedIncidentsNbr > 1)
                        {
                            message += String.Format(Localization.Instance["Mail_OnOffIncident_MultiOffline"], triggerData.OpenedIncidentsNbr);
                        }

                        // The joiner is added only when both counts are non-zero, so a one-sided
                        // batch reads as a single clause.
                        if (triggerData.OpenedIncidentsNbr != 0 &&
                            triggerData.ClosedIncidentsNbr != 0)
                        {
                            message += Localization.Instance["Mail_OnOffIncident_And"];
                        }

                        // With closed count 0 nothing is appended here. Example: opened 1 and
                        // closed 0 gives only the alert phrase plus SingleOffline.
                        if (triggerData.ClosedIncidentsNbr == 1)
                        {
                            message += Localization.Instance["Mail_OnOffIncident_SingleOnline"];
                        }
                        else if (triggerData.ClosedIncidentsNbr > 1)
                        {
                            message += String.Format(Localization.Instance["Mail_OnOffIncident_MultiOnline"], triggerData.ClosedIncidentsNbr);
                        }

                        // Template slot order for "onoff-incident": sendby, message, headline,
                        // opened-agents block, closed-agents block.
                        var parameters = new List<string>
                        {
                            sendby,
                            message,
                            displayMessage
                        };

                        // The boolean tells the HTML generator which block it is building: true
                        // for the opened (offline) list, false for the closed one below.
                        string openedAgents = HtmlGenerator.BuildOnOffIncidentsBlock(triggerData.OpenedIncidents, true);
                        parameters.Add(openedAgents);

                        string closedAgent = HtmlGenerator.BuildOnOffIncidentsBlock(triggerData.ClosedIncidents, false);
                        parameters.Add(closedAgent);

                        var mail = MailUtils.GetMailFromTemplate(templateName, greetings, greetingsChat, parameters.ToArray());

                        if (mail != null)
                        {
                            var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                            mail.Pictures.Add("logo.png", pathLogo);
                        }

                        commandPoco = PrepareCommandSendMail(mail);
                    }

                    break;
            }

            return commandPoco;
        }

        /// <summary>
        /// Builds the task-failure mail. It collects every failed, errored or exception response
        /// across all commands, names the first one's agent, and renders a table of all of them.
        /// The template depends on whether the trigger is OnFailedTask.
        /// </summary>
        private CommandPoco PrepareCommandSendMailTaskWithFail(ITaskTriggerData triggerData)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:

                    // On récupère le premier agent en échec sur tout les commandes de la tâche
                    var responses = triggerData.Task.Commands.SelectMany(x => x.Responses).Where(x => x.ResponseState == ResponseState.Failed ||
                    x.ResponseState == ResponseState.Error || x.ResponseState == ResponseState.Exception).ToList();

                    // With no failing response the agent stays null, and the affected-agent value
                    // below becomes an empty string.
                    var agent = responses.Count > 0 ? responses[0].TaskAssigned.Agent : null;

                    // Format dates
                    DateTime taskScheduledDate = DateTime.SpecifyKind(triggerData.Task.DateScheduled, DateTimeKind.Utc);
                    // SpecifyKind only labels the stored values as UTC without shifting them, so
                    // the "UTC" suffix in the formatted text matches how the dates are kept.
                    DateTime dateEnd = DateTime.SpecifyKind(triggerData.Task.DateEnd, DateTimeKind.Utc);
                    DateTime dateStop = DateTime.SpecifyKind(triggerData.Task.DateStop, DateTimeKind.Utc);

                    string greetings = Localization.Instance["Header_Manager"];
                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();

                    string label = triggerData.Task.Name;
                    // Example: a task with 3 remaining devices shows "3 devices".
                    string deviceCount = GetTaskDevicesCount(triggerData.Task);
                    string recurrentTask = GetRecurrentTaskStatus(triggerData.Task);

                    string scheduledDate = taskScheduledDate.ToString("dd/MM/yy - HH:mm UTC");
                    // DateTime.MinValue marks a task that has not ended, in which case the
                    // localized "still in progress" text is shown instead of a date.
                    string endDate = dateEnd != DateTime.MinValue ? dateEnd.ToString("dd/MM/yy - HH:mm UTC") : Localization.Instance["TaskFailed_StillInProgress"];
                    string affectedAgent = agent != null ? HttpUtility.HtmlEncode(agent.MachineName + " - " + agent.IpAddress) : string.Empty;
                    string structuredList = HtmlGenerator.GenerateTableForFailedTask(responses);
                    // Deep link into the manager's task history, built from the external address
                    // and the task id.
                    string viewTask = HtmlGenerator.GenerateManagerLink(greetingsChat + "/#/History/Tasks/?id=" + triggerData.Task.Id, "Go to the Task");

                    string sendby = Localization.Instance["Mail_SentBy"];

                    string templateName;
                    string[] parameters;

                    // OnFailedTask uses the unpersisted-task template and texts. TaskWithFailure
                    // and TaskCommandWithFailure use the regular failure template.
                    if (triggerData.TriggerType == TriggerType.OnFailedTask)
                    {
                        templateName = "task-unpersisted-failed";
                        string emailSubject = String.Format(Localization.Instance["Mail_TaskUnpersistedFailedSubject"], label);
                        string taskErrorMessage = String.Format(Localization.Instance["Mail_ReceiveTaskUnpersistedFailure"], label);
                        // Parameters after the subject and error message come as label/value
                        // pairs, followed by the link and the trigger note. The template reads
                        // them strictly by position.
                        parameters = new string[]
                            {
                        sendby,
                        emailSubject,
                        taskErrorMessage,
                        Localization.Instance["Mail_Task_TaskName"], label,
                        Localization.Instance["Mail_Task_PublishedOn"], deviceCount,
                        Localization.Instance["Mail_Task_Recurrent"], recurrentTask,
                        Localization.Instance["Mail_Task_ScheduledDate"], scheduledDate,
                        Localization.Instance["Mail_Task_EndDate"], endDate,
                        Localization.Instance["Mail_Task_FirstDeviceError"], affectedAgent,
                        Localization.Instance["Mail_Task_FailedCommandDetails"], structuredList,
                        viewTask,
                        Localization.Instance["Mail_Task_TriggeredInfo"]
                            };
                    }
                    else
                    {
                        // Same slot layout as the branch above, so both templates receive the same
                        // number of values.
                        templateName = "task-with-failure";
                        string emailSubject = String.Format(Localization.Instance["Mail_TaskFailedSubject"], label);
                        string taskErrorMessage = String.Format(Localization.Instance["Mail_ReceiveTaskFailed"], label);
                        parameters = new string[]
                      {
                        sendby,
                        emailSubject,
                        taskErrorMessage,
                        Localization.Instance["Mail_Task_TaskName"], label,
                        Localization.Instance["Mail_Task_PublishedOn"], deviceCount,
                        Localization.Instance["Mail_Task_Recurrent"], recurrentTask,
                        Localization.Instance["Mail_Task_ScheduledDate"], scheduledDate,
                        Localization.Instance["Mail_Task_EndDate"], string.Empty,
                        Localization.Instance["Mail_Task_FirstDeviceError"], affectedAgent,
                        Localization.Instance["Mail_Task_FailedCommandDetails"], structuredList,
                        viewTask,
                        Localization.Instance["Mail_Task_TriggeredInfo"]
                      };
                    }

                    // Both branches assign templateName and parameters, so the template call
                    // always receives a name and a filled array.
                    var mail = MailUtils.GetMailFromTemplate(templateName, greetings, greetingsChat, parameters);

                    if (mail != null)
                    {
                        var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                        mail.Pictures.Add("logo.png", pathLogo);
                    }

                    commandPoco = PrepareCommandSendMail(mail);
                    break;
            }

            return commandPoco;
        }

        /// <summary>
        /// Formats the task's remaining-device count with a singular or plural word. Because the
        /// test is "&gt; 1", 0 gives "0 device", 1 gives "1 device" and 5 gives "5 devices". A null
        /// task yields an empty string.
        /// </summary>
        private string GetTaskDevicesCount(TaskPoco taskPoco)
        {
            string deviceCount = string.Empty;
            if (taskPoco != null)
            {
                var remainingDeviceCount = taskPoco.Remaining;
                deviceCount = $"{remainingDeviceCount} {((remainingDeviceCount > 1) ? "devices" : "device")}";
            }
            return deviceCount;
        }

        /// <summary>
        /// Describes how a task recurs. A null task gives an empty string, a task that is not a
        /// ScheduledTaskPoco gives "No", a cron or interval schedule gives a readable sentence, and
        /// any other configuration gives an empty string.
        /// </summary>
        private string GetRecurrentTaskStatus(TaskPoco task)
        {
            if (task == null)
            {
                return string.Empty;
            }

            var scheduledTask = task as ScheduledTaskPoco;

            if (scheduledTask == null)
            {
                return "No";
            }

            switch (scheduledTask.Configuration)
            {
                case SchedulingCronConfiguration cron:
                    // The cron text shows the stored expression together with the display name of
                    // the timezone it was resolved to.
                    var zone = TimeZoneInfoUtils.FindTimezone(cron.Timezone);
                    return $"CRON Expression '{cron.CronExpression}' based on timezone {zone.DisplayName}";
                case SchedulingIntervalConfiguration interval:
                    // The unit's enum name is lower-cased and given an "s". For example, an
                    // Interval of 2 with a unit named Hour gives "Every 2 hours", and 1 gives
                    // "Every 1 hours".
                    return $"Every {interval.Interval} {interval.IntervalUnit.ToString().ToLowerInvariant()}s";
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Builds mails for finished, stopped or obsolete tasks from the trigger type. Each type
        /// has its own template and its own set of date fields. A trigger type without a case
        /// leaves templateName null, and null is returned.
        /// </summary>
        private CommandPoco PrepareCommandSendMailSuccess(ITaskTriggerData triggerData)
        {
            CommandPoco commandPoco = null;

            switch (NotificationType)
            {

                case NotificationType.Mail:
                    DateTime taskScheduledDate = DateTime.SpecifyKind(triggerData.Task.DateScheduled, DateTimeKind.Utc);
                    DateTime dateEnd = DateTime.SpecifyKind(triggerData.Task.DateEnd, DateTimeKind.Utc);
                    DateTime dateStop = DateTime.SpecifyKind(triggerData.Task.DateStop, DateTimeKind.Utc);

                    string greetings = Localization.Instance["Header_Manager"];
                    string greetingsChat = ManagerUtils.GetExternalHttpsAddress();

                    string label = triggerData.Task.Name;
                    string deviceCount = GetTaskDevicesCount(triggerData.Task);
                    string recurrentTask = GetRecurrentTaskStatus(triggerData.Task);
                    string scheduledDate = taskScheduledDate.ToString("dd/MM/yy - HH:mm UTC");
                    // Unlike the failure builder, the end and stop dates are formatted without a
                    // MinValue check, so an unset date is printed as a formatted minimum date.
                    string endDate = dateEnd.ToString("dd/MM/yy - HH:mm UTC");
                    string stopDate = dateStop.ToString("dd/MM/yy - HH:mm UTC");

                    string viewTask = HtmlGenerator.GenerateManagerLink(greetingsChat + "/#/History/Tasks/?id=" + triggerData.Task.Id, "Go to the Task");
                    string sendby = Localization.Instance["Mail_SentBy"];

                    string templateName = null;
                    string[] parameters = null;

                    switch (triggerData.TriggerType)
                    {
                        // Completed task: the label/value pairs end with the scheduled date and
                        // the end date.
                        case TriggerType.TaskDone:
                            templateName = "task-on-success";
                            // The variables declared in this case belong to the whole switch
                            // block, which is why the later cases assign emailSubject and
                            // taskErrorMessage without declaring them.
                            string emailSubject = String.Format(Localization.Instance["Mail_TaskSucceededSubject"], label);
                            string taskErrorMessage = String.Format(Localization.Instance["Mail_ReceiveTaskSucceeded"], label);
                            parameters = new[]
                            {
                                sendby,
                                emailSubject,
                                taskErrorMessage,
                                Localization.Instance["Mail_Task_TaskName"], label,
                                Localization.Instance["Mail_Task_PublishedOn"], deviceCount,
                                Localization.Instance["Mail_Task_Recurrent"], recurrentTask,
                                Localization.Instance["Mail_Task_ScheduledDate"], scheduledDate,
                                Localization.Instance["Mail_Task_EndDate"], endDate,
                                viewTask
                            };
                            break;
                        case TriggerType.TaskStopped:
                            // Stopped task: the pairs stop after the scheduled date, with no end
                            // or stop date.
                            templateName = "task-stopped";
                            emailSubject = String.Format(Localization.Instance["Mail_TaskStoppedSubject"], label);
                            taskErrorMessage = String.Format(Localization.Instance["Mail_ReceiveTaskStopped"], label);
                            parameters = new string[]
                       {
                        sendby,
                        emailSubject,
                        taskErrorMessage,
                        Localization.Instance["Mail_Task_TaskName"], label,
                        Localization.Instance["Mail_Task_PublishedOn"], deviceCount,
                        Localization.Instance["Mail_Task_Recurrent"], recurrentTask,
                        Localization.Instance["Mail_Task_ScheduledDate"], scheduledDate,
                        viewTask
                       };
                            break;
                        // Handled in the failure builder by RunAction, so here it leaves
                        // templateName null and no mail is built.
                        case TriggerType.OnFailedTask:
                            break;
                        case TriggerType.TaskCommandDone:
                            // TaskCommandDone uses the "task-obsolete" template and reports the
                            // stop date instead of the end date.
                            templateName = "task-obsolete";
                            emailSubject = String.Format(Localization.Instance["Mail_TaskObsoleteSubject"], label);
                            taskErrorMessage = String.Format(Localization.Instance["Mail_ReceiveTaskObsolete"], label);
                            parameters = new[]
                            {
                                sendby,
                                emailSubject,
                                taskErrorMessage,
                                Localization.Instance["Mail_Task_TaskName"], label,
                                Localization.Instance["Mail_Task_PublishedOn"], deviceCount,
                                Localization.Instance["Mail_Task_Recurrent"], recurrentTask,
                                Localization.Instance["Mail_Task_ScheduledDate"], scheduledDate,
                                Localization.Instance["Mail_Task_StopDate"], stopDate,
                                viewTask
                            };
                            break;
                    }

                    // Skips mail creation when no case set a template, and the method then returns
                    // null.
                    if (!string.IsNullOrEmpty(templateName))
                    {
                        var mail = MailUtils.GetMailFromTemplate(templateName, greetings, greetingsChat, parameters);
                        if (mail != null)
                        {
                            var pathLogo = @"Content\themes\" + OemConfiguration.Theme + @"\images\logo.png";
                            mail.Pictures.Add("logo.png", pathLogo);
                        }

                        commandPoco = PrepareCommandSendMail(mail);
                    }

                    break;

            }
            return commandPoco;
        }

        #endregion
    }
}

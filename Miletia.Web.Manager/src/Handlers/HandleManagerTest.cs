/*
 * Seeds and exercises test data for the manager through one DAO context. AddCommandManager builds
 * a test mail command and publishes it straight to the manager's own agent. AddMonitoringRules
 * saves five monitoring rules inside one transaction. Each rule gets a mail template, and a rule
 * is skipped when its command GUID is already stored, so repeated calls add nothing new.
 * ForceCheckMonitoringRule takes a rule GUID from the request path and has the monitor engine
 * evaluate that rule immediately.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Monitoring;
using Miletia.Web.Manager.Extension;
using Miletia.SchedulingEngine;
using TaskPoco = Miletia.Manager.Common.Domain.Tasks.TaskPoco;

namespace Miletia.Web.Manager.Handlers
{
    public class HandleManagerTest
    {
        /// <summary>
        /// Every read, save and the transaction in AddMonitoringRules go through this single
        /// context.
        /// </summary>
        private readonly IDaoContext _daoContext;

        public HandleManagerTest(IDaoContext daoContext)
        {
            _daoContext = daoContext;
        }

        /// <summary>
        /// The mail is published once as a task and not stored as a template, so each call sends
        /// another test mail. The empty string is the whole response.
        /// </summary>
        public object AddCommandManager()
        {
            var mailSendModel = new MailSendModel();
            mailSendModel.Subject = "Email de test";
            mailSendModel.Body = "Test d'un mail.";
            mailSendModel.Html = false;
            mailSendModel.To.Add("tester@mail.example");

            var command = new CommandPoco
            {
                BinaryCommand = new MailSendCommand {Model = mailSendModel},
                CommandType = typeof(MailSendCommand).ToString(),
                Guid = Guid.NewGuid()
            };
            // Assigned after the initializer because the Guid is generated there; the command and
            // its envelope then carry the same identifier.
            command.BinaryCommand.WebGuid = command.Guid;
            PublishCommand(command);
            return "";
        }

        /// <summary>
        /// All five seeds share one transaction, committed only after the last one returns.
        /// </summary>
        public object AddMonitoringRules()
        {
            _daoContext.Transaction.Begin(false);
            AddMonitoringAlert();
            AddMonitoringEnrollment();
            AddMonitoringGroup();
            AddMonitoringHello();
            AddMonitoringInventory();
            _daoContext.Transaction.Commit();
            return "";
        }

        /// <summary>
        /// The seeds use this as an existence check: a non-null result means the command, and with
        /// it the template and rule, was saved by an earlier run.
        /// </summary>
        private CommandPoco GetCommandPoco(Guid commandGuid)
        {
            return _daoContext.Create<DaoCommand>().Get(commandGuid);
        }

        private void AddMonitoringAlert()
        {
            // A fixed command GUID is what makes the seed repeatable; on a second run the lookup
            // finds it and the template and rule are not created again.
            var commandGuid = new Guid("9acc138c-b15d-451e-bb87-460fa7abcc1e");
            if (GetCommandPoco(commandGuid) != null)
                return;

            var mailTestAlert = new MailSendCommand
            {
                WebGuid = commandGuid,
                Model = new MailSendModel
                {
                    Body = "Nouvelle alerte, le fichier @Model[\"agent_alert\"][\"file.exist\"][\"file.fullname\"] existe.",
                    Html = true,
                    Subject = "Monitoring Alert",
                    To = { "tester@mail.example" }
                }
            };

            // AddTemplate stores the command under the same WebGuid, which is the record the check
            // above finds on later runs.
            var templateMailAlert = AddTemplate(mailTestAlert, "Send Mail on Alert");

            // The trigger property "agent_alert" is also the first key of the placeholders in the
            // body; the value "file.exist" and the path go in as the trigger's value and params.
            AddMonitoringRule(new Guid("a776f16f-4557-4566-9038-93eded245eb0"), false, "agent_alert", "file.exist", @"C:\Windows\write.exe", new Guid("58e0a8f9-770e-4964-846e-553f8865f93a"), "Test Monitoring Alert", templateMailAlert);
        }

        private void AddMonitoringEnrollment()
        {
            var commandGuid = new Guid("2516b71e-b3c4-4144-9ae2-0627d843e6a0");
            if (GetCommandPoco(commandGuid) != null)
                return;

            var mailTestEnrollment = new MailSendCommand
            {
                WebGuid = commandGuid,
                Model = new MailSendModel
                {
                    Body = "Nouvelle alerte, l'agent @Model[\"agent_enroll\"][\"MachineName\"] a été enrollé.",
                    Html = true,
                    Subject = "Monitoring Enrollment",
                    To = { "tester@mail.example" }
                }
            };
            var templateMailEnrollment = AddTemplate(mailTestEnrollment, "Send Mail on Enrollment");

            // The enrollment, hello and inventory triggers use the value "true" with empty params,
            // while the group trigger passes "GroupTest" as params.
            AddMonitoringRule(new Guid("551c2e2d-dc74-4585-a67e-04695124a641"), false, "agent_enroll", "true", "", new Guid("b783d599-c133-4f06-8865-bddd9ff9206f"), "Test Monitoring Enrollment", templateMailEnrollment);
        }

        private void AddMonitoringHello()
        {
            var commandGuid = new Guid("f14b94a7-17f7-4928-a66e-97987cd6c9ab");
            if (GetCommandPoco(commandGuid) != null)
                return;

            var mailTestHello = new MailSendCommand
            {
                WebGuid = commandGuid,
                Model = new MailSendModel
                {
                    Body = "Nouvelle alerte, l'agent @Model[\"agent_hello\"][\"MachineName\"] est online (say hello).",
                    Html = true,
                    Subject = "Monitoring Hello",
                    To = { "tester@mail.example" }
                }
            };
            var templateMailHello = AddTemplate(mailTestHello, "Send Mail on Hello");

            AddMonitoringRule(new Guid("4b7d9fcc-b908-43e8-a81c-0bafb61f65b5"), false, "agent_hello", "true", "", new Guid("6552d905-9abd-426d-92d1-f509c52b9c68"), "Test Monitoring Hello", templateMailHello);
        }

        private void AddMonitoringInventory()
        {
            var commandGuid = new Guid("c8d6128a-445c-4e95-9998-fb64437997a2");
            if (GetCommandPoco(commandGuid) != null)
                return;

            var mailTestInventory = new MailSendCommand
            {
                WebGuid = commandGuid,
                Model = new MailSendModel
                {
                    Body = "Nouvelle alerte, l'agent @Model[\"agent_inventory\"][\"MachineName\"] a envoyé un inventaire.",
                    Html = true,
                    Subject = "Monitoring Inventory",
                    To = { "tester@mail.example" }
                }
            };
            var templateMailInventory = AddTemplate(mailTestInventory, "Send Mail on Inventory");

            AddMonitoringRule(new Guid("e6deb9ff-b985-4e2d-acc3-612c176e4ab9"), false, "agent_inventory", "true", "", new Guid("cb3617e4-d7c2-4cd0-b4c6-1c6c5aace08c"), "Test Monitoring Inventory", templateMailInventory);
        }

        private void AddMonitoringGroup()
        {
            var commandGuid = new Guid("766c5c00-bb85-4c4e-a403-8467151c9211");
            if (GetCommandPoco(commandGuid) != null)
                return;

            var mailTestGroup = new MailSendCommand
            {
                WebGuid = commandGuid,
                Model = new MailSendModel
                {
                    Body = "Nouvelle alerte, l'agent @Model[\"agent_group\"][\"MachineName\"] a quitté le groupe @Model[\"agent_group\"][\"OldGroupName\"] et intégré le group @Model[\"agent_group\"][\"GroupName\"].",
                    Html = true,
                    Subject = "Monitoring Group",
                    To = { "tester@mail.example" }
                }
            };
            var templateMailGroup = AddTemplate(mailTestGroup, "Send Mail on change Group");

            AddMonitoringRule(new Guid("0231f17b-f5b9-4aa2-9400-7f444006fa16"), false, "agent_group", "true", "GroupTest", new Guid("7ced6d37-ec23-491c-bee1-38b3f92ea106"), "Test Monitoring Group", templateMailGroup);
        }

        /// <summary>
        /// Wraps a command in a CommandPoco keyed by its WebGuid and saves it inside a new
        /// template; DateScheduled is DateTime.MinValue and DateCreated is the current UTC time.
        /// </summary>
        private TemplatePoco AddTemplate(ICommand<IModelCommand> command, string templateName)
        {
            var commandPoco = new CommandPoco
            {
                BinaryCommand = command,
                CommandType = command.GetType().ToString(),
                Guid = command.WebGuid
            };

            var template = new TemplatePoco
            {
                Commands = { commandPoco },
                DateScheduled = DateTime.MinValue,
                DateCreated = DateTime.UtcNow,
                Name = templateName
            };

            // The back-reference is set before saving so the command and its template are stored
            // already linked.
            commandPoco.Task = template;

            _daoContext.Create<DaoTemplate>().SaveOrUpdate(template);
            return template;
        }

        /// <summary>
        /// Each rule gets exactly one condition trigger and is saved enabled, not removed, at
        /// NORMAL level as an ALERT type, starting now in local time.
        /// </summary>
        private void AddMonitoringRule(Guid triggerGuid, bool triggerInvert, string triggerProperty, string triggerValue, string triggerParams, Guid ruleGuid, string ruleName, TemplatePoco template)
        {
            var trigger = new ConditionTriggerPoco
            {
                Guid = triggerGuid,
                Invert = triggerInvert,
                Property = triggerProperty,
                Value = triggerValue,
                Params = triggerParams
            };

            var ruleEventViewer = new MonitoringRulePoco
            {
                AlertLevel = MonitorRuleAlertLevel.NORMAL,
                ConditionTriggers = { trigger },
                Enabled = true,
                Guid = ruleGuid,
                Name = ruleName,
                Removed = false,
                TypeAlert = MonitorRuleTypeAlert.ALERT,
                Template = template,
                DateStart = DateTime.Now
            };

            _daoContext.Create<DaoMonitoringRule>().SaveOrUpdate(ruleEventViewer);
        }

        /// <summary>
        /// Publishes to the agent record whose GUID is the dispatcher's ManagerGuid, so the command
        /// runs on the manager itself.
        /// </summary>
        private void PublishCommand(CommandPoco command)
        {
            var dispatcher = Global.Instance.Extensions.GetExtension<IDispatcherExtension>();
            var agentPoco = _daoContext.Create<DaoAgent>().Get(dispatcher.ManagerGuid);
            var task = new Miletia.Manager.Common.Domain.Tasks.TaskPoco();
            task.Commands.Add(command);

            // The using block disposes the publisher right after this one task is published, as a
            // web action with publisher id 0.
            using (var publisher = new Publisher(_daoContext) { PublisherType = PublisherType.WebAction, PublisherId = 0 })
            {
                publisher.PublishTask(task, agentPoco);
            }
        }

        public object ForceCheckMonitoringRule(System.Web.HttpContext context)
        {
            var pathInfoSplit = context.Request.PathInfo.Split('/');
            // Example: PathInfo "/check/9acc138c-b15d-451e-bb87-460fa7abcc1e" yields the GUID; a
            // trailing slash yields an empty segment and nothing happens.
            var guidString = pathInfoSplit[pathInfoSplit.Length - 1];
            if (!string.IsNullOrWhiteSpace(guidString))
            {
                // new Guid throws FormatException when the segment is not GUID text.
                var guid = new Guid(guidString);
                var daoMonitoringRule = _daoContext.Create<DaoMonitoringRule>().Get(guid);
                if (daoMonitoringRule != null)
                {
                    // If the instance is not a ManagerMonitorEngine, the request quietly does
                    // nothing.
                    var monitoringEngine = ManagerMonitorEngine.GetInstance(null, null) as ManagerMonitorEngine;
                    if (monitoringEngine != null)
                    {
                        // The adapter turns the stored rule record into the MonitorRule domain
                        // object the engine checks, using the context's transaction.
                        var monitoringRule = AdapterFactory.GetManagerAdapter(_daoContext.Transaction).Extract<MonitorRule>(daoMonitoringRule);
                        monitoringEngine.ForceCheckRule(monitoringRule);
                    }
                }
            }
            return "";
        }
    }
}

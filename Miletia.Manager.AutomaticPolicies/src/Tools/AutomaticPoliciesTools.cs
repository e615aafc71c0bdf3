/*
 * Builds automation recipes, each pairing one trigger setting with a list of action settings, and
 * also builds single trigger or action settings for callers to pair themselves. Every recipe
 * builder follows the same path. It fills a trigger TrigActSettingsPoco with a settings object,
 * Type Trigger and the trigger type's numeric value. It fills an action TrigActSettingsPoco the
 * same way. It then attaches both to a new RecipePoco and marks the recipe enabled. No state is
 * kept between calls, so each call returns new objects. MailParameters carries the recipients and
 * attachment options that the mail builders copy into their actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.AutomaticPolicies;
using static Miletia.Dao.Utils.QueryUtils;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies.Tools
{
    /// <summary>
    /// Classe contenant des méthodes statiques pour faciliter la création des enregistrements
    /// pour le table 'action' et 'trigger'.
    /// </summary>
    public static class AutomaticPoliciesTools
    {
        /// <summary>
        /// Builds a hidden, enabled recipe whose incident trigger watches monitoringRule with the
        /// caller's trigger type, and whose action sends mail. Recipients are cleaned before
        /// copying: list and custom field ids keep only values above zero, so {3, 0, -2, 7} becomes
        /// {3, 7}. Addresses that are null, empty or whitespace are dropped. A null array stays
        /// null because of the ?. operator. Only mailParameters is checked for null here;
        /// monitoringRule is stored as given.
        /// </summary>
        public static RecipePoco CreateEnableMailRecipeWithTypeAndRule(MonitoringRulePoco monitoringRule, TriggerType triggerType, MailParameters mailParameters)
        {
            if (mailParameters == null)
            {
                throw new ArgumentNullException(nameof(mailParameters));
            }

            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            // CreateDate uses local time here, whereas CreateRecipePoco stamps UTC.
            var recipe = new RecipePoco { Hidden = true, CreateDate = DateTime.Now };

            // initialise le trigger
            triggerSetting.Settings = new IncidentTrigger { MonitoringRule = monitoringRule };
            triggerSetting.Type = TypeSetting.Trigger;
            // The enum is stored as its int value; nothing checks that triggerType suits an
            // IncidentTrigger.
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            // initialise l'action
            actionSetting.Settings = new SendMailAction
            {
                MailingLists = mailParameters.MailingLists?.Where(x => x > 0).ToArray(),
                EmailAddresses = mailParameters.EmailAddresses?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(),
                CustomFields = mailParameters.CustomFields?.Where(x => x > 0).ToArray()
            };
            actionSetting.Type = TypeSetting.Action;
            // Plain mail uses ActionType.Notification; the attachment variant below uses
            // NotificationWithAttachment instead.
            actionSetting.TypeTrigActSetting = (int)ActionType.Notification;

            // complete et renvoi la recette
            recipe.TriggerSetting = triggerSetting;
            // Makes sure the list exists before Add so Add cannot hit a null list; if RecipePoco
            // already supplies one, the action is appended to it.
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            // Enable is set only once the trigger and action are attached, so the returned recipe
            // is complete and active.
            recipe.Enable = true;
            return recipe;
        }

        /// <summary>
        /// Same shape as the mail rule recipe, but the recipe is named "GLPI" and its action is a
        /// notification of type GLPI that carries no recipients.
        /// </summary>
        public static RecipePoco CreateGlpiRecipeWithTypeAndRule(MonitoringRulePoco monitoringRule, TriggerType triggerType)
        {
            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            // The fixed name is the only thing that sets this hidden recipe apart from the other
            // hidden rule recipes apart from its action settings.
            var recipe = new RecipePoco { Hidden = true, CreateDate = DateTime.Now, Name = "GLPI" };

            // initialise le trigger
            triggerSetting.Settings = new IncidentTrigger { MonitoringRule = monitoringRule };
            triggerSetting.Type = TypeSetting.Trigger;
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            // initialise l'action
            actionSetting.Settings = new SendNotificationAction {NotificationType = NotificationType.GLPI};
            actionSetting.Type = TypeSetting.Action;
            actionSetting.TypeTrigActSetting = (int)ActionType.Notification;

            // complete et renvoi la recette
            recipe.TriggerSetting = triggerSetting;
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            recipe.Enable = true;
            return recipe;
        }

        /// <summary>
        /// Hidden, enabled recipe fired by an online/offline rule that sends a mail notification to
        /// the given mailing lists.
        /// </summary>
        public static RecipePoco CreateEnableMailRecipeWithTypeAndOnOffRule(OnlineOfflineRulePoco onOffRule, TriggerType triggerType, string[] mailingLists)
        {
            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            // Like the other rule recipes, this one is hidden and dated with local time.
            var recipe = new RecipePoco { Hidden = true, CreateDate = DateTime.Now };

            // initialise le trigger
            triggerSetting.Settings = new OnOffTrigger { OnOffRule = onOffRule };
            triggerSetting.Type = TypeSetting.Trigger;
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            // initialise l'action
            actionSetting.Settings = new SendNotificationAction
            {
                NotificationType = NotificationType.Mail,
                MailGroupsId = mailingLists
            };
            actionSetting.Type = TypeSetting.Action;
            // mailingLists is stored unfiltered as MailGroupsId, unlike the MailParameters
            // builders that drop ids at or below zero; null stays null.
            actionSetting.TypeTrigActSetting = (int)ActionType.Notification;

            // complete et renvoi la recette
            recipe.TriggerSetting = triggerSetting;
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            recipe.Enable = true;
            return recipe;
        }

        /// <summary>
        /// Builds a hidden, enabled recipe like CreateEnableMailRecipeWithTypeAndRule. Its action
        /// also carries attachment options and is typed NotificationWithAttachment. Recipients get
        /// the same cleaning: only ids above zero are kept, along with non-blank addresses.
        /// Attachment, CompressAttachment and GetLastModified are copied as they are.
        /// </summary>
        public static RecipePoco CreateEnableMailWithAttachmentRecipe(MonitoringRulePoco monitoringRule, TriggerType triggerType, MailParameters mailParameters)
        {
            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            var recipe = new RecipePoco { Hidden = true, CreateDate = DateTime.Now };

            // initialise le trigger
            triggerSetting.Settings = new IncidentTrigger { MonitoringRule = monitoringRule };
            triggerSetting.Type = TypeSetting.Trigger;
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            // initialise l'action
            actionSetting.Settings = new SendMailWithAttachmentAction
            {
                MailingLists = mailParameters.MailingLists?.Where(x => x > 0).ToArray(),
                EmailAddresses = mailParameters.EmailAddresses?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(),
                CustomFields = mailParameters.CustomFields?.Where(x => x > 0).ToArray(),
                Attachment = mailParameters.Attachment,
                CompressAttachment = mailParameters.CompressAttachment,
                GetLastModified = mailParameters.GetLastModified
            };
            actionSetting.Type = TypeSetting.Action;
            // This action type must match the SendMailWithAttachmentAction settings object built
            // above.
            actionSetting.TypeTrigActSetting = (int)ActionType.NotificationWithAttachment;

            // complete et renvoi la recette
            recipe.TriggerSetting = triggerSetting;
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            recipe.Enable = true;
            return recipe;
        }

        /// <summary>
        /// Builds an enabled task-notification recipe from trigger data. The recipe is neither
        /// hidden nor given a CreateDate here. The trigger's settings class is chosen from the
        /// trigger type, and the mail groups are read from the task's GroupNotification string.
        /// </summary>
        public static RecipePoco CreateEnableMailRecipeWithTypeAndTask(ITriggerData triggerData)
        {
            var triggerType = triggerData.TriggerType;
            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            var recipe = new RecipePoco();

            triggerSetting.Type = TypeSetting.Trigger;
            // The type code is written before the switch, so it is stored even when no case
            // matches.
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            var actionSendNotif = new SendNotificationAction { NotificationType = NotificationType.Mail };
            // Only the eight task trigger types get a settings object; any other type leaves
            // Settings as the new TrigActSettingsPoco had it while TypeTrigActSetting still
            // records that type.
            switch (triggerType)
            {
                case TriggerType.TaskObsolete:
                    triggerSetting.Settings = new TaskObsoleteTrigger();
                    break;
                case TriggerType.TaskFailed:
                    triggerSetting.Settings = new TaskFailedTrigger();
                    break;
                case TriggerType.TaskInProgressWithFailed:
                    triggerSetting.Settings = new TaskInProgressWithFailedTrigger();
                    break;
                case TriggerType.TaskSucceeded:
                    triggerSetting.Settings = new TaskSucceededTrigger();
                    break;
                case TriggerType.TaskUnpersisted:
                    triggerSetting.Settings = new TaskUnpersistedTrigger();
                    break;
                case TriggerType.TaskUnpersistedFailed:
                    triggerSetting.Settings = new TaskUnpersistedFailedTrigger();
                    break;
                case TriggerType.TaskResume:
                    triggerSetting.Settings = new TaskResumeTrigger();
                    break;
                case TriggerType.TaskStopped:
                    triggerSetting.Settings = new TaskStoppedTrigger();
                    break;
            }

            // The cast needs triggerData to implement ITaskTriggerData, or it throws
            // InvalidCastException; it runs after the switch, so every trigger type reaches it.
            var task = ((ITaskTriggerData)triggerData).Task;
            // Splits on ';' without removing empties: "4;9" gives {"4","9"}, "4;" gives {"4",""},
            // and a null string leaves MailGroupsId null.
            actionSendNotif.MailGroupsId = task.GroupNotification?.Split(';');
            actionSetting.Settings = actionSendNotif;
            actionSetting.Type = TypeSetting.Action;
            actionSetting.TypeTrigActSetting = (int)ActionType.Notification;

            recipe.TriggerSetting = triggerSetting;
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            recipe.Enable = true;
            return recipe;
        }

        /// <summary>
        /// Builds an enabled mail recipe fired when agents enter the given manual group, optionally
        /// counting subgroups. groupManual is dereferenced for its Id, so it must not be null.
        /// mailingLists is stored unfiltered, and the recipe is neither hidden nor dated.
        /// </summary>
        public static RecipePoco CreateEnableMailRecipeWithTypeAndGroup(GroupManual groupManual, bool withSubgroup, TriggerType triggerType, string[] mailingLists)
        {
            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            var recipe = new RecipePoco();

            triggerSetting.Settings = new AgentInGroupTrigger { GroupWatchedId = groupManual.Id, WithSubGroup = withSubgroup };
            triggerSetting.Type = TypeSetting.Trigger;
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            actionSetting.Settings = new SendNotificationAction { NotificationType = NotificationType.Mail, MailGroupsId = mailingLists };
            actionSetting.Type = TypeSetting.Action;
            actionSetting.TypeTrigActSetting = (int)ActionType.Notification;

            recipe.TriggerSetting = triggerSetting;
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            recipe.Enable = true;
            return recipe;
        }
        
        /// <summary>
        /// Wraps one ready-made trigger and one action, such as those returned by the Get methods
        /// below, into a recipe. A new action list is always created here. CreateDate is stamped in
        /// UTC, and Hidden and Name are left as RecipePoco defaults.
        /// </summary>
        public static RecipePoco CreateRecipePoco(TrigActSettingsPoco triggerPoco, TrigActSettingsPoco actionPoco, bool enabled)
        {
            RecipePoco recipePoco = new RecipePoco();
            recipePoco.ActionsSetting = new List<TrigActSettingsPoco>();
            recipePoco.ActionsSetting.Add(actionPoco);
            recipePoco.TriggerSetting = triggerPoco;
            recipePoco.Enable = enabled;
            recipePoco.CreateDate = DateTime.UtcNow;
            return recipePoco;
        }

        /// <summary>
        /// Returns a trigger setting for agent hello with default settings; it can be paired with
        /// an action through CreateRecipePoco.
        /// </summary>
        public static TrigActSettingsPoco GetTrigHello()
        {
            return new TrigActSettingsPoco { Settings =  new AgentHelloTrigger(), Type = TypeSetting.Trigger, TypeTrigActSetting =(int)TriggerType.AgentHello};  
        }

        /// <summary>
        /// Returns an agent-enrolled trigger setting with default settings.
        /// </summary>
        public static TrigActSettingsPoco GetTrigEnrolled()
        {
            return new TrigActSettingsPoco { Settings = new AgentEnrolledTrigger(), Type = TypeSetting.Trigger, TypeTrigActSetting = (int)TriggerType.AgentEnrolled };
        }

        /// <summary>
        /// Returns an agent-in-group trigger with no group id or subgroup flag set; callers must
        /// fill those in on Settings.
        /// </summary>
        public static TrigActSettingsPoco GetTrigAgentInGroup()
        {
            return new TrigActSettingsPoco { Settings = new AgentInGroupTrigger(), Type = TypeSetting.Trigger, TypeTrigActSetting = (int)TriggerType.AgentInGroup };
        }

        /// <summary>
        /// Returns an agent-changed trigger that compares the watched value against valueExpected
        /// using the given condition.
        /// </summary>
        public static TrigActSettingsPoco GetTrigAgentChange(string value, string valueExpected, ExpressionCondition condition)
        {
            return new TrigActSettingsPoco { Settings = new AgentChangedTrigger { ValueToWatch = value, ValueExpected = valueExpected, Condition = condition }, Type = TypeSetting.Trigger, TypeTrigActSetting = (int)TriggerType.AgentChanged };
        }

        /// <summary>
        /// The template id is written twice: into the action settings and into the setting's own
        /// TemplateId property.
        /// </summary>
        public static TrigActSettingsPoco GetActPlayTemplate(int id)
        {
            var result = new TrigActSettingsPoco();
            var action = new ExecuteTemplateAction();
            action.TemplateId = id;
            result.Settings = action;
            result.Type = TypeSetting.Action;
            result.TypeTrigActSetting = (int)ActionType.PlayTemplate;
            // CreateEnablePlayTemplateRecipeWithTypeAndAgentProperty also sets this second
            // TemplateId, so both PlayTemplate builders keep the two ids in step.
            result.TemplateId = id;
            return result;
        }

        /// <summary>
        /// Deploy-rule action: the id goes only into the action's RuleId, and the setting's
        /// TemplateId is left unset.
        /// </summary>
        public static TrigActSettingsPoco GetActDeployRule(int id)
        {
            var result = new TrigActSettingsPoco();
            var action = new DeployRuleAction();
            action.RuleId = id;
            result.Settings = action;
            result.Type = TypeSetting.Action;
            result.TypeTrigActSetting = (int)ActionType.DeployRule;
            return result;
        }

        /// <summary>
        /// Returns an action that moves an agent into the manual group with the given id.
        /// </summary>
        public static TrigActSettingsPoco GetMoveGroup(int id)
        {
            var result = new TrigActSettingsPoco();
            var action = new AgentToManualGroupAction();
            action.GroupId = id;
            result.Settings = action;
            result.Type = TypeSetting.Action;
            result.TypeTrigActSetting = (int)ActionType.MoveGroup;
            return result;
        }

        /// <summary>
        /// Builds an enabled recipe that plays templateId when the named agent property changes.
        /// The trigger sets only ValueToWatch, leaving the expected value and condition unset, and
        /// its type code comes from the caller. The recipe is neither hidden nor given a
        /// CreateDate.
        /// </summary>
        public static RecipePoco CreateEnablePlayTemplateRecipeWithTypeAndAgentProperty(string agentproperty, TriggerType triggerType, int templateId)
        {
            var triggerSetting = new TrigActSettingsPoco();
            var actionSetting = new TrigActSettingsPoco();
            var recipe = new RecipePoco();

            // initialise le trigger
            triggerSetting.Settings = new AgentChangedTrigger { ValueToWatch = agentproperty };
            triggerSetting.Type = TypeSetting.Trigger;
            triggerSetting.TypeTrigActSetting = (int)triggerType;

            // initialise l'action
            actionSetting.Settings = new ExecuteTemplateAction { TemplateId = templateId };
            actionSetting.Type = TypeSetting.Action;
            actionSetting.TypeTrigActSetting = (int)ActionType.PlayTemplate;
            actionSetting.TemplateId = templateId;

            // complete et renvoi la recette
            recipe.TriggerSetting = triggerSetting;
            if (recipe.ActionsSetting == null)
            {
                recipe.ActionsSetting = new List<TrigActSettingsPoco>();
            }
            recipe.ActionsSetting.Add(actionSetting);
            recipe.Enable = true;
            return recipe;
        }
    }

    /// <summary>
    /// Recipient and attachment input for the mail recipe builders. The id arrays are filtered to
    /// values above zero and the addresses to non-blank strings when copied. The attachment fields
    /// are read only by CreateEnableMailWithAttachmentRecipe.
    /// </summary>
    public class MailParameters
    {
        public int[] MailingLists { get; set; }
        public string[] EmailAddresses { get; set; }
        public int[] CustomFields { get; set; }

        public string Attachment { get; set; }
        public bool CompressAttachment { get; set; }
        public bool GetLastModified { get; set; }
    }
}

/*
 * Turns a stored monitoring rule into the view model used to list rules. The model holds display
 * and sort dates, the template name, a localized frequency, the alert level, an enabled/disabled
 * select list and one readable expression per active condition trigger. Each expression is built
 * from localized pieces: a connective, a trigger label looked up by the trigger property, and an
 * action text formatted by ManagerCommon. The first trigger gets the notify connective, and later
 * ones get and or or as the rule's EvaluateOr decides. A trigger checked more than once also gets
 * a suffix stating the number of checks and the interval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Utils;

namespace Miletia.Common.Manager
{
    public static class UtilsMonitoringAdvanced
    {
        public static MonitoringRulesModel CreateMonitoringRuleModelFromRule(MonitoringRulePoco rule, IList<string> culturesInput)
        {
            MonitoringRulesModel monitoringRulesModel = new MonitoringRulesModel()
            {
                expression = new List<Expression>(),
                id = rule.Id,
                typeAlert = rule.TypeAlert
            };

            IList<string> cultures = Utils.Utils.GetCultures(culturesInput);
            monitoringRulesModel.ruleName = rule.Name;
            // The display date is formatted with the first culture that Utils.Utils.GetCultures
            // returns for the input. dateToSort keeps the raw DateTime, so sorting does not depend
            // on that text.
            monitoringRulesModel.dateToShow = rule.DateStart.ToString(CultureInfo.GetCultureInfo(cultures[0]));
            monitoringRulesModel.dateToSort = rule.DateStart;
            if (rule.Template != null)
            {
                monitoringRulesModel.templateName = rule.Template.Name;
            }
            else
            {
                monitoringRulesModel.templateName = Localization.Instance["Common_NoneF"];
            }

            // Example: a FrequencyValue of 5 with unit Minutes gives "5 " followed by the
            // Common_Minutes_Long text. Any unit other than Minutes, Hours or Days leaves
            // frequency null.
            switch (rule.FrequencyUnit)
            {
                case MonitorRuleFrequencyUnit.Minutes:
                    monitoringRulesModel.frequency = string.Format("{0} {1}", rule.FrequencyValue, Localization.Instance["Common_Minutes_Long"]);
                    break;
                case MonitorRuleFrequencyUnit.Hours:
                    monitoringRulesModel.frequency = string.Format("{0} {1}", rule.FrequencyValue, Localization.Instance["Common_Hours_Long"]);
                    break;
                case MonitorRuleFrequencyUnit.Days:
                    monitoringRulesModel.frequency = string.Format("{0} {1}", rule.FrequencyValue, Localization.Instance["Common_Days_Long"]);
                    break;
            }


            monitoringRulesModel.alertLevel = rule.AlertLevel;

            // Replaces the empty list set in the initializer.
            monitoringRulesModel.expression = GetExpressions(rule.ConditionTriggers, rule.EvaluateOr);

            // In the select list, "0" stands for enabled and "1" for disabled, and the item that
            // matches the rule's state is preselected. The enabled field stays false unless it is
            // set in this branch.
            if (rule.Enabled)
            {
                monitoringRulesModel.enabled = rule.Enabled;
                monitoringRulesModel.enable = new List<SelectListItem>
                        {
                            new SelectListItem { Text = Localization.Instance["Common_Enabled"], Value = "0", Selected = true },
                            new SelectListItem { Text = Localization.Instance["Common_Disabled"], Value = "1"}
                        };
            }
            else
            {
                monitoringRulesModel.enable = new List<SelectListItem>
                        {
                            new SelectListItem { Text = Localization.Instance["Common_Enabled"], Value = "0"},
                            new SelectListItem { Text = Localization.Instance["Common_Disabled"], Value = "1", Selected = true }
                        };
            }
            return monitoringRulesModel;
        }

        /// <summary>
        /// Builds one Expression for each trigger whose Removed flag is false, keeping list order.
        /// Removed triggers produce no output and do not take the first position, so the first kept
        /// trigger always gets the notify phrase.
        /// </summary>
        private static List<Expression> GetExpressions(IList<ConditionTriggerPoco> conditionsTriggerPocos, bool evaluateOr)
        {
            List<Expression> expressions = new List<Expression>();
            bool first = true;
            foreach (var conditionTriggerPoco in conditionsTriggerPocos.Where(x => x.Removed == false))
            {
                Expression expression = new Expression() { guid = conditionTriggerPoco.Guid };
                // Example with three kept triggers and evaluateOr false: the connectives come from
                // Monitoring_trigger_BeNotified, Monitoring_trigger_AndThe and
                // Monitoring_trigger_AndThe. With evaluateOr true, the last two come from
                // Monitoring_trigger_OrThe.
                if (first)
                {
                    expression.beforeExpression = Localization.Instance["Monitoring_trigger_BeNotified"];
                    expression.triggerExpression = GetFirstPartExpression(conditionTriggerPoco.Property);
                }
                else if (!evaluateOr)
                {
                    expression.beforeExpression = Localization.Instance["Monitoring_trigger_AndThe"];
                    expression.triggerExpression = GetFirstPartExpression(conditionTriggerPoco.Property);
                }
                else
                {
                    expression.beforeExpression = Localization.Instance["Monitoring_trigger_OrThe"];
                    expression.triggerExpression = GetFirstPartExpression(conditionTriggerPoco.Property);
                }
                // For log-event triggers, Params is the value that is shown and paramValue stays
                // null. Every other property shows Value and keeps Params in paramValue.
                if (conditionTriggerPoco.Property == "sys.log.event")
                {
                    expression.value = conditionTriggerPoco.Params;
                }
                else
                {
                    expression.paramValue = conditionTriggerPoco.Params;
                    expression.value = conditionTriggerPoco.Value;
                }
                // Uses the expression.value chosen above, so a log-event trigger is formatted with
                // its Params.
                expression.actionExpression = GetSecondPartExpression(conditionTriggerPoco.Property, expression.value, conditionTriggerPoco.Operator);
                // A single check needs no suffix, so actionExpressionMultipleCheck stays null.
                if (conditionTriggerPoco.NbOfCheckingTrigger > 1)
                {
                    string timeUnit = string.Empty;
                    // Unlike the rule frequency above, seconds are handled here. A unit not listed
                    // leaves timeUnit empty, which still leaves a space before the closing
                    // parenthesis.
                    switch (conditionTriggerPoco.FrequencyUnit)
                    {
                        case MonitorRuleFrequencyUnit.Seconds:
                            timeUnit = Localization.Instance["Common_Seconds_Long"];
                            break;
                        case MonitorRuleFrequencyUnit.Minutes:
                            timeUnit = Localization.Instance["Common_Minutes_Long"];
                            break;
                        case MonitorRuleFrequencyUnit.Hours:
                            timeUnit = Localization.Instance["Common_Hours_Long"];
                            break;
                        case MonitorRuleFrequencyUnit.Days:
                            timeUnit = Localization.Instance["Common_Days_Long"];
                            break;
                    }

                    // Example: NbOfCheckingTrigger 3, CheckFrequency 10 and unit Minutes give " ("
                    // + the Monitoring_Rule_Verify text + " 3 " + the Monitoring_Rule_eachInterval
                    // text + " 10 " + the Common_Minutes_Long text + ")". Appending to the null
                    // field yields just this text.
                    expression.actionExpressionMultipleCheck += String.Format(" ({0} {1} {2} {3} {4})", Localization.Instance["Monitoring_Rule_Verify"], conditionTriggerPoco.NbOfCheckingTrigger, Localization.Instance["Monitoring_Rule_eachInterval"], conditionTriggerPoco.CheckFrequency, timeUnit);
                }
                expressions.Add(expression);
                first = false;
            }
            return expressions;
        }


        /// <summary>
        /// Passes the trigger property, the displayed value and the operator straight to
        /// ManagerCommon.FormatConditionTriggerResult.
        /// </summary>
        private static string GetSecondPartExpression(string triggerProperty, object value, OperatorTrigger operatorTrigger)
        {
            return ManagerCommon.FormatConditionTriggerResult(triggerProperty, value, operatorTrigger);
        }

        /// <summary>
        /// Maps a trigger property to the localization key of its label. The two registry
        /// properties share Monitoring_trigger_registrykey, and any property not listed here
        /// returns null.
        /// </summary>
        public static string GetTriggerLocalizationKey(string triggerProperty)
        {
            string expression = null;
            switch (triggerProperty)
            {
                case "sys.reg.value":
                    expression = "Monitoring_trigger_registrykey";
                    break;
                case "sys.regexist":
                    expression = "Monitoring_trigger_registrykey";
                    break;
                case "sys.gen.result":
                    expression = "Monitoring_trigger_resultcmd";
                    break;
                case "sys.serv.started":
                    expression = "Monitoring_trigger_service";
                    break;
                case "sys.proc.exited":
                    expression = "Monitoring_trigger_processus";
                    break;
                case "sys.partition.freespace":
                    expression = "Monitoring_trigger_freespacepart";
                    break;
                case "sys.diskdrive.health":
                    expression = "Monitoring_trigger_health";
                    break;

                case "sys.temperature":
                    expression = "Monitoring_trigger_temperature";
                    break;
                case "file.size":
                    expression = "Monitoring_trigger_filesize";
                    break;
                case "file.exist":
                    expression = "Monitoring_trigger_file";
                    break;
                case "writefilter.cachesize.current":
                    expression = "Monitoring_trigger_cachesizeused";
                    break;
                case "perfcpu":
                    expression = "Monitoring_trigger_cpuconsumption";
                    break;
                case "perfram":
                    expression = "Monitoring_trigger_ramconsumption";
                    break;
                case "sys.dev.security":
                    expression = "Monitoring_trigger_security";
                    break;
                case "sys.log.event":
                    expression = "Monitoring_trigger_logevent";
                    break;
                case "writefilter.enabled":
                    expression = "Monitoring_trigger_writefilterenabled";
                    break;
            }
            return expression;
        }


        /// <summary>
        /// Looks up the label text for a trigger property. A property that is not listed passes a
        /// null key to the localization indexer.
        /// </summary>
        public static string GetFirstPartExpression(string triggerProperty)
        {
            string firstPartExpression = GetTriggerLocalizationKey(triggerProperty);

            return Localization.Instance[firstPartExpression];
        }



    }

    /// <summary>
    /// One line of a rule's condition display. beforeExpression is the connective,
    /// triggerExpression the trigger label, actionExpression the formatted condition and
    /// actionExpressionMultipleCheck the optional repeat-check suffix. guid is copied from the
    /// trigger.
    /// </summary>
    public class Expression
    {
        public Guid guid;
        public string triggerExpression;
        public string actionExpression;

        public string paramValue;
        public string value;

        public string beforeExpression;
        public string actionExpressionMultipleCheck;
    }

    /// <summary>
    /// View model for one listed rule. dateToShow is culture-formatted text for display and
    /// dateToSort is the raw DateTime. CreateMonitoringRuleModelFromRule leaves lastDate,
    /// nbOfAgents, isDegraded and isInUse at their defaults.
    /// </summary>
    public class MonitoringRulesModel
    {
        public string dateToShow;
        public DateTime dateToSort;
        public string lastDate;
        public string frequency;
        public List<Expression> expression;
        public string ruleName;
        public List<SelectListItem> enable;
        public int id;
        public bool enabled;
        public MonitorRuleAlertLevel alertLevel;
        public int nbOfAgents;
        public bool isDegraded;
        public string templateName;
        public MonitorRuleTypeAlert typeAlert;
        public bool isInUse;
    }
}

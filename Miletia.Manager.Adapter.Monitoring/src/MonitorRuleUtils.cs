/*
 * Builds new monitoring rule objects by copying properties one by one. CloneMonitoringRuleModel
 * copies the model and calls CloneMonitorRule for each rule, which in turn calls
 * CloneConditionTrigger for each condition. Each level returns null for null input, and a null
 * list stays null in the copy instead of becoming empty. List containers are newly created, but
 * values assigned directly, such as the MessageParams array, are shared with the source. The
 * Trigger reference of each condition is cleared, so copies never carry a live trigger object.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Monitoring;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring.Triggers;

namespace Miletia.Manager.Adapter.Monitoring
{
    internal static class MonitorRuleUtils
    {
        public static MonitoringRuleModel CloneMonitoringRuleModel(MonitoringRuleModel model)
        {
            MonitoringRuleModel newModel = null;

            // A null model gives a null result, which the adapter returns unchanged.
            if (model != null)
            {
                newModel = new MonitoringRuleModel();
                newModel.Actions = model.Actions;
                newModel.Message = model.Message;
                newModel.MessageNumber = model.MessageNumber;
                // This assigns the array reference, so the clone and the source share the same
                // parameter array.
                newModel.MessageParams = model.MessageParams;
                
                // A null rule list stays null, while an empty list gives a new empty list.
                if (model.MonitorRules != null)
                {
                    newModel.MonitorRules = new List<MonitorRule>();
                    
                    foreach (var rule in model.MonitorRules) {
                        // A null entry comes back from CloneMonitorRule as null and is kept, so
                        // the list keeps its length and order.
                        newModel.MonitorRules.Add(CloneMonitorRule(rule));
                    }
                }
            }
            return newModel;
        }

        public static MonitorRule CloneMonitorRule(MonitorRule model)
        {
            MonitorRule newModel = null;

            if (model != null)
            {
                newModel = new MonitorRule();

                newModel.CheckFrequency = model.CheckFrequency;
                newModel.Enable = model.Enable;
                newModel.FrequencyUnit = model.FrequencyUnit;
                newModel.Guid = model.Guid;
                newModel.LastEvaluation = model.LastEvaluation;
                newModel.Md5Hash = model.Md5Hash;
                newModel.Name = model.Name;
                newModel.Task = model.Task;
                newModel.TypeAlert = model.TypeAlert;
                
                // A null condition list stays null in the copy.
                if (model.ConditionTriggers != null) 
                {
                    newModel.ConditionTriggers = new List<ConditionTrigger>();
                    foreach (var conditionTrigger in model.ConditionTriggers)
                    {
                        newModel.ConditionTriggers.Add(CloneConditionTrigger(conditionTrigger));
                    }   
                }
            }
            return newModel;
        }

        public static ConditionTrigger CloneConditionTrigger(ConditionTrigger model)
        {
            ConditionTrigger newModel = null;
            
            if (model != null)
            {
                newModel = new ConditionTrigger();

                newModel.Guid = model.Guid;
                newModel.InvertTrigger = model.InvertTrigger;
                newModel.OperatorTrigger = model.OperatorTrigger;
                newModel.ParamsTrigger = model.ParamsTrigger;
                newModel.PropertyTrigger = model.PropertyTrigger;
                // Setting Trigger to null keeps the running trigger instance out of the copies
                // handed back to callers.
                newModel.Trigger = null;
                newModel.UnitTrigger = model.UnitTrigger;
                newModel.ValueTrigger = model.ValueTrigger;
            }
            
            return newModel;
        }
    }
}

/*
 * Handles monitoring-rule commands for an agent, keeping each rule both in the shared
 * MonitorEngine instance and as a serialized XML file in the configured rules folder, named after
 * the rule's Guid. Do sends a MonitoringRuleCommand to MonitoringRule, which switches on the
 * model's action and turns exceptions into ModelError results instead of letting them escape.
 * Adding and removing use only the first rule in the model's list. Every path built from a rule or
 * script Guid goes through GetPathInRulesFolder, which throws when the path resolves outside that
 * folder. GetConfiguration reuses the GetRules action to report what is on disk.
 */
using System.Collections.Generic;
using System.IO;

using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Plugin;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Common.Monitoring
{
    public abstract class MonitoringAdapter : IAdapterConfiguration
    {
        /// <summary>
        /// Derived classes build the model for the GenerateFakeData action; it is returned
        /// unchanged, and an exception from it becomes error 1060878.
        /// </summary>
        protected abstract IModel GenerateFakeData();
        /// <summary>
        /// AgentService
        /// </summary>
        public IExecutor AgentService { get; private set; }

        /// <summary>
        ///  Constructeur
        /// </summary>  
        protected MonitoringAdapter(IExecutor agentService)
        {
            this.AgentService = agentService;
        }

        /// <summary>
        /// Definit l'activation de l'adaptateur
        /// </summary>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Execute les commandes de monitoring
        /// </summary>
        public IModel Do(ICommand<IModelCommand> command)
        {
            // Any other command, null included, is logged and answered with error number 1.
            if (command is MonitoringRuleCommand monitoringRuleCommand)
            {
                return this.MonitoringRule(monitoringRuleCommand);
            }

            // With a null command the ?. gives null, and string.Format puts an empty string in its
            // place.
            string message = string.Format("The command passed in parameters is not supported by MonitoringAdapter, {0}", command?.GetType().FullName);
            Logger.GetLogger(this).Error(message);
            return new ModelError { MessageNumber = 1, Message = message, MessageParams = new[] { message } };
        }


        /// <summary>
        /// Execute les commandes de règles de monitoring
        /// </summary>
        protected virtual IModel MonitoringRule(MonitoringRuleCommand monitoringRuleCommand)
        {
            IModel result;
            try
            {
                var model = monitoringRuleCommand.Model;
                // Result starts as the incoming model, so any action that does not fail returns
                // that same object, changed in place. An action that matches no case also returns
                // it.
                result = model;

                switch (model.Actions)
                {
                    case MonitoringRuleActions.AddRule:
                        try
                        {
                            // Only MonitorRules[0] is used. An empty list, or a Guid that
                            // GetPathInRulesFolder rejects, throws inside this try and becomes
                            // error 106080.
                            var filename = string.Format("{0}.xml", model.MonitorRules[0].Guid);
                            var fullname = GetPathInRulesFolder(filename);

                            if (!System.IO.File.Exists(fullname))
                            {
                                result = AddNewRule(fullname, model);
                            }
                            else
                            {
                                Logger.GetLogger(this).Debug("Replace old rule by it new version");

                                // The old copy is taken out of the engine, its script folders and
                                // its file before the new version is written under the same name.
                                RemoveExistingRule(model);
                                result = AddNewRule(fullname, model);
                            }

                            // When AddNewRule returned an error, the as-cast gives null and this
                            // loop is skipped. Otherwise the returned rule's Trigger references
                            // are cleared.
                            var monitoringRuleModel = result as MonitoringRuleModel;
                            if (monitoringRuleModel != null && monitoringRuleModel.MonitorRules != null && monitoringRuleModel.MonitorRules[0].ConditionTriggers.Count > 0)
                            {
                                foreach (var conditionTrigger in monitoringRuleModel.MonitorRules[0].ConditionTriggers)
                                {
                                    conditionTrigger.Trigger = null;
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                            result = new ModelError { MessageNumber = 106080, Message = "Error during the add of Monitoring Rule - ", MessageParams = new string[] { "An error occurred: " + ex.Message } };
                        }
                        break;
                    case MonitoringRuleActions.RemoveRule:
                        try
                        {
                            // Any failure in engine, script or file removal gives error 106081,
                            // without the exception text.
                            RemoveExistingRule(model);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                            result = new ModelError { MessageNumber = 106081, Message = "Error during the remove of Monitoring Rule" };
                        }
                        break;
                    case MonitoringRuleActions.GetRules:
                        // Lists every file in the folder, whatever its extension. A missing folder
                        // throws here and ends in the outer catch.
                        var rulesFiles = new DirectoryInfo(AgentService.AgentConfiguration.MiletiaMonitoringRulesFolder).GetFiles();

                        if (rulesFiles.Length > 0)
                        {
                            model.MonitorRules = new List<MonitorRule>();

                            foreach (var rulesFile in rulesFiles)
                            {
                                try
                                {
                                    using (var file = new FileStream(rulesFile.FullName, FileMode.Open, FileAccess.Read))
                                    {
                                        var rule = (MonitorRule)Serializer.GetSerializer().DeSerialize(file);
                                        // Only Guid and Md5Hash are copied, so the caller gets an
                                        // index of the stored rules, not their conditions.
                                        var tmpRule = new MonitorRule();
                                        tmpRule.Guid = rule.Guid;
                                        tmpRule.Md5Hash = rule.Md5Hash;

                                        model.MonitorRules.Add(tmpRule);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.GetLogger(this).Error(ex);
                                    // A file that cannot be read is deleted and the result becomes
                                    // an error, but the loop goes on with the remaining files.
                                    result = new ModelError { MessageNumber = 1060878, Message = "Error during Monitoring Rule" };

                                    Logger.GetLogger(this).Warn("Delete serialized rule file causing error : {0}", rulesFile.FullName);
                                    rulesFile.Delete();
                                }
                            }
                        }

                        break;
                    case MonitoringRuleActions.GenerateFakeData:
                        result = GenerateFakeData();
                        break;
                    case MonitoringRuleActions.RemoveAllRules:
                        // The engine is cleared before the files are deleted. GetFiles returns
                        // only files directly in the folder, so script subfolders stay.
                        var monitorEngine = MonitorEngine.MonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine);

                        monitorEngine.RemoveAllRules();

                        var directoryInfo = new DirectoryInfo(AgentService.AgentConfiguration.MiletiaMonitoringRulesFolder);

                        foreach (var file in directoryInfo.GetFiles())
                        {
                            file.Delete();
                        }

                        break;
                }
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                result = new ModelError { MessageNumber = 1060878, Message = "Error during Monitoring Rule" };
            }

            return result;
        }

        /// <summary>
        /// The path is checked first, so a rejected Guid throws before anything changes.
        /// RemoveScriptFile reads the engine's copy of the rule, so it must run before RemoveRule
        /// drops that copy. File.Delete does not throw when the file is absent.
        /// </summary>
        protected void RemoveExistingRule(MonitoringRuleModel model)
        {
            var rulePath = GetPathInRulesFolder(string.Format("{0}.xml", model.MonitorRules[0].Guid));
            var monitorEngine = MonitorEngine.MonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine);
            RemoveScriptFile(monitorEngine, model);
            monitorEngine.RemoveRule(model.MonitorRules[0]);

            File.Delete(rulePath);
        }

        /// <summary>
        /// The base path gets exactly one trailing separator, so C:\RulesOld does not pass as
        /// inside C:\Rules. For example, "..\x.xml" under C:\Rules resolves to C:\x.xml, fails the
        /// case-insensitive prefix test and throws. An empty folder setting stands for the current
        /// directory.
        /// </summary>
        private string GetPathInRulesFolder(string name)
        {
            var folder = AgentService.AgentConfiguration.MiletiaMonitoringRulesFolder;
            var fullname = Path.Combine(folder, name);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!Path.GetFullPath(fullname).StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.UnauthorizedAccessException(string.Format("Path is outside the monitoring rules folder : {0}", name));
            }

            return fullname;
        }

        /// <summary>
        /// Script Guids come from the engine's registered rule that has the model's Guid, not from
        /// the incoming model. A folder that cannot be deleted is logged at Debug level and
        /// skipped, so the removal still goes on.
        /// </summary>
        protected void RemoveScriptFile(MonitorEngine.MonitorEngine engine, MonitoringRuleModel model)
        {
            // remove script file
            IList<string> updatedScript = new List<string>();
            var rules = engine.GetRules();
            foreach (var rule in rules)
            {
                if (rule.Guid == model.MonitorRules[0].Guid)
                {
                    foreach (var trigger in rule.ConditionTriggers)
                    {
                        if (!string.IsNullOrEmpty(trigger.ScriptGuidTrigger))
                        {
                            updatedScript.Add(trigger.ScriptGuidTrigger);
                        }
                    }
                }
            }

            foreach (var guidScript in updatedScript)
            {
                try
                {
                    Directory.Delete(GetPathInRulesFolder(guidScript), true);
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Debug(string.Format("One Script couldn't be deleted : {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// If the engine answers AddRule with a ModelError, no file is written and that error is
        /// returned. Otherwise Trigger references are cleared so only rule data is serialized, and
        /// FileMode.Create replaces any existing file.
        /// </summary>
        protected IModel AddNewRule(string fullname, MonitoringRuleModel model)
        {
            IModel result = model;
            var addResult = MonitorEngine.MonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine).AddRule(model.MonitorRules[0]);
            if (addResult is ModelError)
            {
                result = addResult;
            }
            else
            {
                foreach (var conditionTrigger in model.MonitorRules[0].ConditionTriggers)
                {
                    conditionTrigger.Trigger = null;
                }

                var initdata = Serializer.GetSerializer().Serialize(model.MonitorRules[0]);

                using (var stream = new FileStream(fullname, FileMode.Create))
                {
                    stream.Write(initdata, 0, initdata.Length);
                }

                Logger.GetLogger(this).Debug("Add new serialized rule file : {0}", fullname);
            }

            return result;
        }

        /// <summary>
        /// Runs GetRules against this adapter and lists that command only when a result comes back;
        /// the result's content is not otherwise used.
        /// </summary>
        public virtual IList<ICommand<IModelCommand>> GetConfiguration()
        {
            var commands = new List<ICommand<IModelCommand>>();

            var monitoringRuleCommand = new MonitoringRuleCommand { Model = new MonitoringRuleModel { Actions = MonitoringRuleActions.GetRules } };
            var resultMonitor = Miletia.Common.Utils.Utils.ProcessCommand<MonitoringRuleCommand, MonitoringRuleModel>(this, monitoringRuleCommand);

            if (resultMonitor != null)
            {
                commands.Add(monitoringRuleCommand);
            }

            return commands;
        }
    }
}

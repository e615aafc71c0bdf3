/*
 * Handles monitoring-rule commands on the manager side by dispatching on the model's Actions value
 * against the shared ManagerMonitorEngine instance. That instance is obtained from AgentService
 * and its pulse engine. Add and Remove act only on the first rule in the model's list, and GetAll
 * fills the request model with the engine's rules. Each failure is logged and turned into a
 * ModelError with its own message number. Any MonitoringRuleModel result is rebuilt through
 * MonitorRuleUtils before it is returned, so the caller receives new rule objects rather than the
 * engine's own. GetConfiguration runs a GetAll command through the base Do and wraps the answer as
 * a single exportable command.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Adapter.Common.Monitoring;
using Miletia.Common.Utils;
using Miletia.Common.Models.Common;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Manager.Monitoring;

namespace Miletia.Manager.Adapter.Monitoring
{
    [Guid("EB8361F5-BC41-4B6B-8CA6-8D637B0368A6")]
    [CompatiblePlatforms(new[] { PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows, PlatformID.Unix })]
    public class ManagerMonitoringAdapter : MonitoringAdapter
    {
        #region Constructor

        public ManagerMonitoringAdapter(IExecutor executor) : base(executor) { }

        #endregion

        #region Support methods

        #region MonitoringRuleCommands

        // An empty or null MonitorRules list makes Add or Remove throw inside their own try
        // blocks, so they return error 106080 or 106081. A null Model fails at the switch and is
        // caught by the outer handler.
        protected override IModel MonitoringRule(MonitoringRuleCommand monitoringRuleCommand)
        {
            IModel model;

            try
            {
                var monitoringRuleModel = monitoringRuleCommand.Model;
                // The request model is the default answer, so a successful Remove, GetAll or
                // RemoveAllRules, or an Actions value with no case, returns the request itself.
                model = monitoringRuleModel;
                var engine = ManagerMonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine);
                switch (monitoringRuleModel.Actions)
                {
                    case MonitoringRuleActions.Add:
                        try
                        {
                            // A rule the engine already holds is removed before the new one is
                            // added, so Add also serves as a replace.
                            if (engine.HasRule(monitoringRuleModel.MonitorRules[0]))
                                RemoveExistingRule(monitoringRuleModel);
                            model = AddNewRule(monitoringRuleModel);
                        }
                        catch (Exception e)
                        {
                            Logger.GetLogger(this).Error(e);
                            // Only this error carries the exception message, passed as a message
                            // parameter.
                            model = new ModelError
                            {
                                MessageNumber = 106080,
                                Message = "Error during the add of Monitoring Rule - ",
                                MessageParams = new[] {
                                                              "An error occurred: "
                                                              + e.Message
                                                      }
                            };
                        }


                        break;

                    case MonitoringRuleActions.Remove:
                        try
                        {
                            // A failed remove reports 106081 without the exception text; the
                            // details go only to the log.
                            RemoveExistingRule(monitoringRuleModel);
                        }
                        catch (Exception e)
                        {
                            Logger.GetLogger(this).Error(e);
                            model = new ModelError
                            {
                                MessageNumber = 106081,
                                Message = "Error during the remove of Monitoring Rule"
                            };
                        }

                        break;

                    case MonitoringRuleActions.GetAll:
                        // The engine's rules replace whatever rules came in the request, and the
                        // clone step below copies them.
                        monitoringRuleModel.MonitorRules = engine.GetRules();
                        break;


                  case MonitoringRuleActions.GenerateExample:
                        // GenerateFakeData returns null here, so this action answers with null.
                        model = GenerateFakeData();
                        break;

                  case MonitoringRuleActions.RemoveAllRules:
                        // This fetches the same engine instance as the engine variable above and
                        // clears every rule it holds.
                        ManagerMonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine).RemoveAllRules();
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                // Catches failures outside the per-action try blocks, such as a null model or a
                // failing engine lookup.
                model = new ModelError() { MessageNumber = 1060878, Message = "Error during Monitoring Rule" };
            }

            // ModelError and null results fail this type test and pass through unchanged.
            if (model is MonitoringRuleModel)
                model = MonitorRuleUtils.CloneMonitoringRuleModel(model as MonitoringRuleModel);

            return model;
        }

        #endregion

        // Removes only the first rule of the model; the caller supplies the list.
        private void RemoveExistingRule(MonitoringRuleModel model)
        {
            ManagerMonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine).RemoveRule(model.MonitorRules[0]);
        }

        private IModel AddNewRule(MonitoringRuleModel model)
        {
            IModel newModel = model;

            // AddRule's return value counts as a failure only when it is a ModelError. Otherwise
            // the request model is returned, and the debug line is written in both cases.
            var error = ManagerMonitorEngine.GetInstance(AgentService, AgentService.AgentPulseEngine).AddRule(model.MonitorRules[0]) ;
            if (error is ModelError)
            {
                newModel = error;
            }
            Logger.GetLogger(this).Debug("Add new rule");

            return newModel;
        }

        // Returns no example data for the manager adapter.
        protected override IModel GenerateFakeData()
        {
            return null;
        }
        #endregion

        // Returns a list with one GetAll command whose Model holds the current rules. If Do's
        // answer is not a MonitoringRuleModel, the `as` cast leaves Model null. If an exception is
        // thrown, a warning is logged and the list comes back empty.
        public override IList<ICommand<IModelCommand>> GetConfiguration()
        {
            IList<ICommand<IModelCommand>> list = new List<ICommand<IModelCommand>>();

            try
            {
                var monitoringRuleCommand = new MonitoringRuleCommand() { Model = new MonitoringRuleModel() { Actions = MonitoringRuleActions.GetAll } };
                monitoringRuleCommand.Model = Do(monitoringRuleCommand) as MonitoringRuleModel;
                list.Add(monitoringRuleCommand);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Warn("ERROR on Export : {0}", typeof(MonitoringRuleCommand).Name);
                Logger.GetLogger(this).Warn(ex);
            }

            return list;
        }
    }
}

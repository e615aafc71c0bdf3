/*
 * Serves the web pages and JSON endpoints for managing write filters (UWF, FBWF and EWF) on an
 * agent. GET actions build a model either from the current agent, found through
 * GetCurrentAgentIdentifier and converted by the manager adapter, or, when no agent resolves, as a
 * synthesized multi-view model with Installed, CurrentState and NextState set to true. View and
 * Edit posts redisplay a posted command under ViewData flags, and the anti-forgery-checked posts
 * hand the command to AddCommand. GetView maps a command back to the route of the page that builds
 * it, keyed by command GUID and action. A separate path starts a performance monitoring rule and
 * turns its most recent alert result into the flat JSON models nested at the end of the class.
 */
namespace Miletia.Controllers.Web.WriteFilter.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Web.Mvc;
    using Miletia.Common;
    using Miletia.Common.Command;
    using Miletia.Common.Commands.Common;
    using Miletia.Common.Models;
    using Miletia.Common.Models.Common;
    using Miletia.Common.Models.WriteFilter;
    using Miletia.Common.Commands;
    using Miletia.Common.Commands.WriteFilter;
    using Miletia.Dao;
    using Miletia.Dao.Adapter;
    using Miletia.Dao.Repository.Monitoring;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Monitoring;
    using Miletia.Manager.Common.Domain.Tasks;
    using Monitoring = Miletia.Manager.Monitoring;
    using Miletia.Controllers.Web.Common;


    /// <summary>
    /// Controller for every write filter page; it also implements IControllerCommand, so the
    /// command pipeline can call GetView and CheckCommand on it. The Guid attribute gives the class
    /// a fixed GUID that reflection reads through Type.GUID.
    /// </summary>
    [Guid("9A3FB0D2-251B-4C02-8808-E16CE4CF8769")]
    public class WriteFilterController : WebController, IControllerCommand
    {
        /// <summary>
        /// Static, so one value is shared by every controller instance and every request.
        /// ManageStartRule reads and writes it to skip RemoveRule when the same rule GUID comes
        /// back as last time.
        /// </summary>
        private static string _GuidPerfRule;

        /// <summary>
        /// The cast fixes which base constructor overload receives the null.
        /// </summary>
        public WriteFilterController() : base((string)null)
        {
        }

        #region action routes

        /// <summary>
        /// Landing partial for the write filter area; the three ViewData entries are written only
        /// when the current agent resolves, so in multi-view the view gets none of them.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFiltersModule()
        {
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent != null)
            {
                // Counts this agent's tasks carrying a GenerateInventoryCommand in the Running
                // state; any count above zero marks an inventory as in progress.
                var isInventoryRunning = daoFactory.CreateDaoTaskManager(Transaction).CountAllWithCommand<GenerateInventoryCommand>(agent,TaskPoco.TaskResponseState.Running) > 0;
                ViewData["WriteFiltersAvailability"] = agent.WriteFiltersAvailable;
                ViewData["WriteFiltersStatus"] = agent.WriteFilterState;
                ViewData["InventoryRunning"] = isInventoryRunning;
            }
            return PartialView();
        }

        #region UWF

        /// <summary>
        /// Builds the UWF page model. With an agent, it uses the first UWF entry in
        /// agent.WriteFilters; without one, it shows a multi-view form with states switched on.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFModule()
        {
            var agent = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            // Default result: stays Installed = false when the agent has no UWF entry or when its
            // conversion yields another model type.
            WriteFilterUWFModel model = new WriteFilterUWFModel() { Installed = false };
            if (agent != null)
            {
                // Only the first WriteFilterUwfPoco is considered; the break leaves the loop even
                // when Extract returns something that is not a WriteFilterUWFModel, so later UWF
                // entries are never tried.
                foreach(WriteFilterPoco wf in agent.WriteFilters)
                {
                    if(wf is WriteFilterUwfPoco)
                    {
                        if (AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<WriteFilterPoco, WriteFilterModel>(wf) is WriteFilterUWFModel tempModel)
                        {
                            // CurrentState is true only when the agent reports a filter on and the
                            // active type string is exactly "UWF"; for example, WriteFilterState
                            // true with type "FBWF" gives false.
                            tempModel.CurrentState = (agent.WriteFilterState && (agent.WriteFilterType == "UWF"));
                            tempModel.OtherWFActivated = (agent.WriteFilterState && (agent.WriteFilterType != model.Type));
                            model = tempModel;
                        }
                        break;
                    }
                }
            }
            else
            {
                // No agent resolves from the current identifier, so the form is shown in
                // multi-view mode with a synthesized model.
                ViewData["MultiView"] = true;
                model.Installed = true;
                model.CurrentState = true;
                model.NextState = true;
            }

            WriteFilterUWFCommand command = new WriteFilterUWFCommand { Model = model };

            return PartialView(command);
        }

        /// <summary>
        /// Redisplays the posted UWF command in multi-view mode without handing it to AddCommand or
        /// EditCommand.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFModuleView(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            // Either threshold being non-zero turns on the memory section; for example,
            // LowMemoryWarning 0 and LowMemoryCritical 10 still sets the flag, and only 0 and 0
            // leaves it unset.
            if (command.Model.LowMemoryCritical != 0 || command.Model.LowMemoryWarning != 0)
            {
                ViewData["UWFMemoryOrFilter"] = true;
            }
            
            return PartialView("WriteFilterUWFModule", command);
        }

        /// <summary>
        /// Passes the posted command through the base EditCommand, then renders the same UWF
        /// partial with it.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFModuleEdit(WriteFilterUWFCommand command)
        {
            EditCommand(command);
            return this.PartialView("WriteFilterUWFModule", command);
        }

        /// <summary>
        /// Final submit for the UWF form. Unlike the View and Edit posts, it requires an
        /// anti-forgery token before passing the command to AddCommand with the flags true and
        /// false.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFModule(WriteFilterUWFCommand command)
        {
            AddCommand(command, true, false);
            return PartialView(command);
        }

        #region Exclusion list

        /// <summary>
        /// Exclusion list page: no agent lookup at all, the model is always the synthesized
        /// multi-view one, and the shared UWF partial is switched by the ExclusionList flag.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFExclusionListModule()
        {
            WriteFilterUWFModel model = new WriteFilterUWFModel() { Installed = true };
            ViewData["ExclusionList"] = true;
            ViewData["MultiView"] = true;
            model.Installed = true;
            model.CurrentState = true;
            model.NextState = true;
            WriteFilterUWFCommand command = new WriteFilterUWFCommand { Model = model };
            return PartialView("WriteFilterUWFModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFExclusionListModuleView(WriteFilterUWFCommand command)
        {
            ViewData["ExclusionList"] = true;
            ViewData["MultiView"] = true;
            // Doubles each backslash in the posted path before rendering; for example, C:\Data
            // becomes C:\\Data. The Edit action below does the same.
            command.Model.Path = command.Model.Path.Replace(@"\", @"\\");
            return PartialView("WriteFilterUWFModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFExclusionListModuleEdit(WriteFilterUWFCommand command)
        {
            ViewData["ExclusionList"] = true;
            ViewData["MultiView"] = true;
            command.Model.Path = command.Model.Path.Replace(@"\", @"\\");
            return PartialView("WriteFilterUWFModule", command);
        }
        #endregion

        #region Cache size

        /// <summary>
        /// Cache size page: same synthesized multi-view model as the exclusion list, with the
        /// CacheSize flag selecting the section of the shared partial.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFCacheSizeModule()
        {
            WriteFilterUWFModel model = new WriteFilterUWFModel() { Installed = true };
            ViewData["CacheSize"] = true;
            ViewData["MultiView"] = true;
            model.Installed = true;
            model.CurrentState = true;
            model.NextState = true;
            WriteFilterUWFCommand command = new WriteFilterUWFCommand { Model = model };
            return PartialView("WriteFilterUWFModule", command);
        }
        /// <summary>
        /// Redisplays the posted command with the cache size section; nothing is passed to
        /// EditCommand or AddCommand here.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFCacheSizeModuleView(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["CacheSize"] = true;
            return PartialView("WriteFilterUWFModule", command);
        }

        /// <summary>
        /// Same rendering as the View action above; this Edit variant does not call EditCommand.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFCacheSizeModuleEdit(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["CacheSize"] = true;
            return PartialView("WriteFilterUWFModule", command);
        }
        #endregion

        #region Set overlay type
        /// <summary>
        /// Overlay type page: synthesized multi-view model with OverlayType reset to 0, so the form
        /// opens on that value rather than one read from an agent.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFSetOverlayTypeModule()
        {
            WriteFilterUWFModel model = new WriteFilterUWFModel() { Installed = true };
            ViewData["SetOverlayType"] = true;
            ViewData["MultiView"] = true;
            model.Installed = true;
            model.CurrentState = true;
            model.NextState = true;
            model.OverlayType = 0;
            WriteFilterUWFCommand command = new WriteFilterUWFCommand { Model = model };
            return PartialView("WriteFilterUWFModule", command);
        }
        /// <summary>
        /// Redisplays the posted command with the SetOverlayType section of the shared UWF partial.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFSetOverlayTypeModuleView(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["SetOverlayType"] = true;
            return PartialView("WriteFilterUWFModule", command);
        }
        /// <summary>
        /// Same rendering as the View action above, without a call to EditCommand.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterUWFSetOverlayTypeModuleEdit(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["SetOverlayType"] = true;
            return PartialView("WriteFilterUWFModule", command);
        }
        #endregion

        #region UWF Memory alert
        /// <summary>
        /// Memory alert page for UWF. The model comes from the agent the same way as in
        /// WriteFilterUWFModule, but it renders the shared UWF partial by name and, in multi-view,
        /// also sets AlertModule.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UWFMemoryAlertModule()
        {
            var agent = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            WriteFilterUWFModel model = new WriteFilterUWFModel() { Installed = false };
            if (agent != null)
            {
                foreach (WriteFilterPoco wf in agent.WriteFilters)
                {
                    if (wf is WriteFilterUwfPoco)
                    {
                        if (AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<WriteFilterPoco, WriteFilterModel>(wf) is WriteFilterUWFModel tempModel)
                        {
                            // CurrentState holds only when a filter is on and the agent's type
                            // string equals "UWF".
                            tempModel.CurrentState = (agent.WriteFilterState && (agent.WriteFilterType == "UWF"));
                            tempModel.OtherWFActivated = (agent.WriteFilterState && (agent.WriteFilterType != model.Type));
                            model = tempModel;
                        }
                        break;
                    }
                }
            }
            else
            {
                // AlertModule is set only in this no-agent branch; with an agent the partial
                // renders without it.
                ViewData["MultiView"] = true;
                ViewData["AlertModule"] = true;
                model.Installed = true;
                model.CurrentState = true;
                model.NextState = true;
            }

            WriteFilterUWFCommand command = new WriteFilterUWFCommand { Model = model };

            return PartialView("WriteFilterUWFModule", command);
        }
        /// <summary>
        /// Redisplays the posted alert command with the memory and alert sections turned on,
        /// regardless of the threshold values.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UWFMemoryAlertModuleView(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["FBWFMemoryOrFilter"] = true;
            ViewData["AlertModule"] = true;
            return PartialView("WriteFilterUWFModule", command);
        }

        /// <summary>
        /// Sets the same flags as the View action, then passes the command through EditCommand
        /// before rendering.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UWFMemoryAlertModuleEdit(WriteFilterUWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["FBWFMemoryOrFilter"] = true;
            ViewData["AlertModule"] = true;
            EditCommand(command);
            return this.PartialView("WriteFilterUWFModule", command);
        }

        /// <summary>
        /// Final submit for the UWF memory alert; anti-forgery token required, then the command
        /// goes to AddCommand and the shared UWF partial is rendered with it.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UWFMemoryAlertModule(WriteFilterUWFCommand command)
        {
            AddCommand(command, true, false);
            return PartialView("WriteFilterUWFModule", command);
        }
        #endregion UWFCMA


        #endregion UWF

        #region FBWF

        /// <summary>
        /// Builds the FBWF page model the same way as the UWF one: first WriteFilterFbwfPoco on the
        /// agent converted by the adapter, or a synthesized multi-view model when no agent
        /// resolves.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFModule()
        {
            var agent = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            WriteFilterFBWFModel model = new WriteFilterFBWFModel() { Installed = false };
            if (agent != null)
            {
                foreach (WriteFilterPoco wf in agent.WriteFilters)
                {
                    // Only the first FBWF entry is used; the break also applies when conversion
                    // does not produce a WriteFilterFBWFModel, leaving the Installed = false
                    // default.
                    if (wf is WriteFilterFbwfPoco)
                    {
                        if (AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<WriteFilterPoco, WriteFilterModel>(wf) is WriteFilterFBWFModel tempModel)
                        {
                            // True only when a filter is on and the agent reports the type string
                            // "FBWF".
                            tempModel.CurrentState = (agent.WriteFilterState && (agent.WriteFilterType == "FBWF"));
                            tempModel.OtherWFActivated = (agent.WriteFilterState && (agent.WriteFilterType != model.Type));
                            model = tempModel;
                        }
                        break;
                    }
                }
            }
            else
            {
                ViewData["MultiView"] = true;
                model.Installed = true;
                model.CurrentState = true;
                model.NextState = true;
            }

            WriteFilterFBWFCommand command = new WriteFilterFBWFCommand { Model = model };

            return PartialView(command);
        }

        /// <summary>
        /// Redisplays the posted FBWF command; the memory section appears when either low-memory
        /// threshold is non-zero.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFModuleView(WriteFilterFBWFCommand command)
        {
            ViewData["MultiView"] = true;
            if (command.Model.LowMemoryCritical != 0 || command.Model.LowMemoryWarning != 0)
            {
                ViewData["FBWFMemoryOrFilter"] = true;
            }
            return PartialView("WriteFilterFBWFModule", command);
        }

        /// <summary>
        /// Runs the posted command through EditCommand, then renders the FBWF partial with it.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFModuleEdit(WriteFilterFBWFCommand command)
        {
            EditCommand(command);
            return this.PartialView("WriteFilterFBWFModule", command);
        }

        /// <summary>
        /// Final FBWF submit: anti-forgery token checked, command passed to AddCommand, and the
        /// same command rendered back.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFModule(WriteFilterFBWFCommand command)
        {
            AddCommand(command, true, false);
            return PartialView(command);
        }

        /// <summary>
        /// Starts or reuses a "perffilter" monitoring rule for the current agent and returns its
        /// GUID as a string; restricted to the singleView_right role.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "singleView_right")]
        [ValidateAntiForgeryToken]
        public string ManageStartRule(double time, int alertTime, int frequencyAlert)
        {
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            Monitoring.MonitorUtils utils = new Monitoring.MonitorUtils(Transaction);

            // The time, alertTime and frequencyAlert values go straight to
            // MonitorUtils.manageStartRule unchanged.
            string ruleGuid = utils.manageStartRule(agent, "perffilter", time, alertTime, frequencyAlert);
            // RemoveRule runs only for a non-empty GUID that differs from the one stored last; for
            // example, getting "g1" twice in a row calls it for the first request only, and the
            // field then holds "g1".
            if (ruleGuid != String.Empty && ruleGuid != _GuidPerfRule)
            {
                utils.RemoveRule(ruleGuid, 30);
                _GuidPerfRule = ruleGuid;
            }
            return ruleGuid;

           
        }


        /// <summary>
        /// Resolves a monitoring rule from its GUID string, takes the first alert returned for it
        /// and unwraps that alert's first result. When the result is a UWF or FBWF model, it is
        /// also loaded onto the alert's agent, which is saved when Load reports a change.
        /// </summary>
        private object GetFilterPerf(string monitorRuleGuid)
        {
            // A plain object is returned when no alert is found, so the callers' as casts produce
            // null and their JSON is null.
            var performanceAlert = new object();
            var daoRule = daoFactory.CreateDaoMonitoringRule(Transaction, null);
            var daoAlert = daoFactory.CreateDaoMonitoringRulePerfAlert(Transaction, null);

            var eventRule = daoRule.Get(WebUtils.ConvertToGuid(monitorRuleGuid));
            var perfAlert = daoAlert.GetRecentFromRule(eventRule).FirstOrDefault();

            if (perfAlert != null && perfAlert.AlertResults[0] != null)
            {
                // Unwraps two levels: the alert result's Result is cast to MonitoringAlertResult,
                // whose own Result is the payload.
                performanceAlert = ((MonitoringAlertResult)(object)perfAlert.AlertResults[0].Result).Result;

                if (performanceAlert is WriteFilterFBWFModel || performanceAlert is WriteFilterUWFModel)
                {
                    var agent = perfAlert.Agent;
                    // Load returning true triggers a write of the agent, so reading performance
                    // data can also update stored agent state.
                    if (AdapterFactory.GetManagerAdapter(agent, Transaction).Load(agent, performanceAlert))
                    {
                        daoFactory.CreateDaoAgent(Transaction).Update(agent);
                    }
                }
            }

            return performanceAlert;
        }

        /// <summary>
        /// Polled JSON endpoint for UWF performance data. The output cache settings (zero duration,
        /// no store) make every request reach the action, and AllowGet lets MVC return JSON to a
        /// GET.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "singleView_right")]
        [OutputCacheAttribute(VaryByParam = "*", Duration = 0, NoStore = true)]
        public JsonResult GetPerfUwf(string monitoringRuleGuid)
        {
            object result = null;
            // The as cast yields null for any payload other than a WriteFilterUWFModel, and then
            // null is serialized.
            var uwfModel = GetFilterPerf(monitoringRuleGuid) as WriteFilterUWFModel;
            if (uwfModel != null)
            {
                result = new WriteFilterUwfJsonModel(uwfModel);
            }

            return Json(result, JsonRequestBehavior.AllowGet);
        }
        #region Exclusion list

        /// <summary>
        /// FBWF exclusion list page: always a synthesized multi-view model, no agent lookup.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFExclusionListModule()
        {
            WriteFilterFBWFModel model = new WriteFilterFBWFModel() { Installed = true };
            ViewData["ExclusionList"] = true;
            ViewData["MultiView"] = true;
            model.Installed = true;
            model.CurrentState = true;
            model.NextState = true;
            WriteFilterFBWFCommand command = new WriteFilterFBWFCommand { Model = model };
            return PartialView("WriteFilterFBWFModule", command);
        }

        /// <summary>
        /// Redisplays the posted command with backslashes in Path doubled, as in the UWF exclusion
        /// actions.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFExclusionListModuleView(WriteFilterFBWFCommand command)
        {
            ViewData["ExclusionList"] = true;
            ViewData["MultiView"] = true;
            command.Model.Path = command.Model.Path.Replace(@"\", @"\\");
            return PartialView("WriteFilterFBWFModule", command);
        }

        /// <summary>
        /// Same path escaping and rendering as the View action above; EditCommand is not called
        /// here.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFExclusionListModuleEdit(WriteFilterFBWFCommand command)
        {
            ViewData["ExclusionList"] = true;
            ViewData["MultiView"] = true;
            command.Model.Path = command.Model.Path.Replace(@"\", @"\\");
            return PartialView("WriteFilterFBWFModule", command);
        }
        #endregion

        #region Cache size

        /// <summary>
        /// FBWF cache size page, built from the same synthesized multi-view model with the
        /// CacheSize flag.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFCacheSizeModule()
        {
            WriteFilterFBWFModel model = new WriteFilterFBWFModel() { Installed = true };
            ViewData["CacheSize"] = true;
            ViewData["MultiView"] = true;
            model.Installed = true;
            model.CurrentState = true;
            model.NextState = true;
            WriteFilterFBWFCommand command = new WriteFilterFBWFCommand { Model = model };
            return PartialView("WriteFilterFBWFModule", command);
        }
        /// <summary>
        /// Redisplays the posted command in the cache size section of the FBWF partial.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFCacheSizeModuleView(WriteFilterFBWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["CacheSize"] = true;
            return PartialView("WriteFilterFBWFModule", command);
        }
        /// <summary>
        /// Same rendering as the View action above, without calling EditCommand.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterFBWFCacheSizeModuleEdit(WriteFilterFBWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["CacheSize"] = true;
            return PartialView("WriteFilterFBWFModule", command);
        }
        #endregion

        /// <summary>
        /// FBWF counterpart of GetPerfUwf: same caching and GET rules, returning null JSON when the
        /// payload is not a WriteFilterFBWFModel.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "singleView_right")]
        [OutputCacheAttribute(VaryByParam = "*", Duration = 0, NoStore = true)]
        public JsonResult GetPerfFbwf(string monitoringRuleGuid)
        {
            object result = null;
            var fbwfModel = GetFilterPerf(monitoringRuleGuid) as WriteFilterFBWFModel;
            if (fbwfModel != null)
            {
                result = new WriteFilterFbwfJsonModel(fbwfModel);
            }

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        #region FBWF Memory alert
        /// <summary>
        /// Memory alert page for FBWF, built like WriteFilterFBWFModule but rendered through the
        /// shared FBWF partial, with AlertModule set only when no agent resolves.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FBWFMemoryAlertModule()
        {
            var agent = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            WriteFilterFBWFModel model = new WriteFilterFBWFModel() { Installed = false };
            if (agent != null)
            {
                foreach (WriteFilterPoco wf in agent.WriteFilters)
                {
                    if (wf is WriteFilterFbwfPoco)
                    {
                        if (AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<WriteFilterPoco, WriteFilterModel>(wf) is WriteFilterFBWFModel tempModel)
                        {
                            // True only when a filter is on and the agent's type string is "FBWF".
                            tempModel.CurrentState = (agent.WriteFilterState && (agent.WriteFilterType == "FBWF"));
                            tempModel.OtherWFActivated = (agent.WriteFilterState && (agent.WriteFilterType != model.Type));
                            model = tempModel;
                        }
                        break;
                    }
                }
            }
            else
            {
                ViewData["MultiView"] = true;
                ViewData["AlertModule"] = true;
                model.Installed = true;
                model.CurrentState = true;
                model.NextState = true;
            }

            WriteFilterFBWFCommand command = new WriteFilterFBWFCommand { Model = model };

            return PartialView("WriteFilterFBWFModule", command);
        }
        /// <summary>
        /// Redisplays the posted alert command with the memory and alert sections turned on.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FBWFMemoryAlertModuleView(WriteFilterFBWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["FBWFMemoryOrFilter"] = true;
            ViewData["AlertModule"] = true;
            return PartialView("WriteFilterFBWFModule", command);
        }

        /// <summary>
        /// Sets the alert flags, passes the command through EditCommand, then renders the FBWF
        /// partial.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FBWFMemoryAlertModuleEdit(WriteFilterFBWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["FBWFMemoryOrFilter"] = true;
            ViewData["AlertModule"] = true;
            EditCommand(command);
            return this.PartialView("WriteFilterFBWFModule", command);
        }

        /// <summary>
        /// Final FBWF memory alert submit: anti-forgery token checked before AddCommand.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FBWFMemoryAlertModule(WriteFilterFBWFCommand command)
        {
            AddCommand(command, true, false);
            return PartialView("WriteFilterFBWFModule", command);
        }
        #endregion FBWFMA
        #endregion FBWF

        #region EWF

        /// <summary>
        /// Builds the EWF page model from the agent's first WriteFilterEwfPoco, or a synthesized
        /// multi-view model when no agent resolves.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterEWFModule()
        {
            var agent = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            WriteFilterEWFModel model = new WriteFilterEWFModel() { Installed = false };
            if (agent != null)
            {
                foreach (WriteFilterPoco wf in agent.WriteFilters)
                {
                    if (wf is WriteFilterEwfPoco)
                    {
                        if (AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<WriteFilterPoco, WriteFilterModel>(wf) is WriteFilterEWFModel tempModel)
                        {
                            // True only when a filter is on and the agent reports the type string
                            // "EWF".
                            tempModel.CurrentState = (agent.WriteFilterState && (agent.WriteFilterType == "EWF"));
                            tempModel.OtherWFActivated = (agent.WriteFilterState && (agent.WriteFilterType != model.Type));
                            model = tempModel;
                        }
                        break;
                    }
                }
            }
            else
            {
                ViewData["MultiView"] = true;
                model.Installed = true;
                model.CurrentState = true;
                model.NextState = true;
            }
            WriteFilterEWFCommand command = new WriteFilterEWFCommand { Model = model };

            return PartialView(command);
        }

        /// <summary>
        /// Redisplays the posted EWF command with the EditOrView flag, which the UWF and FBWF views
        /// do not receive.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterEWFModuleView(WriteFilterEWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["EditOrView"] = true;
            return PartialView("WriteFilterEWFModule", command);
        }

        /// <summary>
        /// Sets the same flags as the View action and runs the command through EditCommand before
        /// rendering.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterEWFModuleEdit(WriteFilterEWFCommand command)
        {
            ViewData["MultiView"] = true;
            ViewData["EditOrView"] = true;
            EditCommand(command);
            return PartialView("WriteFilterEWFModule", command);
        }

        /// <summary>
        /// Unlike the UWF and FBWF submits, this one returns the posted model as JSON instead of a
        /// partial view, after AddCommand runs.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult WriteFilterEWFModule(WriteFilterEWFCommand command)
        {
            AddCommand(command, true, false);
            return this.Json(command.Model);
        }
        #endregion EWF


        /// <summary>
        /// Renders its default partial view with no model and no ViewData.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult PurgeModule()
        {
            return PartialView();
        }

        #endregion action routes

        #region IControllerCommand

        /// <summary>
        /// Has an empty body, so a command response reaching this controller through
        /// IControllerCommand causes no action here.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right")]
        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commmandReponse)
        {
        }


        /// <summary>
        /// Maps a command to the route of the page that edits it. Any command GUID or action not
        /// listed leaves the result as an empty string.
        /// </summary>
        [NonAction]
        public string GetView(ICommand command)
        {
            string view = string.Empty;

            // Guid.ToString produces lowercase hex, so after ToUpper a match depends on the GUID
            // constants being written in uppercase.
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case WriteFilterEWFCommand.GUID:
                    view = "/WriteFilter/WriteFilterEWFModule";
                    break;

                case WriteFilterFBWFCommand.GUID:
                    // FBWF add and remove exclusion actions go back to the main FBWF page, while
                    // the Exclusions action goes to the exclusion list page.
                    switch (((WriteFilterFBWFCommand)command).Model.ActionExtended)
                    {
                        case WriteFilterFBWFActions.AddExclusions:
                        case WriteFilterFBWFActions.RemoveExclusions:
                            view = "/WriteFilter/WriteFilterFBWFModule";
                            break;
                        case WriteFilterFBWFActions.Exclusions:
                            view = "/WriteFilter/WriteFilterFBWFExclusionListModule";
                            break;
                        case WriteFilterFBWFActions.Alert:
                            view = "/WriteFilter/FBWFMemoryAlertModule";
                            break;
                        case WriteFilterFBWFActions.ChangeCacheFilesSize:
                            view = "/WriteFilter/WriteFilterFBWFCacheSizeModule";
                            break;
                        default: break;
                    }
                    break;

                case WriteFilterUWFCommand.GUID:
                    // UWF exclusion path changes go to the exclusion list page, unlike FBWF where
                    // add and remove return to the main page; SetFilterState and ResetAndActivate
                    // share the main UWF page.
                    switch (((WriteFilterUWFCommand)command).Model.ActionExtended)
                    {
                        case WriteFilterUWFActions.SetFilterState:
                        case WriteFilterUWFActions.ResetAndActivate:
                            view = "/WriteFilter/WriteFilterUWFModule";
                            break;
                        case WriteFilterUWFActions.AddExclusionPath:
                        case WriteFilterUWFActions.RemoveExclusionPath:
                            view = "/WriteFilter/WriteFilterUWFExclusionListModule";
                            break;
                        case WriteFilterUWFActions.Alert:
                            view = "/WriteFilter/UWFMemoryAlertModule";
                            break;
                        case WriteFilterUWFActions.ChangeCacheFilesSize:
                            view = "/WriteFilter/WriteFilterUWFCacheSizeModule";
                            break;
                        case WriteFilterUWFActions.SetOverlayType:
                            view = "/WriteFilter/WriteFilterUWFSetOverlayTypeModule";
                            break;
                        default: break;
                    }
                    break;
                default:
                    break;
            }
            return view;
        }

        #endregion IControllerCommand

        /// <summary>
        /// Flat JSON shape for UWF performance data. Exclusion lists are either taken sorted from
        /// the plain lists or derived from the current and next session sets.
        /// </summary>
        [Serializable]
        public class WriteFilterUwfJsonModel
        {
            #region constructor

            public WriteFilterUwfJsonModel(WriteFilterUWFModel model)
            {
                // A null model leaves every property at its default: false, 0 or null lists.
                if (model != null)
                {
                    CurrentState = model.CurrentState;
                    NextState = model.NextState;
                    // The plain ExclusionList wins when present; the session-based branch runs
                    // only when it is null and both session lists exist, otherwise the file
                    // exclusion lists stay null.
                    if (model.ExclusionList != null)
                    {
                        FileExclusions = model.ExclusionList.OrderBy(x => x).ToList();
                    }
                    else if (model.FileExclusions != null && model.FileExclusions.CurrentSession != null && model.FileExclusions.NextSession != null)
                    {
                        // The union also drops duplicates. For example, current {B, A} and next
                        // {B, C} give FileExclusions [A, B, C], ToRemove [A] and ToAdd [C]; only
                        // the combined list is sorted.
                        FileExclusions = model.FileExclusions.CurrentSession.Union(model.FileExclusions.NextSession).OrderBy(x => x).ToList();
                        FileExclusionsToRemove = model.FileExclusions.CurrentSession.Except(model.FileExclusions.NextSession).ToList();
                        FileExclusionsToAdd = model.FileExclusions.NextSession.Except(model.FileExclusions.CurrentSession).ToList();
                    }
                    if (model.ExclusionListReg != null)
                    {
                        RegistryExclusions = model.ExclusionListReg.OrderBy(x => x).ToList();
                    }
                    else if (model.RegistryExclusions != null && model.RegistryExclusions.CurrentSession != null && model.RegistryExclusions.NextSession != null)
                    {
                        // Same derivation for registry exclusions; with current {K1} and next {K1,
                        // K2}, ToRemove is empty and ToAdd is [K2].
                        RegistryExclusions = model.RegistryExclusions.CurrentSession.Union(model.RegistryExclusions.NextSession).OrderBy(x => x).ToList();
                        RegistryExclusionsToRemove = model.RegistryExclusions.CurrentSession.Except(model.RegistryExclusions.NextSession).ToList();
                        RegistryExclusionsToAdd = model.RegistryExclusions.NextSession.Except(model.RegistryExclusions.CurrentSession).ToList();
                    }

                    CacheFileList = model.CacheFileList;
                    CacheSize = model.CacheSize;
                    CacheSizeTotal = model.CacheSizeTotal;
                    LowMemoryWarning = model.LowMemoryWarning;
                    LowMemoryCritical = model.LowMemoryCritical;
                    TimeBeforeReboot = model.TimeBeforeReboot;
                    HormEnabled = model.HormEnabled;
                    // RamType is a flag that is true only when OverlayType equals
                    // UwfOverlayType.Ram.
                    RamType = model.OverlayType == UwfOverlayType.Ram;

                }
            }
            #endregion constructor
            #region attribute
            public bool CurrentState { get; set; }
            public bool NextState { get; set; }
            public List<string> FileExclusionsToRemove{ get; set; }
            public List<string> FileExclusionsToAdd { get; set; }
            public List<string> FileExclusions { get; set; }
            public List<string> RegistryExclusionsToRemove { get; set; }
            public List<string> RegistryExclusionsToAdd { get; set; }
            public List<string> RegistryExclusions { get; set; }
            public List<string> CacheFileList { get; set; }
            public long CacheSize { get; set; }
            public long CacheSizeTotal { get; set; }
            public int LowMemoryWarning { get; set; }
            public int LowMemoryCritical { get; set; }
            public int TimeBeforeReboot { get; set; }
            public bool HormEnabled { get; set; }
            public bool RamType { get; set; }
            #endregion attribute
        }

        /// <summary>
        /// Flat JSON shape for FBWF performance data; unlike the UWF shape, it has no registry
        /// lists and the session branch depends on the filter states.
        /// </summary>
        [Serializable]
        public class WriteFilterFbwfJsonModel
        {
            #region constructor

            public WriteFilterFbwfJsonModel(WriteFilterFBWFModel model)
            {
                if (model != null)
                {
                    CurrentState = model.CurrentState;
                    NextState = model.NextState;
                    if (model.ExclusionList != null)
                    {
                        FileExclusions = model.ExclusionList.OrderBy(x => x).ToList();
                    }
                    else if (model.FileExclusions != null && model.CurrentState && model.FileExclusions.CurrentSession != null)
                    {
                        FileExclusions = model.FileExclusions.CurrentSession.OrderBy(x => x).ToList();
                        // Add and remove lists are computed only when NextState is also true; for
                        // example, current {A, B} with NextState false gives FileExclusions [A, B]
                        // and leaves both change lists null.
                        if (model.NextState && model.FileExclusions.NextSession != null)
                        {
                            FileExclusions = FileExclusions.Union(model.FileExclusions.NextSession).OrderBy(x => x).ToList();
                            FileExclusionsToRemove = model.FileExclusions.CurrentSession.Except(model.FileExclusions.NextSession).ToList();
                            FileExclusionsToAdd = model.FileExclusions.NextSession.Except(model.FileExclusions.CurrentSession).ToList();
                        }
                    }
                    CacheFileList = model.CacheFileList;
                    CacheSize = model.CacheSize;
                    CacheSizeTotal = model.CacheSizeTotal;
                    LowMemoryWarning = model.LowMemoryWarning;
                    LowMemoryCritical = model.LowMemoryCritical;
                    TimeBeforeReboot = model.TimeBeforeReboot;

                }
            }
            #endregion
            #region attribute
            public bool CurrentState { get; set; }
            public bool NextState { get; set; }
            public List<string> FileExclusionsToRemove { get; set; }
            public List<string> FileExclusionsToAdd { get; set; }
            public List<string> FileExclusions { get; set; }
            public List<string> CacheFileList { get; set; }
            public long CacheSize { get; set; }
            public long CacheSizeTotal { get; set; }
            public int LowMemoryWarning { get; set; }
            public int LowMemoryCritical { get; set; }
            public int TimeBeforeReboot { get; set; }
            #endregion
        }
    }
}

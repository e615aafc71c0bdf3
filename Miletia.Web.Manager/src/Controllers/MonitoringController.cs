/*
 * Serves the monitoring screens of the web manager as MVC actions: partial views, JSON grids and
 * counters for monitoring incidents and alerts, editing of online/offline rules, acknowledging and
 * closing incidents, and quick CSV-style exports. Every action works through DAOs that
 * `daoFactory` creates on the request's shared `base.Transaction`. Read-only grid actions set
 * `DefaultReadOnly` first. Write actions change entities on that transaction. Some of them
 * register work that runs once the transaction commits: interceptor actions, and the
 * `RefreshMonitoringAlertCounter` handler on `TransactionCommitted`. Private helpers build the
 * on/off rule list, count devices through the manual group tree, and translate mail-group flags to
 * and from the stored `"1"`..`"5"` ids.
 */
using NHibernate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Conformity;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Grids;
using Miletia.Dao.Models.Monitoring;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.UISettings;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity;
using Miletia.Manager.Engine.Interceptors;
using Miletia.Manager.PluginsEngine;
using Miletia.MonitoringEngine;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Query;

namespace Miletia.Web.Manager.Controllers
{
	/// <summary>
	/// Controller for monitoring pages; it also implements `IControllerCommand`, whose `GetView`
	/// always returns the monitoring-rules library view.
	/// </summary>
	[Guid("5471045E-4951-45D6-9037-75420DC523E5")]
	public class MonitoringController : WebController, IControllerCommand
	{
		/// <summary>
		/// One row of the alerts grid returned by `GetMonitoringAlerts`. Both dates are converted
		/// to local time before serialization, and `Unit` carries the numeric value of the rule's
		/// frequency unit enum.
		/// </summary>
		public class JsonMonitoringAlertModel
		{
			public int Id { get; set; }

			public DateTime DateAlert { get; set; }

			public string Name { get; set; }

			public bool Ack { get; set; }

			public string Device { get; set; }

			public string TypeAlert { get; set; }

			public string AlertLevel { get; set; }

			public string Task { get; set; }

			public string Frequency { get; set; }

			public int Unit { get; set; }

			public string IpAddress { get; set; }

			public DateTime LocalDateAlert { get; set; }
		}

		/// <summary>
		/// One row of the alert details returned by `GetAlertListConditions`, describing a
		/// condition trigger and the result it produced for that alert; `Result` is the result
		/// converted to a string.
		/// </summary>
		public class JsonMonitoringAlertDetailsModel
		{
			public int Id { get; set; }

			public string Trigger { get; set; }

			public string Invert { get; set; }

			public string Parameters { get; set; }

			public string Operator { get; set; }

			public string Value { get; set; }

			public object Result { get; set; }

			public int ScriptId { get; set; }

			public string ScriptName { get; set; }

			public int NbOfCheckingTrigger { get; set; }
		}

		/// <summary>
		/// Counts of incidents not yet acknowledged, split by alert level; all three stay 0 when
		/// nothing matches.
		/// </summary>
		public class JsonMonitoringCounterAlertsModel
		{
			public int HighAlerts { get; set; }

			public int NormalAlerts { get; set; }

			public int LowAlerts { get; set; }
		}

		public MonitoringController()
			: base(null)
		{
		}

		/// <summary>
		/// Returns the monitoring panel partial view without a model; output caching is disabled so
		/// each request reaches the server.
		/// </summary>
		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public ActionResult PanelMonitoring()
		{
			return PartialView();
		}

		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public ActionResult IncidentManagement()
		{
			return PartialView();
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public ActionResult OnOffRules()
		{
			// Only the rules that `GetAll` returns for the logged user are listed;
			// `PrepareOnOffRuleList` adds device counts and sorts them.
			IList<OnlineOfflineRulePoco> rules = daoFactory.CreateDaoOnlineOfflineRule(base.Transaction).GetAll(base.LoggedUser);
			return PartialView("OnOffRules", PrepareOnOffRuleList(rules));
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public ActionResult ListOnOffIncidents(int ruleId)
		{
			// Incidents are sorted by `Status` descending, then by most recent `StartDate`, before
			// each is turned into a view model by the on/off engine.
			IList<IncidentOnOffPoco> incidents = daoFactory.CreateDaoOnlineOfflineIncident(base.Transaction).GetAllByRule(ruleId)
				.OrderByDescending((IncidentOnOffPoco i) => i.Status)
				.ThenByDescending((IncidentOnOffPoco i) => i.StartDate)
				.ToList();
			List<OnOffIncidentItemViewModel> list = incidents.Select((IncidentOnOffPoco incident) => OnlineOfflineMonitoringEngine.Instance.BuildOnOffIncidentItemViewModel(incident, base.Transaction)).ToList();
			return PartialView("OnOffIncidentList", list);
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage")]
		public ActionResult CreateEditOnOffRule(int groupId = -1)
		{
			// Defaults for a new rule: enabled, alert delay 5, and the requested group (-1 when no
			// group is given). They are returned unchanged when the group has no rule yet.
			CreateEditOnOffRuleViewModel createEditOnOffRuleViewModel = new CreateEditOnOffRuleViewModel();
			createEditOnOffRuleViewModel.Enabled = true;
			createEditOnOffRuleViewModel.AlertDelay = 5;
			createEditOnOffRuleViewModel.GroupId = groupId;
			OnlineOfflineRulePoco existingRule = daoFactory.CreateDaoOnlineOfflineRule(base.Transaction).GetByGroupId(groupId);
			if (existingRule == null)
			{
				return PartialView("OnOffRuleCreateEdit", createEditOnOffRuleViewModel);
			}
			createEditOnOffRuleViewModel.Id = existingRule.Id;
			createEditOnOffRuleViewModel.Enabled = existingRule.Enabled;
			createEditOnOffRuleViewModel.GroupId = existingRule.GroupId;
			createEditOnOffRuleViewModel.AlertDelay = existingRule.AlertDelay;
			// Copies the stored periods into the simplified shape the form posts back, so a round
			// trip through the view keeps the same day/time pairs.
			List<SimplifiedPeriod> periods = new List<SimplifiedPeriod>();
			foreach (OnlineOfflinePeriodPoco period in existingRule.Periods)
			{
				periods.Add(new SimplifiedPeriod
				{
					StartDay = period.StartDay,
					StartTime = period.StartTime,
					EndDay = period.EndDay,
					EndTime = period.EndTime
				});
			}
			createEditOnOffRuleViewModel.Periods = periods.ToArray();
			// Stored mail groups are a collection of ids `"1"`..`"5"`; each checkbox is ticked
			// when its id is present. For example, `["2","5"]` ticks groups 2 and 5 only.
			if (existingRule.OpenMailGroupsId != null)
			{
				createEditOnOffRuleViewModel.OnOpeningGroupMail1 = existingRule.OpenMailGroupsId.Contains("1");
				createEditOnOffRuleViewModel.OnOpeningGroupMail2 = existingRule.OpenMailGroupsId.Contains("2");
				createEditOnOffRuleViewModel.OnOpeningGroupMail3 = existingRule.OpenMailGroupsId.Contains("3");
				createEditOnOffRuleViewModel.OnOpeningGroupMail4 = existingRule.OpenMailGroupsId.Contains("4");
				createEditOnOffRuleViewModel.OnOpeningGroupMail5 = existingRule.OpenMailGroupsId.Contains("5");
			}
			if (existingRule.CloseMailGroupsId != null)
			{
				createEditOnOffRuleViewModel.OnClosingGroupMail1 = existingRule.CloseMailGroupsId.Contains("1");
				createEditOnOffRuleViewModel.OnClosingGroupMail2 = existingRule.CloseMailGroupsId.Contains("2");
				createEditOnOffRuleViewModel.OnClosingGroupMail3 = existingRule.CloseMailGroupsId.Contains("3");
				createEditOnOffRuleViewModel.OnClosingGroupMail4 = existingRule.CloseMailGroupsId.Contains("4");
				createEditOnOffRuleViewModel.OnClosingGroupMail5 = existingRule.CloseMailGroupsId.Contains("5");
			}
			return PartialView("OnOffRuleCreateEdit", createEditOnOffRuleViewModel);
		}

		[ValidateAntiForgeryToken]
		[Authorize(Roles = "monitoring_right_manage")]
		[HttpPost]
		public void CreateEditOnOffRule(CreateEditOnOffRuleViewModel rule)
		{
			// The rule is found by group, so each group holds at most one rule through this
			// action; with no rule for the group a new entity is created.
			DaoOnlineOfflineRule daoRule = daoFactory.CreateDaoOnlineOfflineRule(base.Transaction);
			OnlineOfflineRulePoco onlineOfflineRulePoco = daoRule.GetByGroupId(rule.GroupId) ?? new OnlineOfflineRulePoco();
			onlineOfflineRulePoco.Id = rule.Id;
			onlineOfflineRulePoco.Enabled = rule.Enabled;
			onlineOfflineRulePoco.GroupId = rule.GroupId;
			onlineOfflineRulePoco.AlertDelay = rule.AlertDelay;
			// Ticked checkboxes become the stored id list. An empty list (no box ticked) makes the
			// matching `MailOnOpening`/`MailOnClosing` flag false.
			onlineOfflineRulePoco.OpenMailGroupsId = PrepareMailGroupsForDB(rule.OnOpeningGroupMail1, rule.OnOpeningGroupMail2, rule.OnOpeningGroupMail3, rule.OnOpeningGroupMail4, rule.OnOpeningGroupMail5);
			onlineOfflineRulePoco.CloseMailGroupsId = PrepareMailGroupsForDB(rule.OnClosingGroupMail1, rule.OnClosingGroupMail2, rule.OnClosingGroupMail3, rule.OnClosingGroupMail4, rule.OnClosingGroupMail5);
			onlineOfflineRulePoco.MailOnOpening = (onlineOfflineRulePoco.OpenMailGroupsId != null && onlineOfflineRulePoco.OpenMailGroupsId.Any());
			onlineOfflineRulePoco.MailOnClosing = (onlineOfflineRulePoco.CloseMailGroupsId != null && onlineOfflineRulePoco.CloseMailGroupsId.Any());
			// Periods are replaced rather than merged. Clearing first removes periods the user
			// deleted; a null `Periods` leaves the rule with none.
			onlineOfflineRulePoco.Periods.Clear();
			if (rule.Periods != null)
			{
				SimplifiedPeriod[] periods = rule.Periods;
				foreach (SimplifiedPeriod simplifiedPeriod in periods)
				{
					onlineOfflineRulePoco.Periods.Add(new OnlineOfflinePeriodPoco
					{
						StartDay = simplifiedPeriod.StartDay,
						StartTime = simplifiedPeriod.StartTime,
						EndDay = simplifiedPeriod.EndDay,
						EndTime = simplifiedPeriod.EndTime
					});
				}
			}
			daoRule.SaveOrUpdate(onlineOfflineRulePoco);
			// Runs after `SaveOrUpdate`, so the engine is told about the rule id and enabled state
			// as saved.
			OnlineOfflineMonitoringEngine.Instance.ProcessRuleChange(onlineOfflineRulePoco.Id, onlineOfflineRulePoco.Enabled);
		}

		[ValidateAntiForgeryToken]
		[Authorize(Roles = "monitoring_right_manage")]
		[HttpPost]
		public void DeleteOnOffRule(int ruleId)
		{
			DaoOnlineOfflineRule daoOnlineOfflineRule = daoFactory.CreateDaoOnlineOfflineRule(base.Transaction);
			OnlineOfflineRulePoco onlineOfflineRulePoco = daoOnlineOfflineRule.Get(ruleId);
			// Commits explicitly so a failed delete is detected here. On failure the group name is
			// looked up to build the localized error.
			bool deleted = daoOnlineOfflineRule.Delete(onlineOfflineRulePoco);
			bool committed = base.Transaction.Commit();
			if (!deleted || !committed)
			{
				string groupName = daoFactory.CreateDaoGroup(base.Transaction).Get(onlineOfflineRulePoco.GroupId).Name;
				throw new LocalizedException("TaskTemplatesLibrary_Error_CategoryDeletion", groupName);
			}
		}

		[ValidateAntiForgeryToken]
		[Authorize(Roles = "monitoring_right_manage")]
		[HttpPost]
		public void EditMonitoringRules(int ruleId = 0)
		{
		}

		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult GetMonitoringAlerts(int page, int rows, string sidx, string sord, string filters, int incidentId)
		{
			// Read-only request: nothing in it writes, and the flag tells the transaction so.
			base.Transaction.DefaultReadOnly = true;
			IncidentManagementPoco incidentManagementPoco = daoFactory.CreateDaoIncidentManagement(base.Transaction).Get(incidentId);
			if (incidentManagementPoco == null)
			{
				// An unknown incident id is reported as `ObjectNotFoundException` instead of
				// returning an empty grid.
				throw new ObjectNotFoundException(incidentId, typeof(IncidentManagementPoco));
			}
			GridFilters filter = GetGridFilters(filters);
			// `Offset` and `Size` are null, so every alert matching the incident and filter is
			// returned; `rowsNumber` receives the total count.
			GridParameters param = new GridParameters
			{
				Offset = null,
				Size = null,
				SortProperty = sidx,
				SortOrder = sord,
				Filters = new GridFilters[1]
				{
					filter
				}
			};
			IList<MonitoringAlertPoco> all = daoFactory.CreateDaoMonitoringRuleAlert(base.Transaction).GetAll(incidentManagementPoco, base.LoggedUser, param, out int rowsNumber);
			List<JsonMonitoringAlertModel> alerts = new List<JsonMonitoringAlertModel>();
			foreach (MonitoringAlertPoco item in all)
			{
				JsonMonitoringAlertModel alertModel = new JsonMonitoringAlertModel
				{
					Id = item.Id,
					Name = item.MonitoringRule.Name,
					Ack = item.Ack,
					DateAlert = item.DateAlert.ToLocalTime(),
					LocalDateAlert = item.LocalDateAlert.ToLocalTime(),
					Device = item.Agent.MachineName,
					IpAddress = item.Agent.IpAddress,
					TypeAlert = item.MonitoringRule.TypeAlert.StoredName(),
					Task = ((item.MonitoringRule.Template != null) ? item.MonitoringRule.Template.Name : string.Empty),
					AlertLevel = item.MonitoringRule.AlertLevel.StoredName(),
					Frequency = item.MonitoringRule.FrequencyValue.ToString(),
					Unit = (int)item.MonitoringRule.FrequencyUnit
				};
				alerts.Add(alertModel);
			}
			int totalPages;
			// Page count for the grid: 0 when `rows` is not positive, 1 when there are no records,
			// otherwise the ceiling of records over rows. Example: 45 records with 20 rows gives
			// ceil(2.25) = 3.
			if (rows <= 0)
			{
				totalPages = 0;
			}
			else
			{
				totalPages = ((rowsNumber != 0) ? ((int)Math.Ceiling((float)rowsNumber / rows)) : 1);
			}
			JsonGrid data = new JsonGrid
			{
				page = page.ToString(CultureInfo.InvariantCulture),
				records = rowsNumber.ToString(CultureInfo.InvariantCulture),
				total = totalPages,
				rows = alerts
			};
			return Json(data, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public JsonResult GetMonitoringIncidents(int page, int rows, string sidx, string sord, string filters, int? agentId = null)
		{
			base.Transaction.DefaultReadOnly = true;
			GridFilters filter = GetGridFilters(filters);
			// Pages are 1-based, so the offset skips the earlier pages. Example: page 3 with 20
			// rows gives offset 40 and size 20.
			GridParameters param = new GridParameters
			{
				Offset = rows * (page - 1),
				Size = rows,
				SortProperty = sidx,
				SortOrder = sord,
				Filters = new GridFilters[1]
				{
					filter
				}
			};
			// The requested page size is saved as the user's monitoring paging preference.
			ManagerUtils.UpdateUserUISettings(base.LoggedUser, UserPagingConfiguration.monitoring, rows);
			DaoIncidentManagement daoIncidentManagement = daoFactory.CreateDaoIncidentManagement(base.Transaction);
			// With no `agentId` the agent filter stays `Guid.Empty`. When the id matches no agent,
			// `?.` yields null and null is passed on.
			Guid? guid = new Guid?(Guid.Empty);
			if (agentId.HasValue)
			{
				guid = daoFactory.CreateDaoAgent(base.Transaction).Get(agentId.Value)?.AgentIdentifier;
			}
			IList<IncidentManagementModel> all = daoIncidentManagement.GetAll(base.LoggedUser, param, null, guid, base.ExcludeAndroidAgents, out int rowsNumber);
			int totalPages;
			if (rows <= 0)
			{
				totalPages = 0;
			}
			else
			{
				// Same page count rule as the alerts grid: 0 for non-positive `rows`, 1 when
				// empty, otherwise ceil(records / rows).
				totalPages = ((rowsNumber != 0) ? ((int)Math.Ceiling((float)rowsNumber / rows)) : 1);
			}
			JsonGrid data = new JsonGrid
			{
				page = page.ToString(CultureInfo.InvariantCulture),
				records = rowsNumber.ToString(CultureInfo.InvariantCulture),
				total = totalPages,
				rows = all
			};
			return Json(data, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpPost]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[ValidateAntiForgeryToken]
		public void SaveComment(int incidentId, string comment)
		{
			DaoIncidentManagement daoIncidentManagement = daoFactory.CreateDaoIncidentManagement(base.Transaction);
			IncidentManagementPoco incidentManagementPoco = daoIncidentManagement.Get(incidentId);
			if (incidentManagementPoco == null)
			{
				throw new ObjectNotFoundException(incidentId, typeof(IncidentManagementPoco));
			}
			// The comment replaces any previous one; it is not appended.
			incidentManagementPoco.Comment = comment;
			daoIncidentManagement.Update(incidentManagementPoco);
		}

		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public JsonResult GetRuleModelForIncidentDetails(int incidentId)
		{
			IncidentManagementPoco incidentManagementPoco = daoFactory.CreateDaoIncidentManagement(base.Transaction).Get(incidentId);
			if (incidentManagementPoco == null)
			{
				throw new ObjectNotFoundException(incidentId, typeof(IncidentManagementPoco));
			}
			// An incident without a monitoring rule serializes as JSON null. Otherwise the rule
			// model is built with the request's `UserLanguages`.
			MonitoringRulesModel data = (incidentManagementPoco.MonitoringRule != null) ? UtilsMonitoringAdvanced.CreateMonitoringRuleModelFromRule(incidentManagementPoco.MonitoringRule, System.Web.HttpContext.Current.Request.UserLanguages) : null;
			return Json(data, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Marks the incident and each alert of the same rule and agent between the incident's
		/// start and end dates as acknowledged. The alerts are updated one by one, then the
		/// incident itself.
		/// </summary>
		private static void AckIncidentAndAlerts(DaoIncidentManagement daoIncidentManagement, DaoMonitoringRuleAlert daoMonitoringRuleAlert, IncidentManagementPoco incident)
		{
			incident.Ack = true;
			foreach (MonitoringAlertPoco alertForRuleAndAgentAndDate in daoMonitoringRuleAlert.GetAlertForRuleAndAgentAndDate(incident.MonitoringRule, incident.Agent, incident.StartDate, incident.EndDate))
			{
				alertForRuleAndAgentAndDate.Ack = true;
				daoMonitoringRuleAlert.Update(alertForRuleAndAgentAndDate);
			}
			daoIncidentManagement.Update(incident);
		}

		[ValidateAntiForgeryToken]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpPost]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public ActionResult AckAllIncidentsAndAlerts(string filters)
		{
			DaoIncidentManagement daoIncidentManagement = daoFactory.CreateDaoIncidentManagement(base.Transaction);
			DaoMonitoringRuleAlert daoMonitoringRuleAlert = daoFactory.CreateDaoMonitoringRuleAlert(base.Transaction);
			// A default `RequestLimit` is passed with the filter. The closed, unacknowledged
			// incidents are then picked in memory from what `GetAll` returns.
			RequestLimit param = new RequestLimit();
			JsonFilter filter = JsonFilter.GetJsonFilter(filters);
			IncidentManagementPoco[] closedIncidents = (from x in daoIncidentManagement.GetAll(param, out int _, null, null, filter)
				where !x.Ack && x.Status == IncidentManagementStatus.Closed
				select x).ToArray();
			// Open incidents are left untouched even if they match the filter; only closed ones
			// can be acknowledged here.
			foreach (IncidentManagementPoco incident in closedIncidents)
			{
				AckIncidentAndAlerts(daoIncidentManagement, daoMonitoringRuleAlert, incident);
			}
			// The alert counter refresh is attached to `TransactionCommitted`, so it runs after
			// the acknowledgements are saved and sees the new state.
			base.Transaction.TransactionCommitted += _asyncEngine.RefreshMonitoringAlertCounter;
			return new HttpStatusCodeResult((int)HttpStatusCode.OK);
		}

		[ValidateAntiForgeryToken]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpPost]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public ActionResult AckIncidentAndAlerts(int incidentId)
		{
			DaoIncidentManagement daoIncidentManagement = daoFactory.CreateDaoIncidentManagement(base.Transaction);
			DaoMonitoringRuleAlert daoMonitoringRuleAlert = daoFactory.CreateDaoMonitoringRuleAlert(base.Transaction);
			IncidentManagementPoco incidentManagementPoco = daoIncidentManagement.Get(incidentId);
			// Checks run in order: 404 for an unknown id, then 409 if already acknowledged, then
			// 409 if still open. An incident that is both acknowledged and open reports the first
			// conflict.
			if (incidentManagementPoco == null)
			{
				return new HttpStatusCodeResult((int)HttpStatusCode.NotFound);
			}
			if (incidentManagementPoco.Ack)
			{
				return new HttpStatusCodeResult((int)HttpStatusCode.Conflict, "Incident is already acknowledged");
			}
			if (incidentManagementPoco.Status != IncidentManagementStatus.Closed)
			{
				return new HttpStatusCodeResult((int)HttpStatusCode.Conflict, "Incident is not closed");
			}
			AckIncidentAndAlerts(daoIncidentManagement, daoMonitoringRuleAlert, incidentManagementPoco);
			base.Transaction.TransactionCommitted += _asyncEngine.RefreshMonitoringAlertCounter;
			return new HttpStatusCodeResult((int)HttpStatusCode.OK);
		}

		[ValidateAntiForgeryToken]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpPost]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public void CloseIncident(int incidentId)
		{
			// The transaction is begun with an interceptor so that the two interceptor actions
			// below can be registered on it.
			base.Transaction.Begin(needInterceptor: true);
			DaoIncidentManagement daoIncidentManagement = daoFactory.CreateDaoIncidentManagement(base.Transaction);
			DaoMonitoringRuleAlert daoMonitoringRuleAlert = daoFactory.CreateDaoMonitoringRuleAlert(base.Transaction);
			IncidentManagementPoco incidentManagementPoco = daoIncidentManagement.Get(incidentId);
			// Closing an already closed incident does nothing, so repeated calls do not refire the
			// triggers or change `EndDate` and `ClosedBy`.
			if (incidentManagementPoco.Status != IncidentManagementStatus.Closed)
			{
				incidentManagementPoco.Status = IncidentManagementStatus.Closed;
				incidentManagementPoco.EndDate = DateTime.UtcNow;
				// The closer is recorded by full name, falling back to the login when the full
				// name is blank.
				incidentManagementPoco.ClosedBy = (string.IsNullOrWhiteSpace(base.LoggedUser.Fullname) ? base.LoggedUser.Login : base.LoggedUser.Fullname);
				// Loads the rule's triggers, granted groups, template and the agent now, so that
				// the clone placed in the trigger data carries them.
				NHibernateUtil.Initialize(incidentManagementPoco.MonitoringRule.ConditionTriggers);
				NHibernateUtil.Initialize(incidentManagementPoco.MonitoringRule.GroupsGranted);
				NHibernateUtil.Initialize(incidentManagementPoco.MonitoringRule.Template);
				NHibernateUtil.Initialize(incidentManagementPoco.Agent);
				// `EndDate` was just set to the current time, so the first `Duration` branch
				// applies. Both dates go through `ToLocalTime` before subtracting. `AlertsCount`
				// covers the alerts between start and the new end date.
				IncidentClosedTriggerData incidentClosedTriggerData = new IncidentClosedTriggerData
				{
					Incident = incidentManagementPoco.Clone(),
					AlertsCount = daoMonitoringRuleAlert.CountAlertForRuleAndAgentAndDate(incidentManagementPoco.MonitoringRule, incidentManagementPoco.Agent, incidentManagementPoco.StartDate, incidentManagementPoco.EndDate),
					Duration = ((incidentManagementPoco.EndDate != DateTime.MinValue) ? incidentManagementPoco.EndDate.ToLocalTime().Subtract(incidentManagementPoco.StartDate.ToLocalTime()) : DateTime.Now.Subtract(incidentManagementPoco.StartDate.ToLocalTime()))
				};
				// Registers the `IncidentClosed` scenario trigger and a compliance refresh of the
				// `Incidents` property for this incident's agent.
				base.Transaction.Interceptor.AddInterceptorAction(new TriggeredScenarioInterceptorAction("IncidentClosed", incidentClosedTriggerData));
				base.Transaction.Interceptor.AddInterceptorAction(new CompliancePropertiesInterceptorAction("IncidentClosed", new int[1]
				{
					incidentManagementPoco.Agent.Id
				}, new ConformityPropertyType[1]
				{
					ConformityPropertyType.Incidents
				}));
				base.Transaction.TransactionCommitted += _asyncEngine.RefreshMonitoringAlertCounter;
			}
		}

		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult GetCounterIncidentManagementNonAck()
		{
			// Counts are returned per alert level for what the logged user can see;
			// `SingleOrDefault` expects at most one entry per level.
			IList<AlertLevelCounter> list = daoFactory.CreateDaoIncidentManagement(base.Transaction).CountIncidentsNotAcked(base.LoggedUser);
			JsonMonitoringCounterAlertsModel data = new JsonMonitoringCounterAlertsModel
			{
				HighAlerts = (list.SingleOrDefault((AlertLevelCounter x) => x.AlertLevel == MonitorRuleAlertLevel.Highest)?.Count ?? 0),
				NormalAlerts = (list.SingleOrDefault((AlertLevelCounter x) => x.AlertLevel == MonitorRuleAlertLevel.Normal)?.Count ?? 0),
				LowAlerts = (list.SingleOrDefault((AlertLevelCounter x) => x.AlertLevel == MonitorRuleAlertLevel.Lowest)?.Count ?? 0)
			};
			return Json(data, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "AP_right_manage")]
		public JsonResult GetGroupsGrantedFromRuleId(int ruleId)
		{
			// Returns only the ids of the groups granted on the rule, as a JSON array.
			IEnumerable<int> data = from x in daoFactory.CreateDaoMonitoringRule(base.Transaction).Get(ruleId).GroupsGranted
				select x.Id;
			return Json(data, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		public JsonResult GetConditionTriggerFromId(int id)
		{
			// The trigger entity is serialized as it is loaded, with no mapping to a view model.
			ConditionTriggerPoco data = daoFactory.CreateDaoConditionTrigger(base.Transaction).Get(id);
			return Json(data, JsonRequestBehavior.AllowGet);
		}

		[AcceptVerbs(HttpVerbs.Get)]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult GetCounterIncidentManagementNonAckForAgent(Guid agentIdentifier)
		{
			JsonMonitoringCounterAlertsModel jsonMonitoringCounterAlertsModel = new JsonMonitoringCounterAlertsModel();
			// An unknown agent identifier yields the zero counts of a fresh model instead of an
			// error.
			AgentPoco agentPoco = daoFactory.CreateDaoAgent(base.Transaction).Get(agentIdentifier);
			if (agentPoco == null)
			{
				return Json(jsonMonitoringCounterAlertsModel, JsonRequestBehavior.AllowGet);
			}
			// Same per-level mapping as `GetCounterIncidentManagementNonAck`, but counted for one
			// agent instead of the logged user.
			IList<AlertLevelCounter> list = daoFactory.CreateDaoIncidentManagement(base.Transaction).CountIncidentsNotAcked(agentPoco);
			jsonMonitoringCounterAlertsModel = new JsonMonitoringCounterAlertsModel
			{
				HighAlerts = (list.SingleOrDefault((AlertLevelCounter x) => x.AlertLevel == MonitorRuleAlertLevel.Highest)?.Count ?? 0),
				NormalAlerts = (list.SingleOrDefault((AlertLevelCounter x) => x.AlertLevel == MonitorRuleAlertLevel.Normal)?.Count ?? 0),
				LowAlerts = (list.SingleOrDefault((AlertLevelCounter x) => x.AlertLevel == MonitorRuleAlertLevel.Lowest)?.Count ?? 0)
			};
			return Json(jsonMonitoringCounterAlertsModel, JsonRequestBehavior.AllowGet);
		}

		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[HttpGet]
		public JsonResult GetAlertListConditions(int alertId)
		{
			DaoMonitoringRuleAlert daoMonitoringRuleAlert = new DaoFactory().CreateDaoMonitoringRuleAlert(base.Transaction);
			DaoFileBase daoFileBase = daoFactory.CreateDaoFileBase(base.Transaction);
			MonitoringAlertPoco monitoringAlertPoco = daoMonitoringRuleAlert.Get(alertId);
			IList<JsonMonitoringAlertDetailsModel> list = new List<JsonMonitoringAlertDetailsModel>();
			// One detail row is produced for each trigger of the alert's rule that has a result
			// stored on this alert. Triggers with no matching result are skipped, so the list can
			// be shorter than the rule's trigger list.
			foreach (ConditionTriggerPoco conditionTrigger in monitoringAlertPoco.MonitoringRule.ConditionTriggers)
			{
				MonitoringAlertResult monitoringAlertResult = (from x in monitoringAlertPoco.AlertResults
					where x.ConditionTrigger == conditionTrigger
					select x.Result).FirstOrDefault();
				if (monitoringAlertResult != null)
				{
					JsonMonitoringAlertDetailsModel item = new JsonMonitoringAlertDetailsModel
					{
						Trigger = conditionTrigger.Property,
						Invert = conditionTrigger.Invert.ToString(),
						Parameters = conditionTrigger.Params,
						Operator = ConditionTrigger.GetStringFromOperator(conditionTrigger.Operator),
						Value = conditionTrigger.Value,
						Result = monitoringAlertResult.ToString(),
						ScriptName = daoFileBase.GetFileNameById(conditionTrigger.ScriptId),
						NbOfCheckingTrigger = conditionTrigger.NbOfCheckingTrigger
					};
					list.Add(item);
				}
			}
			return Json(list, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Adds formatters for the types found in incident exports, so that status and alert level
		/// print as their enum names.
		/// </summary>
		protected override void ExtendsReportingExportFormatter(ReportingExportFormatter reportingFormatter)
		{
			reportingFormatter.AddFormatter(typeof(IncidentManagementStatus), (object o, CultureInfo info) => ((IncidentManagementStatus)o).ToString());
			reportingFormatter.AddFormatter(typeof(MonitorRuleAlertLevel), (object o, CultureInfo info) => ((MonitorRuleAlertLevel)o).ToString());
			// Dates print in local time with the `"G"` pattern of the export culture.
			// `DateTime.MinValue` and non-date values print as an empty string, which leaves the
			// end date blank for incidents that have none.
			reportingFormatter.AddFormatter(typeof(DateTime), delegate(object o, CultureInfo info)
			{
				if (o is DateTime)
				{
					DateTime dateTime = (DateTime)o;
					if (dateTime != DateTime.MinValue)
					{
						return dateTime.ToLocalTime().ToString("G", info);
					}
				}
				return string.Empty;
			});
			// Builds a compact duration. After the first non-zero part, every smaller part is
			// always shown, with minutes and seconds padded to two digits. Examples: 1 day 2:05:03
			// gives `"1 <days> 2h 05mn 03s"`, 0:05:03 gives `"5mn 03s"`, 0:00:45 gives `"45s"`,
			// and zero gives an empty string.
			reportingFormatter.AddFormatter(typeof(TimeSpan), delegate(object o, CultureInfo info)
			{
				TimeSpan timeSpan = (TimeSpan)o;
				IList<string> list = new List<string>();
				if (timeSpan.Days > 0)
				{
					list.Add(timeSpan.Days + " " + Localization.Instance["Common_Days_Long"]);
				}
				// Hours are forced once days were written, so that 1 day 0:10:00 reads `"1 <days>
				// 0h 10mn 00s"`.
				if (timeSpan.Hours > 0 || list.Count > 0)
				{
					list.Add($"{timeSpan.Hours}h");
				}
				if (timeSpan.Minutes > 0 && list.Count == 0)
				{
					list.Add($"{timeSpan.Minutes}mn");
				}
				else if (list.Count > 0)
				{
					list.Add($"{timeSpan.Minutes:00}mn");
				}
				if (timeSpan.Seconds > 0 && list.Count == 0)
				{
					list.Add($"{timeSpan.Seconds}s");
				}
				else if (list.Count > 0)
				{
					list.Add($"{timeSpan.Seconds:00}s");
				}
				return string.Join(" ", list);
			});
		}

		[NotPluginMenuMethod]
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "reporting_right")]
		public JsonResult MonitoringQuickExport(string format, string sidx, string sord, string filters, string[] propvalues, int groupid = -1)
		{
			base.Transaction.DefaultReadOnly = true;
			GridFilters filter = GetGridFilters(filters);
			// No offset or size, so the export contains every incident that matches the filter and
			// sort, not just the current page.
			GridParameters parameters = new GridParameters
			{
				Offset = null,
				Size = null,
				SortProperty = sidx,
				SortOrder = sord,
				Filters = new GridFilters[1]
				{
					filter
				}
			};
			DaoIncidentManagement daoIncidentManagement = daoFactory.CreateDaoIncidentManagement(base.Transaction);
			string fileName = base.LoggedUser.Login + "_Incidents";
			// Each row holds ten values whose order must match the ten header properties below;
			// status goes through `FormatStatus` and dates through the registered `DateTime`
			// formatter.
			IList<object> rows = (from x in daoIncidentManagement.GetAll(base.LoggedUser, parameters, null, null, base.ExcludeAndroidAgents, out int _)
				select new object[10]
				{
					x.IpAddress,
					x.Hostname,
					x.RuleName,
					x.AlertLevel,
					x.NumberAlerts,
					x.StartDate,
					x.EndDate,
					x.Duration,
					FormatStatus(x),
					x.Ack
				}).ToList<object>();
			List<QueryProperty> list = new List<QueryProperty>
			{
				new QueryProperty(Localization.Instance["QuickReports_Incidents_IpAddress"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_Hostname"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_RuleName"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_AlertLevel"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_NumberAlerts"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_StartDate"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_EndDate"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_Duration"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_Status"], false),
				new QueryProperty(Localization.Instance["QuickReports_Incidents_Acknowledged"], false)
			};
			// Hands rows, headers, format and the `<login>_Incidents` file name to the base
			// export. `format` selects the output type there.
			return FinalizeExport(rows, list, format, fileName, false);
		}

		private string FormatStatus(IncidentManagementModel model)
		{
			// A closed incident with a recorded closer reads as the localized closed message
			// followed by the trimmed name; without a closer it reads as plain "closed". Statuses
			// other than `Closed` and `Open` give an empty string.
			switch (model.Status)
			{
			case IncidentManagementStatus.Closed:
				if (string.IsNullOrWhiteSpace(model.ClosedBy))
				{
					return Localization.Instance["MonitoringIncidentManagement_Closed"];
				}
				return Localization.Instance["MonitoringIncidentManagement_ClosedMessage"] + " " + model.ClosedBy.Trim();
			case IncidentManagementStatus.Open:
				return Localization.Instance["MonitoringIncidentManagement_Open"];
			default:
				return string.Empty;
			}
		}

		[NonAction]
		public void CheckCommand(Miletia.Common.Command.ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
		{
		}

		[NonAction]
		public string GetView(Miletia.Common.Command.ICommand command)
		{
			// Same view for any command passed in.
			return "Library/EditMonitoringRules";
		}

		/// <summary>
		/// Turns the five checkboxes into stored ids in ascending order. Example: groups 1 and 3
		/// ticked give `["1","3"]`; none ticked gives an empty array, not null.
		/// </summary>
		private string[] PrepareMailGroupsForDB(bool group1, bool group2, bool group3, bool group4, bool group5)
		{
			List<string> list = new List<string>();
			if (group1)
			{
				list.Add("1");
			}
			if (group2)
			{
				list.Add("2");
			}
			if (group3)
			{
				list.Add("3");
			}
			if (group4)
			{
				list.Add("4");
			}
			if (group5)
			{
				list.Add("5");
			}
			return list.ToArray();
		}

		private List<OnOffRuleItemViewModel> PrepareOnOffRuleList(IList<OnlineOfflineRulePoco> rules)
		{
			// Group lists are only fetched when there is at least one rule to describe.
			List<OnOffRuleItemViewModel> items = new List<OnOffRuleItemViewModel>();
			DaoGroupManual daoGroupManual = daoFactory.CreateDaoGroupManual(base.Transaction);
			DaoAgent daoAgent = daoFactory.CreateDaoAgent(base.Transaction);
			IList<int> agentGroupIdsWithoutAndroid = new List<int>();
			IList<int> agentGroupIds = new List<int>();
			if (rules.Any())
			{
				// The code counts each entry of these lists as one device in the group whose id it
				// holds: one list excludes Android agents, the other includes them.
				agentGroupIdsWithoutAndroid = daoAgent.GetAllGroups(excludeAndroidAgents: true);
				agentGroupIds = daoAgent.GetAllGroups(excludeAndroidAgents: false);
			}
			foreach (OnlineOfflineRulePoco rule in rules)
			{
				GroupManual groupManual = daoGroupManual.Get(rule.GroupId);
				int monitoredDevices;
				int devicesWithAndroid;
				// Group id -1 stands for all devices. It counts every entry, plus the unassigned
				// devices when the user has access to them or is super admin.
				if (rule.GroupId == -1)
				{
					monitoredDevices = agentGroupIdsWithoutAndroid.Count;
					devicesWithAndroid = agentGroupIds.Count;
					if (base.LoggedUser.HasUnassigned || ManagerCommon.IsSuperAdmin(base.LoggedUser))
					{
						monitoredDevices += daoAgent.CountUnassignedGroup(excludeAndroidAgents: true);
						devicesWithAndroid += daoAgent.CountUnassignedGroup(excludeAndroidAgents: false);
					}
				}
				else
				{
					// Other groups count the devices of the group and of its manual subgroups,
					// through `CountDevicesInGroupManual`.
					monitoredDevices = CountDevicesInGroupManual(agentGroupIdsWithoutAndroid, rule.GroupId);
					devicesWithAndroid = CountDevicesInGroupManual(agentGroupIds, rule.GroupId);
				}
				// A disabled rule shows 0 monitored devices. The excluded count is the difference
				// between the counts with and without Android; for example, 12 devices with
				// Android and 9 without gives 3 excluded.
				items.Add(new OnOffRuleItemViewModel
				{
					Id = rule.Id,
					Enabled = rule.Enabled,
					AlertDelay = rule.AlertDelay,
					MailOnOpening = rule.MailOnOpening,
					MailOnClosing = rule.MailOnClosing,
					OnOpeningGroupMail = GetMailGroupsNames(rule.OpenMailGroupsId),
					OnClosingGroupMail = GetMailGroupsNames(rule.CloseMailGroupsId),
					OpenIncidentsNbr = rule.Incidents.Count((IncidentOnOffPoco i) => i.Status == IncidentOnOffStatus.Open),
					GroupName = ((rule.GroupId == -1) ? Localization.Instance["GroupsController_all_devices"] : groupManual.Name),
					GroupId = rule.GroupId,
					MonitoredDevicesNbr = (rule.Enabled ? monitoredDevices : 0),
					ExcludedAndroidDevicesNbr = (devicesWithAndroid - monitoredDevices)
				});
			}
			// Enabled rules come first, then fewer open incidents, then group name alphabetically.
			return items.OrderByDescending((OnOffRuleItemViewModel r) => r.Enabled)
				.ThenBy((OnOffRuleItemViewModel r) => r.OpenIncidentsNbr)
				.ThenBy((OnOffRuleItemViewModel r) => r.GroupName)
				.ToList();
		}

		/// <summary>
		/// Recursive count: the entries equal to `groupId`, plus the same count for each child that
		/// is a `GroupManual`. Example: 2 devices in the group and children holding 3 and 1 give 6.
		/// </summary>
		private int CountDevicesInGroupManual(IList<int> listGroupAgent, int groupId)
		{
			DaoGroupManual daoGroupManual = daoFactory.CreateDaoGroupManual(base.Transaction);
			int devicesInGroup = listGroupAgent.Count((int a) => a == groupId);
			GroupManual groupManual = daoGroupManual.Get(groupId);
			return devicesInGroup + (from x in groupManual.Childs
				where x is GroupManual
				select x).Sum((Group child) => CountDevicesInGroupManual(listGroupAgent, child.Id));
		}

		/// <summary>
		/// Builds a comma-separated list of mail group display names: the configured name for each
		/// id, or the localized default when that name is empty. A null input gives an empty
		/// string, and ids outside `"1"`..`"5"` are ignored.
		/// </summary>
		private string GetMailGroupsNames(IEnumerable<string> mailGroupsId)
		{
			string names = "";
			if (mailGroupsId == null)
			{
				return names;
			}
			using (IEnumerator<string> enumerator = mailGroupsId.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					switch (enumerator.Current)
					{
					case "1":
						// The separator is only added once a name is already present, so
						// `["1","3"]` gives `"<name1>, <name3>"`.
						names = names + (names.IsEmpty() ? "" : ", ") + (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name)) ? Localization.Instance["Mail_Grouping_Group1"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name));
						break;
					case "2":
						names = names + (names.IsEmpty() ? "" : ", ") + (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name)) ? Localization.Instance["Mail_Grouping_Group2"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name));
						break;
					case "3":
						names = names + (names.IsEmpty() ? "" : ", ") + (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name)) ? Localization.Instance["Mail_Grouping_Group3"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name));
						break;
					case "4":
						names = names + (names.IsEmpty() ? "" : ", ") + (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name)) ? Localization.Instance["Mail_Grouping_Group4"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name));
						break;
					case "5":
						names = names + (names.IsEmpty() ? "" : ", ") + (string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name)) ? Localization.Instance["Mail_Grouping_Group5"] : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name));
						break;
					}
				}
			}
			return names;
		}

		[Authorize(Roles = "AP_right_manage")]
		[HttpPost]
		[ValidateAntiForgeryToken]
		public bool DeleteCustomFieldInMonitoring(int id, int customFieldId)
		{
			// The DAO context wraps the shared transaction for the duration of the cleanup.
			using (DaoContext context = DaoContext.Create(daoFactory, base.Transaction))
			{
				MonitoringRulePoco monitoringRulePoco = context.Create<DaoMonitoringRule>().Get(id);
				if (monitoringRulePoco == null)
				{
					// An unknown rule id returns false without touching any recipe.
					return false;
				}
				DaoRecipe daoRecipe = context.Create<DaoRecipe>();
				// Recipes triggered by incident opening and by incident closing are both cleaned;
				// both passes run even if the first one reports a failed delete.
				IList<RecipePoco> openedRecipes = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, monitoringRulePoco, TriggerType.IncidentOpened, null);
				bool openedRecipesCleaned = DeleteCustomFieldInIncidentRecipes(daoRecipe, openedRecipes, customFieldId);
				IList<RecipePoco> closedRecipes = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, monitoringRulePoco, TriggerType.IncidentClosed, null);
				bool closedRecipesCleaned = DeleteCustomFieldInIncidentRecipes(daoRecipe, closedRecipes, customFieldId);
				// True only when neither pass had a failed recipe delete.
				return openedRecipesCleaned && closedRecipesCleaned;
			}
		}

		private bool DeleteCustomFieldInIncidentRecipes(DaoRecipe daoRecipe, IList<RecipePoco> recipes, int customFieldId)
		{
			// No recipes to clean counts as success.
			if (recipes == null || !recipes.Any())
			{
				return true;
			}
			bool result = true;
			foreach (RecipePoco item in recipes)
			{
				foreach (TrigActSettingsPoco actionsSetting in item.ActionsSetting)
				{
					// Only send-mail actions reference custom fields; other action settings are
					// left as they are.
					SendMailAction sendMailAction = actionsSetting.Settings as SendMailAction;
					if (sendMailAction == null)
					{
						continue;
					}
					// Removes the deleted field id from the action's custom fields. Example:
					// `[4,7]` minus 7 gives `[4]`. A null list stays null.
					sendMailAction.CustomFields = sendMailAction.CustomFields?.Except(new int[1]
					{
						customFieldId
					}).ToArray();
					// An action left with no custom fields, addresses or mailing lists has no
					// recipient, so its settings are cleared.
					if ((sendMailAction.CustomFields == null || !sendMailAction.CustomFields.Any()) && (sendMailAction.EmailAddresses == null || !sendMailAction.EmailAddresses.Any()) && (sendMailAction.MailingLists == null || !sendMailAction.MailingLists.Any()))
					{
						actionsSetting.Settings = null;
					}
				}
				// A recipe whose action settings are all cleared is deleted, and any delete
				// failure turns the result false. `All` is also true for a recipe with no actions,
				// so such a recipe is deleted as well.
				if (item.ActionsSetting.All((TrigActSettingsPoco actionSetting) => actionSetting.Settings == null))
				{
					result &= daoRecipe.Delete(item);
					continue;
				}
				// A recipe that keeps at least one action is saved with a new UTC modification
				// date.
				item.ModifiedDate = DateTime.UtcNow;
				daoRecipe.Update(item);
			}
			return result;
		}
	}
}

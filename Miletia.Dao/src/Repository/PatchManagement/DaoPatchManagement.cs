/*
 * Reads and writes Windows Update patch-management data through the NHibernate session of the
 * DaoTransaction given at construction. Dashboard history pages and per-day summaries use raw SQL.
 * GetGroupCondition builds their group filter, and a groupId parameter is bound only when it asks
 * for one. The pending-update grids use the Criteria API. They pass through
 * CreateWindowsUpdatesCriteria, which applies grid filters and sorters via the property and value
 * resolvers and removes each sorter it applies from GridData. Other methods count, look up or
 * delete rows. The history deletes flush and clear the session after each statement. Many lookups
 * catch exceptions, log them, and return null or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Agent;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Grids;
using Miletia.Dao.Models.PatchManagement.WindowsUpdate;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.ReadOnly;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Util;
using Miletia.Common.Logging;
using Miletia.Dao.Repository.PatchManagement.Models;
using Miletia.Manager.Common;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using Miletia.Web.Api.Models.PatchManagement;
using AgentPoco = Miletia.Manager.Common.Domain.Config.AgentPoco;
using UpdatePoco = Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate.UpdatePoco;
using NHibernateUtil = NHibernate.NHibernateUtil;

namespace Miletia.Dao.Repository.PatchManagement
{
	/// <summary>
	/// Holds no query state of its own. Every call reads Session from the transaction passed in, so
	/// each query runs against the session that transaction currently exposes.
	/// </summary>
	public class DaoPatchManagement : IDao
	{
		#region Attributes

		private readonly ILogger _logger;

		private readonly DaoTransaction _daoTransaction;

		/// <summary>
		/// Evaluated on every access rather than cached, so each method sees the transaction's
		/// session at the moment it runs.
		/// </summary>
		private ISession Session => _daoTransaction.Session;

		#endregion

		#region Constructors

		/// <summary>
		/// The logger is keyed to this instance. The transaction is stored as is; its session is
		/// resolved later through Session.
		/// </summary>
		public DaoPatchManagement(DaoTransaction transaction)
		{
			_logger = Logger.GetLogger(this);
			_daoTransaction = transaction;
		}

		#endregion
		
		#region Filtered Queries

		/// <summary>
		/// Builds the group condition snippet for an SQL WHERE clause based on the provided groupId.
		/// The method determines whether a groupId condition is needed and constructs the appropriate
		/// SQL snippet for filtering entries based on their assigned group hierarchy.
		/// </summary>
		/// <param name="groupId">
		/// The ID of the group to filter by. If null or 0, no group filtering is applied,
		/// or entries with no group assigned are included if the ID is 0.
		/// </param>
		/// <param name="needGroupParameter">
		/// Outputs whether the query requires a groupId parameter to be set.
		/// </param>
		/// <returns>An SQL condition snippet for group filtering.</returns>
		private string GetGroupCondition(int? groupId, out bool needGroupParameter)
		{
			// Two cases return without a parameter: 0 selects agents with no group, and null
			// disables group filtering with a tautology. Either way needGroupParameter is false,
			// so callers must not bind :groupId. The returned snippet names columns through alias
			// a, so any SQL it is spliced into must define that alias.
			switch (groupId)
			{
				case 0:
					needGroupParameter = false;
					return "a.Group_Id IS NULL";
				case null:
					needGroupParameter = false;
					return "1=1";
			}
			// Any other value, for example 5, matches an agent when 5 appears in any of the seven
			// level columns. An agent filed under a subgroup of 5 therefore also matches, down to
			// seven levels.
			needGroupParameter = true;
			// The same named parameter :groupId appears seven times. The callers bind it once, and
			// that binding serves every occurrence.
			const string groupCondition = "(a.GroupLevel1_Id = :groupId OR a.GroupLevel2_Id = :groupId " +
				"OR a.GroupLevel3_Id = :groupId OR a.GroupLevel4_Id = :groupId OR a.GroupLevel5_Id = :groupId " +
				"OR a.GroupLevel6_Id = :groupId OR a.GroupLevel7_Id = :groupId)";
			// The Group_Id IS NOT NULL guard keeps ungrouped agents out of positive group filters,
			// even if their level columns held a matching value.
			return "(a.Group_Id IS NOT NULL AND " + groupCondition + ")";
		}

		/// <summary>
		/// Binds each parameter produced by the filter clause builder by name, with its declared
		/// NHibernate type. A null or empty list leaves the query unchanged, which matches a filter
		/// clause with no placeholders.
		/// </summary>
		private void ApplyFilterParameters(IQuery query, IList<FilterParameter> filterParameters)
		{
			if (filterParameters == null || filterParameters.Count == 0) return;

			foreach (var param in filterParameters)
			{
				query.SetParameter(param.Name, param.Value, param.Type);
			}
		}

		/// <summary>
		/// Retrieves detailed history entries for Windows Updates within a specified time period, optionally filtered by group.
		/// Supports both date-range-based and UTC day-window-based filtering.
		/// Returns an empty list and sets records to 0 if no results are found.
		/// </summary>
		/// <param name="groupId">Optional group identifier to filter results by.</param>
		/// <param name="dayStart">The start of the filter window. Treated as UTC when <paramref name="dayEndUtc"/> is provided; otherwise DateTime.Date is used.</param>
		/// <param name="records">The total number of records matching the criteria.</param>
		/// <param name="gridData">Grid parameters including pagination, sorting and filtering.</param>
		/// <param name="dayEndUtc">Exact UTC upper bound (exclusive). when null, defaults to dayStart.AddDays(1).</param>
		/// <returns>A paginated and filtered list of Windows Update history entries.</returns>
		public IList<HistoryEntryModel> GetWindowsUpdateHistoryDetailsPaged(int? groupId, DateTime dayStart, out long records, GridData gridData, DateTime? dayEndUtc = null)
		{
			// Assigned first so the out value is already 0 on every early return.
			records = 0;
			// Without an explicit end, the window becomes the whole calendar day of dayStart. For
			// example, 14:30 becomes 00:00 to 00:00 of the next day. With an explicit end,
			// dayStart keeps its time of day.
			if (!dayEndUtc.HasValue)
				dayStart = dayStart.Date;
			var dayEnd = dayEndUtc ?? dayStart.Date.AddDays(1);
			// The count and page queries share the same group snippet, filter clause and
			// parameters, so the total and the rows come from the same predicate.
			var groupCondition = GetGroupCondition(groupId, out var needGroupParameter);
			var filterClause = PatchManagementSqlUtils.BuildFilterWhereClause(gridData?.Filters, out var filterParameters);
			var countSql = PatchManagementSqlUtils.BuildWindowsUpdateHistoryCountSql(groupCondition, filterClause);
			// Both bounds are bound with an explicit DateTime type, so the provider does not have
			// to infer the type from the value.
			var countQuery = Session.CreateSQLQuery(countSql)
				.SetParameter("dayStart", dayStart, NHibernateUtil.DateTime)
				.SetParameter("dayEnd", dayEnd, NHibernateUtil.DateTime);
			if (needGroupParameter)
			{
				countQuery.SetParameter("groupId", groupId);
			}
			ApplyFilterParameters(countQuery, filterParameters);
			// The scalar's CLR type depends on the database driver (int, long or decimal).
			// Convert.ToInt64 accepts any of these. A null result leaves records at 0.
			var count = countQuery.UniqueResult();
			if (count != null)
				records = Convert.ToInt64(count);
			// Skips the page query when nothing matches and returns an empty list.
			if (records == 0)
				return new List<HistoryEntryModel>();
			// The page is expressed as inclusive 1-based row numbers. For example, Skip 100 and
			// Rows 50 give start 101 and end 150. When gridData is null the first 50 rows are
			// returned.
			var skip = gridData?.Skip ?? 0;
			var take = gridData?.Rows ?? 50;
			var start = skip + 1;
			var end = skip + take;
			// Sort property and direction are resolved before the page SQL is built, because the
			// builder takes them as text rather than as parameters.
			GetHistoryDetailsSort(gridData, out var sortProperty, out var sortOrder);
			var pageSql = PatchManagementSqlUtils.BuildWindowsUpdateHistoryPageSql(groupCondition, sortProperty, sortOrder, filterClause);
			var pageQuery = Session.CreateSQLQuery(pageSql)
				.SetParameter("dayStart", dayStart, NHibernateUtil.DateTime)
				.SetParameter("dayEnd", dayEnd, NHibernateUtil.DateTime)
				.SetParameter("start", start, NHibernateUtil.Int32)
				.SetParameter("end", end, NHibernateUtil.Int32);
			// The page query needs the same conditional groupId binding as the count query.
			// Otherwise one query would contain an unbound placeholder.
			if (needGroupParameter)
			{
				pageQuery.SetParameter("groupId", groupId);
			}
			ApplyFilterParameters(pageQuery, filterParameters);
			// Each row is an object array whose positions 0 to 9 must match the select list
			// produced by BuildWindowsUpdateHistoryPageSql. Reordering either side breaks the
			// mapping below.
			var reports = pageQuery.List<object[]>();
			if (reports == null) return Array.Empty<HistoryEntryModel>();
			// Every numeric column takes an int directly or converts other numeric types. The
			// update identifier takes a Guid or its string form, and null becomes Guid.Empty. Date
			// is only relabelled as UTC with SpecifyKind; its value is not shifted.
			return reports.Select(row => new HistoryEntryModel
			{
				AgentId = row[0] is int ? (int)row[0] : Convert.ToInt32(row[0]),
				UpdateIdentifier = row[1] is Guid guid ? guid : (row[1] == null ? Guid.Empty : Guid.Parse(row[1].ToString())),
				Title = row[2]?.ToString(),
				Date = DateTime.SpecifyKind(row[3] is DateTime t ? t : Convert.ToDateTime(row[3]), DateTimeKind.Utc),
				MachineName = row[4]?.ToString(),
				KBArticle = row[5]?.ToString(),
				Operation = (UpdateOperation)(row[6] is int operation ? operation : Convert.ToInt32(row[6])),
				ResultCode = (OperationResultCode)(row[7] is int resultCode ? resultCode : Convert.ToInt32(row[7])),
				ErrorCode = row[8]?.ToString(),
				ErrorMessage = row[9]?.ToString()
			}).ToList();
		}

		/// <summary>
		/// Parses the sort column and direction from <see cref="GridData"/> for the history details query.
		/// Defaults to Date DESC when no explicit sorter is provided.
		/// </summary>
		/// <param name="gridData">Grid parameters carrying the requested sort order.</param>
		/// <param name="sortProperty">Requested sort property name.</param>
		/// <param name="sortOrder">SQL sort direction – "ASC" or "DESC".</param>
		private static void GetHistoryDetailsSort(GridData gridData, out string sortProperty, out string sortOrder)
		{
			// Default order is newest first. It stays in place when gridData, its sorters, or the
			// first sorter are null, or when the first sorter is not a PropertySorter.
			sortProperty = "Date";
			sortOrder = "DESC";
			// Only the first sorter counts; later sorters are ignored. Any order other than
			// Ascending becomes DESC. The property name is passed on as given.
			var sorter = gridData?.Sorters?.FirstOrDefault();
			if (sorter is PropertySorter ps)
			{
				sortProperty = ps.Property;
				sortOrder = ps.Order == SortOrder.Ascending ? "ASC" : "DESC";
			}
		}

		/// <summary>
		/// utcDayStarts holds day boundaries, so N+1 instants describe N day windows. firstDay
		/// supplies the date label of each window.
		/// </summary>
		public IList<PatchManagementHistoryEntry> GetRecentUpdatesSummary(int? groupId, DateTime firstDay, IList<DateTime> utcDayStarts)
		{
			var groupCondition = GetGroupCondition(groupId, out var needGroupParameter);
			// For example, 8 boundaries give 7 days, bound as day0 to day6, dayStart0 to dayStart6
			// and dayEnd0 to dayEnd6. Fewer than two boundaries leave the loop with nothing to
			// bind.
			var numberOfDays = utcDayStarts.Count - 1;
			var sql = PatchManagementSqlUtils.BuildWindowsUpdateHistorySummarySql(groupCondition, numberOfDays);
			IQuery query = Session.CreateSQLQuery(sql);
			for (var day = 0; day < numberOfDays; day++)
			{
				// The label is firstDay's date plus the day index and does not depend on the UTC
				// boundaries. Window k runs from boundary k to boundary k+1, so consecutive
				// windows share an edge.
				query.SetParameter("day" + day, firstDay.Date.AddDays(day), NHibernateUtil.DateTime);
				query.SetParameter("dayStart" + day, utcDayStarts[day], NHibernateUtil.DateTime);
				query.SetParameter("dayEnd" + day, utcDayStarts[day + 1], NHibernateUtil.DateTime);
			}
			if (needGroupParameter)
				query = query.SetParameter("groupId", groupId);
			var reports = query.List<object[]>();
			if (reports == null) return Array.Empty<PatchManagementHistoryEntry>();
			// Row positions are date, result code and update count. The date is truncated to
			// midnight and the count converted to int. The final OrderBy sorts in memory by date,
			// and rows with equal dates keep the order the database returned.
			return reports.Select(row =>
			{
				var entry = new PatchManagementHistoryEntry
				{
					Date = row[0] is DateTime utcDateTime
						? utcDateTime.Date
						: Convert.ToDateTime(row[0]).Date,
					ResultCode = (OperationResultCode)(row[1] is int resultCode ? resultCode : Convert.ToInt32(row[1])),
					Updates = (row[2] as int? ?? Convert.ToInt32(row[2]))
				};
				return entry;
			}).OrderBy(x => x.Date).ToList();
		}

		#endregion

		#region Get Functions

		/// <summary>
		/// SetMaxResults(1) keeps UniqueResult from throwing if the catalog holds duplicate
		/// identifiers. Returns null when no update has the identifier.
		/// </summary>
		public UpdatePoco GetWindowsUpdate(Guid updateId)
		{
			UpdatePoco update = null;
			return QueryUtils.CreateCriteria<UpdatePoco>(Session, () => update)
				.SetMaxResults(1)
				.Add(Restrictions.Where(() => update.Identifier == updateId))
				.UniqueResult<UpdatePoco>();
		}

		/// <summary>
		/// Delete a specific history entry from database
		/// </summary>
		public void DeleteHistoryEntries<T>(AgentPoco agent, T[] deleted, UpdatePoco update, int batchSize = 50)
		{
			// Works in slices of batchSize. For example, 120 values with batchSize 50 issue three
			// DELETEs covering 50, 50 and 20 values. A batchSize of zero or less makes Take return
			// nothing, and the empty-slice break ends the loop before any delete.
			for (var i = 0; i < deleted.Length; i = i + batchSize)
			{
				// Each value is turned into text with string.Format, so T can be any type whose
				// string form equals the stored Thumbprint. The values are bound as a string list
				// parameter.
				var thumbprints = deleted.Skip(i).Take(batchSize).Select(x => String.Format("{0}", x)).ToArray();
				if (thumbprints.Length == 0) break;
				// Rows are restricted to the given agent by its numeric Id, which is formatted
				// into the statement text.
				var sql = String.Format("DELETE FROM {0} WHERE Agent_id = {1} AND Thumbprint IN (:thumbprints)", "wp_pm_wu_agent_history_entry", agent.Id);
				// With an update given, only entries for that update's identifier are removed.
				// With null, every matching thumbprint of the agent is removed, whatever the
				// update.
				if (update != null) sql += String.Format(" AND UpdateIdentifier = '{0}'", update.Identifier);
				var affectedRows = Session.CreateSQLQuery(sql).SetParameterList("thumbprints", thumbprints, NHibernateUtil.String).ExecuteUpdate();
				// ExecuteUpdate returns the affected row count. A negative value is logged as an
				// error and the loop goes on with the next batch.
				if (affectedRows >= 0)
					_logger.Debug($"{affectedRows} history entries deleted for agent {agent.Id}");
				else _logger.Error($"Unable to delete {thumbprints.Length} history entries for agent {agent.Id}");
				// Flush writes pending changes, and Clear then detaches every entity loaded in
				// this session. Entities the caller got earlier from this session are no longer
				// tracked afterwards.
				Session.Flush();
				Session.Clear();
			}
		}

		/// <summary>
		/// Delete a specific update from database
		/// </summary>
		public void DeleteWindowsUpdates(AgentPoco agent, Guid[] deleted, int batchSize = 50)
		{
			// Batching works as in DeleteHistoryEntries: slices of batchSize, stopping at the
			// first empty slice. Unlike there, the session is not flushed or cleared between
			// batches.
			for (var i = 0; i < deleted.Length; i = i + batchSize)
			{
				// Each Guid is wrapped in single quotes, and StringHelper.ToString's result is
				// spliced into the IN list of the subquery.
				var identifiers = deleted.Skip(i).Take(batchSize).Select(x => String.Format("'{0}'", x)).ToArray();
				if (identifiers.Length == 0) break;
				// Removes only the agent-to-update links for this agent. The catalog rows in
				// wp_pm_wu_update are only read, to turn identifiers into ids.
				var sql = String.Format("DELETE FROM {0} WHERE Agent_id = {1} AND Update_id IN (SELECT Id FROM wp_pm_wu_update WHERE Identifier In ({2}))", "wp_pm_wu_agent_update", agent.Id, StringHelper.ToString(identifiers));
				var affectedRows = Session.CreateSQLQuery(sql).ExecuteUpdate();
				if (affectedRows >= 0)
					_logger.Info($"{affectedRows} updates deleted for agent {agent.Id}");
				else _logger.Error($"Unable to delete {identifiers.Length} updates for agent {agent.Id}");
			}
		}

		/// <summary>
		/// The requested culture is reduced to its two-letter language, for example fr-FR to fr,
		/// before it is compared with the Culture column.
		/// </summary>
		public WindowsUpdateLocalizationPoco GetLocalization(Guid identifier, System.Globalization.CultureInfo culture)
		{
			var eq = Restrictions.Eq(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Culture), culture.TwoLetterISOLanguageName);
			// A correlated subquery that counts, for the same Identifier as the outer row, the
			// distinct cultures other than the requested language. The alias localization ties it
			// to the outer criteria.
			var defaultLocalization = DetachedCriteria.For<WindowsUpdateLocalizationPoco>()
				.Add(Restrictions.EqProperty(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Identifier), "localization.Identifier"))
				.Add(Restrictions.Not(eq))
				.SetProjection(Projections.CountDistinct<WindowsUpdateLocalizationPoco>(x => x.Culture));
			// A row passes when that count is zero or when its own culture differs from the
			// requested language. SetMaxResults(1) with no ordering then takes one passing row, or
			// null when none pass.
			var filter = Restrictions.Disjunction().Add(Subqueries.Eq(0, defaultLocalization)).Add(Restrictions.Not(eq));
			var criteria = Session.CreateCriteria<WindowsUpdateLocalizationPoco>("localization")
				.Add(Restrictions.Eq(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Identifier), identifier))
				.Add(filter)
				.SetMaxResults(1);
			return criteria.UniqueResult<WindowsUpdateLocalizationPoco>();
		}

		/// <summary>
		/// Session.Save assigns the identifier according to the entity's mapping.
		/// </summary>
		public void Save(Entity entity)
		{
			Session.Save(entity);
		}

		public void Update(Entity entity)
		{
			Session.Update(entity);
		}

		/// <summary>
		/// Id 0 is taken to mean never saved, so Save is used; any other Id is reattached with
		/// Update.
		/// </summary>
		public void SaveOrUpdate(Entity entity)
		{
			if (entity.Id == 0) Save(entity);
			else Update(entity);
		}

		/// <summary>
		/// SingleOrDefault returns null for no match and throws if more than one row has the name.
		/// </summary>
		public CommonVulnerabilityExposurePoco GetCommonVulnerabilityExposure(string cve)
		{
			return Session.QueryOver<CommonVulnerabilityExposurePoco>().Where(x => x.Name == cve).SingleOrDefault<CommonVulnerabilityExposurePoco>();
		}

		/// <summary>
		/// identifier is a property path in the outer query, such as update.Identifier, not a
		/// value. The subquery correlates on it. It uses the same culture filter as
		/// GetLocalization, but compares culture exactly as passed and projects one distinct Title.
		/// That makes it usable as a scalar subquery in projections and sort orders.
		/// </summary>
		private DetachedCriteria GetLocalizationCriteria(string culture, string identifier)
		{
			var eq = Restrictions.Eq(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Culture), culture);
			var defaultLocalization = DetachedCriteria.For<WindowsUpdateLocalizationPoco>()
				.Add(Restrictions.EqProperty(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Identifier), "localization.Identifier"))
				.Add(Restrictions.Not(eq))
				.SetProjection(Projections.CountDistinct<WindowsUpdateLocalizationPoco>(x => x.Culture));
			var filter = Restrictions.Disjunction().Add(Subqueries.Eq(0, defaultLocalization)).Add(Restrictions.Not(eq));
			return DetachedCriteria.For<WindowsUpdateLocalizationPoco>("localization")
				.Add(Restrictions.EqProperty(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Identifier), Projections.Property(identifier)))
				.Add(filter)
				.SetProjection(Projections.Distinct(Projections.Property<WindowsUpdateLocalizationPoco>(x => x.Title)))
				.SetMaxResults(1);
		}

		/// <summary>
		/// Returns one grid row per grouped combination of update fields. Because kb is left-joined
		/// and its Name grouped, an update with several KB articles yields one row per article.
		/// Agent update rows with different Category values also split into separate rows.
		/// </summary>
		public IList<UpdateGridModel> GetWindowsUpdatesInGroups(GroupManual[] groups, bool includeUnassigned, string culture, out long records, GridData gridData)
		{
			UpdateGridModel gridModel = null;
			// The localization subquery correlates on update.Identifier, which is grouped below,
			// so it yields one title per row.
			var localizationQuery = GetLocalizationCriteria(culture, "update.Identifier");
			// An agent update counts as pending only when IsInstalled is false and its status is
			// not Installed.
			var restriction = Restrictions.Conjunction()
				.Add(Restrictions.WhereNot<AgentUpdatePoco>(x => x.IsInstalled))
				.Add(Restrictions.WhereNot<AgentUpdatePoco>(x => x.Status == AgentUpdateStatus.Installed));
			// Counts distinct agents with Taken set for the same update identifier. It correlates
			// to the outer query through update2.Identifier equal to update.Identifier.
			var subQuery = DetachedCriteria.For<AgentUpdatePoco>("au2")
				.SetProjection(Projections.CountDistinct<AgentUpdatePoco>(x => x.Agent))
				.Add(Restrictions.Where<AgentUpdatePoco>(x => x.Taken))
				.CreateAlias("au2.Update", "update2")
				.Add(Restrictions.EqProperty(Projections.Property("update2.Identifier"), Projections.Property("update.Identifier")));
			// Taken is true only when every agent in the group needing the update has taken it.
			// This compares the group's distinct agent count with the count from the subquery.
			// MySQL's CAST has no boolean type: there the same test picks a boolean true or false.
			IProjection projectionIsTaken = Dialect.DialectExtensions.IsMySqlDialect
				? Projections.Conditional(Restrictions.EqProperty(Projections.CountDistinct<AgentUpdatePoco>(x => x.Agent), Projections.SubQuery(subQuery)), DaoHelper.True, DaoHelper.False)
				: Projections.Cast(NHibernateUtil.Boolean, Projections.Conditional(Restrictions.EqProperty(Projections.CountDistinct<AgentUpdatePoco>(x => x.Agent), Projections.SubQuery(subQuery)), Projections.Constant(1), Projections.Constant(0)));
			// Only updates whose deployment action is Install or Uninstall are listed. Other
			// actions are dropped by the disjunction added below.
			var deploymentActionProjection = Projections.Property("update.DeploymentAction");
			var criterionDeploymentActionInstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Install);
			var criterionDeploymentActionUninstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Uninstall);
			// Filters and sorters come from CreateWindowsUpdatesCriteria, then WithAgentInGroups
			// limits agents to the given groups. Every column that is not an aggregate is a
			// GroupProperty so the SQL GROUP BY stays valid, and a new column must follow that
			// rule. Agents below PatchManagementMinimalVersion are excluded through the agent
			// alias created here.
			return QueryUtils.List<UpdateGridModel>(QueryUtils.WithAgentInGroups(CreateWindowsUpdatesCriteria(culture, gridData).Add(restriction)
				.Add(Restrictions.Disjunction().Add(criterionDeploymentActionInstall).Add(criterionDeploymentActionUninstall))
				.SetProjection(Projections.ProjectionList()
					.Add(projectionIsTaken.WithAlias(() => gridModel.Taken))
					.Add(Projections.GroupProperty(Projections.Property("update.Identifier")).WithAlias(() => gridModel.Identifier))
					.Add(Projections.GroupProperty(Projections.Property("kb.Name")).WithAlias(() => gridModel.KBArticle))
					.Add(Projections.SubQuery(localizationQuery).WithAlias(() => gridModel.Title))
					.Add(Projections.CountDistinct<AgentUpdatePoco>(x => x.Agent).WithAlias(() => gridModel.Agents))
					.Add(Projections.GroupProperty(Projections.Property<AgentUpdatePoco>(x => x.Category)).WithAlias(() => gridModel.Category))
					.Add(Projections.GroupProperty(Projections.Property("update.EulaAccepted")).WithAlias(() => gridModel.EulaAccepted))
					.Add(Projections.GroupProperty(Projections.Property("update.Severity")).WithAlias(() => gridModel.Severity))
					.Add(Projections.GroupProperty(Projections.Property("update.InstallationRebootBehavior")).WithAlias(() => gridModel.RebootBehavior))
					.Add(Projections.GroupProperty(Projections.Property("update.RebootRequired")).WithAlias(() => gridModel.RebootRequired))
					.Add(Projections.GroupProperty(Projections.Property("update.LastDeploymentChangeTime")).WithAlias(() => gridModel.LastDeploymentChangeTime))
					.Add(Projections.GroupProperty(deploymentActionProjection).WithAlias(() => gridModel.DeploymentAction))
				)
				.CreateAlias("au.Agent", "agent")
				.Add(Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property("agent.DeviceAgentVersion")), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)))
				.SetResultTransformer(Transformers.AliasToBean<UpdateGridModel>()), groups, includeUnassigned), Session, out records, gridData, Projections.Property("update.Identifier"));
		}

		/// <summary>
		/// Shared base for the per-agent and per-group update grids: root alias au, inner join
		/// update, left join kb. The left join keeps updates that have no KB article. gridData must
		/// not be null, since its Filters and Sorters are read directly.
		/// </summary>
		private ICriteria CreateWindowsUpdatesCriteria(string culture, GridData gridData)
		{
			// Wraps the property resolver so a culture entry is always present, which a Title
			// filter needs to build its localization subquery. A dictionary passed in without
			// culture is modified in place.
			Func<string, IDictionary<string, object>, IProjection> func = (property, parameters) =>
			{
				if (parameters == null)
					parameters = new Dictionary<string, object> { { "culture", culture } };
				else if (!parameters.ContainsKey("culture"))
					parameters.Add("culture", culture);
				return WindowsUpdatesPropertyResolver(property, parameters);
			};
			var criteria = QueryUtils.AddFilters<ICriteria>(Session.CreateCriteria<AgentUpdatePoco>("au")
				.CreateAlias("au.Update", "update")
				.CreateAlias("update.KnowledgeBaseArticles", "kb", NHibernate.SqlCommand.JoinType.LeftOuterJoin), gridData.Filters, func, WindowsUpdatesValueResolver);
			// Adds an ascending LastDeploymentChangeTime sorter to the caller's GridData unless
			// one is already present. It is applied in the loop below like any requested sorter.
			if (!gridData.IsSortedBy("LastDeploymentChangeTime"))
				gridData.AddSorter("LastDeploymentChangeTime", SortOrder.Ascending);
			var sorters = gridData.Sorters;
			if (sorters != null)
			{
				// Each PropertySorter is resolved to a projection, added as an ORDER BY, then
				// removed from gridData. A second call with the same GridData finds only the
				// re-added default. Sorters of other kinds are skipped and stay in place.
				foreach (var sorter in sorters)
				{
					if (!(sorter is PropertySorter ps)) continue;
					var projection = WindowsUpdatesPropertyResolver(ps.Property, new Dictionary<string, object> { { "culture", culture } });
					QueryUtils.AddOrder(criteria, projection, sorter.Order);
					gridData.RemoveSorter(sorter);
				}
			}
			return criteria;
		}

		/// <summary>
		/// Turns filter text into the typed value the resolved projection expects. int.Parse,
		/// DateTime.Parse and Enum.Parse throw on text they cannot read. DateTime.Parse uses the
		/// current culture. Enum.Parse accepts member names (case-sensitive) or numeric text.
		/// Unknown properties, Title and KBArticle pass the text through unchanged.
		/// </summary>
		private object WindowsUpdatesValueResolver(string property, string value)
		{
			if (string.IsNullOrWhiteSpace(property))
				throw new ArgumentNullException(nameof(property));
			switch (property)
			{
				case "Agents":
					return int.Parse(value);
				case "LastDeploymentChangeTime":
					return DateTime.Parse(value);
				case "Severity":
					return Enum.Parse(typeof(MSRCSeverity), value);
				case "UpdateType":
					return Enum.Parse(typeof(UpdateType), value);
				case "Category":
					return Enum.Parse(typeof(UpdateCategory), value);
				case "DeploymentAction":
					return Enum.Parse(typeof(DeploymentAction), value);
				case "RebootBehavior":
					return Enum.Parse(typeof(InstallationRebootBehavior), value);
				case "Status":
					return Enum.Parse(typeof(AgentUpdateStatus), value);
				case "Title":
				case "KBArticle":
				default:
					return value;
			}
		}

		/// <summary>
		/// History counterpart of WindowsUpdatesValueResolver: Date and ResultCode are parsed, and
		/// everything else is returned as text. A null or blank property name throws.
		/// </summary>
		private object WindowsUpdatesHistoryValueResolver(string property, string value)
		{
			if (string.IsNullOrWhiteSpace(property))
				throw new ArgumentNullException(nameof(property));
			switch (property)
			{
				case "Date":
					return DateTime.Parse(value);
				case "ResultCode":
					return Enum.Parse(typeof(OperationResultCode), value);
				default:
					return value;
			}
		}

		/// <summary>
		/// Maps grid column names to projections over the au, update and kb aliases from
		/// CreateWindowsUpdatesCriteria. Agents maps to an aggregate, so it fits a grouped query.
		/// Unknown names return null.
		/// </summary>
		private IProjection WindowsUpdatesPropertyResolver(string property, IDictionary<string, object> parameters = null)
		{
			if (string.IsNullOrWhiteSpace(property))
				throw new ArgumentNullException(nameof(property));
			switch (property)
			{
				case "Agents":
					return Projections.CountDistinct<AgentUpdatePoco>(x => x.Agent);
				case "LastDeploymentChangeTime":
					return Projections.Property("update.LastDeploymentChangeTime");
				case "Title":
					// Title needs a non-blank culture string in parameters under the key culture.
					// Without it an ArgumentException is thrown rather than a null projection
					// returned.
					if (parameters != null && parameters.TryGetValue("culture", out var cultureValue) && cultureValue is string culture && !string.IsNullOrWhiteSpace(culture))
						return Projections.SubQuery(GetLocalizationCriteria(culture, "update.Identifier"));
					throw new ArgumentException("The culture was not given through the parameters dictionary", nameof(parameters));
				case "KBArticle":
					return Projections.Property("kb.Name");
				case "Severity":
					return Projections.Property("update.Severity");
				case "DeploymentAction":
					return Projections.Property("update.DeploymentAction");
				case "RebootBehavior":
					return Projections.Property("update.InstallationRebootBehavior");
				case "UpdateType":
					return Projections.Property("update.UpdateType");
				case "Category":
					return Projections.Property<AgentUpdatePoco>(x => x.Category);
				case "Status":
					return Projections.Property<AgentUpdatePoco>(x => x.Status);
				default:
					return null;
			}
		}

		/// <summary>
		/// Lambda aliases resolve by variable name, so entryAlias and agentAlias here must keep the
		/// same names as the aliases in GetWindowsUpdatesHistory. Renaming either side makes the
		/// projections point at an alias that does not exist.
		/// </summary>
		private IProjection WindowsUpdatesHistoryPropertyResolver(string property, IDictionary<string, object> parameters = null)
		{
			if (string.IsNullOrWhiteSpace(property))
				throw new ArgumentNullException(nameof(property));
			UpdateHistoryEntryPoco entryAlias = null;
			AgentPoco agentAlias = null;
			switch (property)
			{
				// nameof keeps these keys equal to the entity's property names: Thumbprint, Date,
				// Title, KBArticle and ResultCode. MachineName is read from the joined agent
				// instead.
				case nameof(UpdateHistoryEntryPoco.Thumbprint):
					return Projections.Property(() => entryAlias.Thumbprint);
				case nameof(UpdateHistoryEntryPoco.Date):
					return Projections.Property(() => entryAlias.Date);
				case nameof(UpdateHistoryEntryPoco.Title):
					return Projections.Property(() => entryAlias.Title);
				case nameof(UpdateHistoryEntryPoco.KBArticle):
					return Projections.Property(() => entryAlias.KBArticle);
				case "MachineName":
					return Projections.Property(() => agentAlias.MachineName);
				case nameof(UpdateHistoryEntryPoco.ResultCode):
					return Projections.Property(() => entryAlias.ResultCode);
				default:
					return null;
			}
		}

		/// <summary>
		/// Get updates for one agent
		/// </summary>
		public IList<UpdateGridModel> GetWindowsUpdates(AgentPoco agent, string culture, out long records, GridData gridData)
		{
			// Lists one row per agent update of a single agent, or per KB article when several are
			// linked. Nothing is grouped. Installed updates are not filtered out here; Status is
			// projected instead. Agents is the constant 1 so rows fit the same grid model as the
			// group view.
			UpdateGridModel gridModel = null;
			var query = GetLocalizationCriteria(culture, "update.Identifier");
			var deploymentActionProjection = Projections.Property("update.DeploymentAction");
			var criterionDeploymentActionInstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Install);
			var criterionDeploymentActionUninstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Uninstall);
			// Agents below PatchManagementMinimalVersion yield no rows, just as in
			// GetWindowsUpdatesInGroups. update.Identifier is passed as the projection
			// QueryUtils.List receives along with the criteria.
			return QueryUtils.List<UpdateGridModel>(CreateWindowsUpdatesCriteria(culture, gridData)
				.CreateAlias("au.Agent", "agent")
				.Add(Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property("agent.DeviceAgentVersion")), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)))
				.Add(Restrictions.Eq(Projections.Property("agent.Id"), agent.Id))
				.Add(Restrictions.Disjunction().Add(criterionDeploymentActionInstall).Add(criterionDeploymentActionUninstall))
				.SetProjection(Projections.ProjectionList()
					.Add(Projections.Property<AgentUpdatePoco>(x => x.Status).WithAlias(() => gridModel.Status))
					.Add(Projections.Property<AgentUpdatePoco>(y => y.ErrorMessage).WithAlias(() => gridModel.ErrorMessage))
					.Add(Projections.Property<AgentUpdatePoco>(y => y.ErrorCode).WithAlias(() => gridModel.ErrorCode))
					.Add(Projections.Property<AgentUpdatePoco>(x => x.Taken).WithAlias(() => gridModel.Taken))
					.Add(Projections.Property<AgentUpdatePoco>(x => x.Category).WithAlias(() => gridModel.Category))
					.Add(Projections.Constant(1).WithAlias(() => gridModel.Agents))
					.Add(Projections.Property("update.Identifier").WithAlias(() => gridModel.Identifier))
					.Add(Projections.Property("kb.Name").WithAlias(() => gridModel.KBArticle))
					.Add(Projections.SubQuery(query).WithAlias(() => gridModel.Title))
					.Add(Projections.Property("update.EulaAccepted").WithAlias(() => gridModel.EulaAccepted))
					.Add(Projections.Property("update.Severity").WithAlias(() => gridModel.Severity))
					.Add(Projections.Property("update.InstallationRebootBehavior").WithAlias(() => gridModel.RebootBehavior))
					.Add(Projections.Property("update.RebootRequired").WithAlias(() => gridModel.RebootRequired))
					.Add(Projections.Property("update.LastDeploymentChangeTime").WithAlias(() => gridModel.LastDeploymentChangeTime))
					.Add(deploymentActionProjection.WithAlias(() => gridModel.DeploymentAction))
				)
				.SetResultTransformer(Transformers.AliasToBean<UpdateGridModel>()), Session, out records, gridData, Projections.Property("update.Identifier"));
		}

		/// <summary>
		/// Per-agent history grid: the criteria is built on entryAlias joined to agentAlias and
		/// restricted to agent.Id. Grid filters are then resolved through the history resolvers.
		/// </summary>
		public IList<UpdateHistoryEntryGridModel> GetWindowsUpdatesHistory(AgentPoco agent, out long records, GridData gridData)
		{
			UpdateHistoryEntryGridModel gridModel = null;
			UpdateHistoryEntryPoco entryAlias = null;
			AgentPoco agentAlias = null;
			var criteria = QueryUtils.AddFilters<ICriteria>(QueryUtils.CreateAlias<AgentPoco>(QueryUtils.CreateCriteria<UpdateHistoryEntryPoco>(Session, () => entryAlias),
					() => entryAlias.Agent, () => agentAlias)
				.Add(Restrictions.Where(() => agentAlias.Id == agent.Id)), gridData.Filters, WindowsUpdatesHistoryPropertyResolver, WindowsUpdatesHistoryValueResolver);
			// Adds an ascending Date sorter to the caller's GridData when none exists. Like the
			// update grid, each PropertySorter is consumed. A sorter whose property does not
			// resolve adds no ORDER BY but is still removed.
			if (!gridData.IsSortedBy("Date"))
				gridData.AddSorter("Date", SortOrder.Ascending);
			var sorters = gridData.Sorters;
			if (sorters != null)
			{
				foreach (var sorter in sorters)
				{
					if (!(sorter is PropertySorter ps)) continue;
					var projection = WindowsUpdatesHistoryPropertyResolver(ps.Property);
					if (projection != null)
						QueryUtils.AddOrder(criteria, projection, sorter.Order);
					gridData.RemoveSorter(sorter);
				}
			}
			criteria.SetProjection(Projections.ProjectionList()
				.Add(Projections.Property(() => entryAlias.Thumbprint).WithAlias(() => gridModel.Thumbprint))
				.Add(Projections.Property(() => entryAlias.ResultCode).WithAlias(() => gridModel.ResultCode))
				.Add(Projections.Property(() => entryAlias.Date).WithAlias(() => gridModel.Date))
				.Add(Projections.Property(() => entryAlias.Operation).WithAlias(() => gridModel.Operation))
				.Add(Projections.Property(() => entryAlias.ErrorCode).WithAlias(() => gridModel.ErrorCode))
				.Add(Projections.Property(() => entryAlias.ErrorMessage).WithAlias(() => gridModel.ErrorMessage))
				.Add(Projections.Property(() => entryAlias.UpdateIdentifier).WithAlias(() => gridModel.Identifier))
				.Add(Projections.Property(() => entryAlias.KBArticle).WithAlias(() => gridModel.KBArticle))
				.Add(Projections.Property(() => entryAlias.Title).WithAlias(() => gridModel.Title))
				)
				.SetResultTransformer(Transformers.AliasToBean<UpdateHistoryEntryGridModel>());
			// Thumbprint is passed as the projection QueryUtils.List receives along with the
			// criteria.
			return QueryUtils.List<UpdateHistoryEntryGridModel>(criteria, Session, out records, gridData, Projections.Property(() => entryAlias.Thumbprint));
		}

		/// <summary>
		/// SetMaxResults(1) means duplicate identifiers return one row instead of throwing. No
		/// match returns null.
		/// </summary>
		public WindowsUpdateCategoryPoco GetCategory(Guid identifier)
		{
			WindowsUpdateCategoryPoco category = null;
			return QueryUtils.CreateCriteria(Session, () => category)
				.Add(Restrictions.Where(() => category.Identifier == identifier))
				.SetMaxResults(1)
				.UniqueResult<WindowsUpdateCategoryPoco>();
		}

		/// <summary>
		/// SingleOrDefault returns null for no match and throws when several articles share the
		/// name.
		/// </summary>
		public KnowledgeBaseArticlePoco GetKnowledgeBaseArticle(string name)
		{
			return Session.QueryOver<KnowledgeBaseArticlePoco>().Where(x => x.Name == name).SingleOrDefault<KnowledgeBaseArticlePoco>();
		}

		/// <summary>
		/// Returns distinct thumbprints of the agent's history. With updateId the list is limited
		/// to that update's entries.
		/// </summary>
		public IList<string> GetHistoryThumbprints(AgentPoco agent, Guid? updateId = null)
		{
			UpdateHistoryEntryPoco updateHistoryEntry = null;
			var query = QueryUtils.CreateCriteria<UpdateHistoryEntryPoco>(Session, () => updateHistoryEntry)
				.Add(Restrictions.Where(() => updateHistoryEntry.Agent == agent))
				.SetProjection(Projections.Distinct(Projections.Property(() => updateHistoryEntry.Thumbprint)));
			if (updateId.HasValue)
				query.Add(Restrictions.Where(() => updateHistoryEntry.UpdateIdentifier == updateId.Value));
			return query.List<string>();
		}

		/// <summary>
		/// UniqueResult without a row limit throws if the agent has more than one row for the same
		/// update identifier. It returns null when there is none.
		/// </summary>
		public AgentUpdatePoco Get(AgentPoco agent, Guid updateIdentifier)
		{
			AgentUpdatePoco agentUpdate = null;
			UpdatePoco update = null;
			return QueryUtils.CreateCriteria<UpdatePoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
				.Add(Restrictions.Where(() => agentUpdate.Agent == agent)), () => agentUpdate.Update, () => update)
				.Add(Restrictions.Where(() => update.Identifier == updateIdentifier))
				.UniqueResult<AgentUpdatePoco>();
		}

		/// <summary>
		/// Looks up one history entry by thumbprint and agent. With update null it matches entries
		/// of any update, and SetMaxResults(1) picks one of them.
		/// </summary>
		public UpdateHistoryEntryPoco Get(AgentPoco agent, string thumbprint, UpdatePoco update)
		{
			UpdateHistoryEntryPoco updateHistoryEntry = null;
			var criteria = QueryUtils.CreateCriteria<UpdateHistoryEntryPoco>(Session, () => updateHistoryEntry)
				.SetMaxResults(1)
				.Add(Restrictions.Where(() => updateHistoryEntry.Thumbprint == thumbprint))
				.Add(Restrictions.Where(() => updateHistoryEntry.Agent == agent));
			if (update != null)
				criteria.Add(Restrictions.Where(() => updateHistoryEntry.UpdateIdentifier == update.Identifier));
			return criteria.UniqueResult<UpdateHistoryEntryPoco>();
		}

		/// <summary>
		/// Distinct update identifiers linked to the agent. With updateId the result holds that
		/// identifier at most once, or nothing if the agent lacks it.
		/// </summary>
		public IList<Guid> GetUpdatesIdentifiers(AgentPoco agent, Guid? updateId = null)
		{
			AgentUpdatePoco agentUpdate = null;
			UpdatePoco update = null;
			var criteria = QueryUtils.CreateCriteria<UpdatePoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
				.Add(Restrictions.Where(() => agentUpdate.Agent == agent)), () => agentUpdate.Update, () => update)
				.SetProjection(Projections.Distinct(Projections.Property(() => update.Identifier)));
			if (updateId.HasValue)
				criteria.Add(Restrictions.Where(() => update.Identifier == updateId.Value));
			return criteria.List<Guid>();
		}

		/// <summary>
		/// Counts the agent's pending updates, split by deployment action. Each row adds 1 to
		/// RecommendedUpdates when Install and 1 to OptionalUpdates when Uninstall. For example, 3
		/// Install and 2 Uninstall rows give 3 and 2. The agent must be enrolled, fully licensed,
		/// not removed and at least at PatchManagementMinimalVersion.
		/// </summary>
		public UpdatesCounter CountWindowsUpdates(AgentPoco agent, MSRCSeverity? severity = null)
		{
			try
			{
				UpdatesCounter updatesCounts = null;
				AgentUpdatePoco agentUpdateAlias = null;
				AgentPoco agentAlias = null;
				UpdatePoco updateAlias = null;
				var deploymentActionProjection = Projections.Property(() => updateAlias.DeploymentAction);
				var criterionDeploymentActionInstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Install);
				var criterionDeploymentActionUninstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Uninstall);
				var optionalityProjection = Projections.Conditional(criterionDeploymentActionUninstall, Projections.Constant(1), Projections.Constant(0));
				var recommendedityProjection = Projections.Conditional(criterionDeploymentActionInstall, Projections.Constant(1), Projections.Constant(0));
				var query = QueryUtils.CreateCriteria<UpdatePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdateAlias)
								.Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.IsInstalled), false))
								.Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Status), AgentUpdateStatus.Installed))), () => agentUpdateAlias.Agent, () => agentAlias)
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.Full))
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false))
							.Add(Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property(() => agentAlias.DeviceAgentVersion)), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)))
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.Id), agent.Id)), () => agentUpdateAlias.Update, () => updateAlias)
					.Add(Restrictions.Disjunction().Add(criterionDeploymentActionInstall).Add(criterionDeploymentActionUninstall))
					.SetProjection(Projections.ProjectionList()
						.Add(Projections.Sum(recommendedityProjection).WithAlias(() => updatesCounts.RecommendedUpdates))
						.Add(Projections.Sum(optionalityProjection).WithAlias(() => updatesCounts.OptionalUpdates))
					)
					.SetResultTransformer(Transformers.AliasToBean<UpdatesCounter>());
				// A restriction added after the projection still lands in the WHERE clause, since
				// the criteria only runs at UniqueResult.
				if (severity.HasValue)
					query = query.Add(Restrictions.Eq(Projections.Property(() => updateAlias.Severity), severity));
				// Any exception raised while building or running the query is logged with the
				// agent identifier, and the method returns null.
				return query.UniqueResult<UpdatesCounter>();
			}
			catch (Exception ex)
			{
				_logger.Error($"Unable to count available critical updates for agent {agent.AgentIdentifier}", ex);
				return null;
			}
		}

		/// <summary>
		/// Same counting as CountWindowsUpdates, but over every eligible agent that
		/// WithAgentInGroups admits for the given groups and the unassigned flag.
		/// </summary>
		public UpdatesCounter CountWindowsUpdatesInGroups(GroupManual[] groups, bool includeUnassigned, MSRCSeverity? severity = null)
		{
			try
			{
				UpdatesCounter updatesCounts = null;
				AgentUpdatePoco agentUpdateAlias = null;
				AgentPoco agentAlias = null;
				UpdatePoco updateAlias = null;
				var deploymentActionProjection = Projections.Property(() => updateAlias.DeploymentAction);
				var criterionDeploymentActionInstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Install);
				var criterionDeploymentActionUninstall = Restrictions.Eq(deploymentActionProjection, DeploymentAction.Uninstall);
				var optionalityProjection = Projections.Conditional(criterionDeploymentActionUninstall, Projections.Constant(1), Projections.Constant(0));
				var recommendedityProjection = Projections.Conditional(criterionDeploymentActionInstall, Projections.Constant(1), Projections.Constant(0));
				var query = QueryUtils.CreateCriteria<UpdatePoco>(
						QueryUtils.WithAgentInGroups(QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils
								.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdateAlias)
								.Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.IsInstalled), false))
								.Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Status), AgentUpdateStatus.Installed))),
							() => agentUpdateAlias.Agent, () => agentAlias, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.EnrollementState), EnrollementState.Enrolled))
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.Licence), LicenseType.Full))
							.Add(Restrictions.Eq(Projections.Property(() => agentAlias.Removed), false))
							.Add(Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property(() => agentAlias.DeviceAgentVersion)), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion))),
						() => agentAlias, groups, includeUnassigned), () => agentUpdateAlias.Update, () => updateAlias)
					.Add(Restrictions.Disjunction().Add(criterionDeploymentActionInstall).Add(criterionDeploymentActionUninstall))
					.SetProjection(Projections.ProjectionList()
						.Add(Projections.Sum(recommendedityProjection).WithAlias(() => updatesCounts.RecommendedUpdates))
						.Add(Projections.Sum(optionalityProjection).WithAlias(() => updatesCounts.OptionalUpdates))
					)
					.SetResultTransformer(Transformers.AliasToBean<UpdatesCounter>());
				if (severity.HasValue)
					query = query.Add(Restrictions.Eq(Projections.Property(() => updateAlias.Severity), severity));
				// On any exception the error is logged and null returned, so callers must handle a
				// missing counter.
				return query.UniqueResult<UpdatesCounter>();
			}
			catch (Exception ex)
			{
				_logger.Error("Unable to count available critical updates for matching groups", ex);
				return null;
			}
		}


		/// <summary>
		/// Get update details for one agent (windows update specific)
		/// </summary>
		public WindowsUpdateDetailsPoco GetWindowsUpdateDetails(AgentPoco agent)
		{
			// SingleOrDefault throws if the agent has more than one details row. It returns null
			// when none exists.
			return Session.QueryOver<WindowsUpdateDetailsPoco>().Where(x => x.Agent == agent).SingleOrDefault<WindowsUpdateDetailsPoco>();
		}

		/// <summary>
		/// Builds one DeviceInfoPoco for the agent. Each patch-management info field comes from its
		/// own correlated scalar subquery keyed on agent.Id. An agent without an info row still
		/// returns, with those fields null. More than one info row per agent makes the scalar
		/// subqueries fail in the database.
		/// </summary>
		public DeviceInfoPoco GetDeviceInformation(AgentPoco agent)
		{
			DeviceInfoPoco result = null;
			var dcLastSearchDate = DetachedCriteria.For<PatchManagementAgentInfoPoco>()
				.Add(Restrictions.EqProperty("Agent", "agent.Id"))
				.SetProjection(Projections.Property<PatchManagementAgentInfoPoco>(x => x.LastUpdatesCheckDate));
			var dcLastSearchSucceed = DetachedCriteria.For<PatchManagementAgentInfoPoco>()
				.Add(Restrictions.EqProperty("Agent", "agent.Id"))
				.SetProjection(Projections.Property<PatchManagementAgentInfoPoco>(x => x.LastUpdatesCheckStatus));
			var dcLastSearchError = DetachedCriteria.For<PatchManagementAgentInfoPoco>()
				.Add(Restrictions.EqProperty("Agent", "agent.Id"))
				.SetProjection(Projections.Property<PatchManagementAgentInfoPoco>(x => x.LastUpdatesCheckError));
			var dcLastSearchStatus = DetachedCriteria.For<PatchManagementAgentInfoPoco>()
				.Add(Restrictions.EqProperty("Agent", "agent.Id"))
				.SetProjection(Projections.Property<PatchManagementAgentInfoPoco>(x => x.SearchStatus));
			var dcWUServiceDisabled = DetachedCriteria.For<PatchManagementAgentInfoPoco>()
				.Add(Restrictions.EqProperty("Agent", "agent.Id"))
				.SetProjection(Projections.Property<PatchManagementAgentInfoPoco>(x => x.WindowsUpdateServiceDisabled));
			// PatchManagementReady is computed in SQL by comparing the agent version's major and
			// minor numbers with the minimum's.
			var projectionPMReady = Projections.Conditional(Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property<AgentPoco>(x => x.DeviceAgentVersion)), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)),
								Projections.Constant(true, NHibernateUtil.Boolean),
								Projections.Constant(false, NHibernateUtil.Boolean));

			// Group, inventory and operating system are left-joined, so a missing one yields null
			// fields rather than no result. An unknown agent.Id returns null.
			return Session.CreateCriteria<AgentPoco>("agent")
							.Add(Restrictions.Eq(Projections.Property<AgentPoco>(x => x.Id), agent.Id))
							.CreateAlias("agent.Group", "group", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
							.CreateAlias("agent.Inventory", "inventory", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
							.CreateAlias("inventory.OperatingSystem", "os", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
							.SetProjection(
								Projections.ProjectionList()
									.Add(Projections.Property<AgentPoco>(x => x.AgentIdentifier).WithAlias(() => result.AgentIdentifier))
									.Add(Projections.Property<AgentPoco>(x => x.DeviceAgentVersion).WithAlias(() => result.DeviceAgentVersion))
									.Add(Projections.Property("group.Id").WithAlias(() => result.GroupId))
									.Add(Projections.Property<AgentPoco>(x => x.MachineName).WithAlias(() => result.Hostname))
									.Add(Projections.Property<AgentPoco>(x => x.IpAddress).WithAlias(() => result.IpAddress))
									.Add(Projections.SubQuery(dcWUServiceDisabled).WithAlias(() => result.WindowsUpdateServiceDisabled))
									.Add(Projections.SubQuery(dcLastSearchDate).WithAlias(() => result.LastSearchDate))
									.Add(Projections.SubQuery(dcLastSearchSucceed).WithAlias(() => result.LastSearchSucceed))
									.Add(Projections.SubQuery(dcLastSearchError).WithAlias(() => result.LastSearchError))
									.Add(Projections.SubQuery(dcLastSearchStatus).WithAlias(() => result.SearchStatus))
									.Add(Projections.Property<AgentPoco>(x => x.MacAddress).WithAlias(() => result.MacAddress))
									.Add(Projections.Property("os.OsName").WithAlias(() => result.OperatingSystem))
									.Add(projectionPMReady.WithAlias(() => result.PatchManagementReady))
									.Add(Projections.Property<AgentPoco>(x => x.WriteFiltersAvailable).WithAlias(() => result.WriteFilterAvailable))
									.Add(Projections.Property<AgentPoco>(x => x.WriteFilterType).WithAlias(() => result.WriteFilterType))
									.Add(Projections.Property<AgentPoco>(x => x.WriteFilterState).WithAlias(() => result.WriteFilterState))
								)
							.SetResultTransformer(Transformers.AliasToBean<DeviceInfoPoco>())
							.UniqueResult<DeviceInfoPoco>();
		}

		/// <summary>
		/// Not-installed agent updates with Critical severity, for agents in the given groups that
		/// have the PatchManagement feature. Calling List on the update subcriteria still returns
		/// the root AgentUpdatePoco rows.
		/// </summary>
		public IList<AgentUpdatePoco> GetCriticalUpdates(GroupManual[] groups, bool includeUnassigned)
		{
			return QueryUtils.HasFeature(QueryUtils.WithAgentInGroups(Session.CreateCriteria<AgentUpdatePoco>("root")
							.Add(Restrictions.Eq(Projections.Property<AgentUpdatePoco>(x => x.IsInstalled), false))
							.CreateCriteria("root.Agent", "agent"), groups, includeUnassigned), AgentFeatures.PatchManagement, null)
							.CreateCriteria("root.Update", "update")
							.Add(Restrictions.Eq(Projections.Property<UpdatePoco>(x => x.Severity), MSRCSeverity.Critical))
							.List<AgentUpdatePoco>();
		}

		/// <summary>
		/// Single-agent form of the group overload: the agent subcriteria restricts on agent.Id,
		/// and Severity resolves against the update subcriteria.
		/// </summary>
		public IList<AgentUpdatePoco> GetCriticalUpdates(AgentPoco agent)
		{
			return QueryUtils.HasFeature(Session.CreateCriteria<AgentUpdatePoco>("root")
							.Add(Restrictions.Eq(Projections.Property<AgentUpdatePoco>(x => x.IsInstalled), false))
							.CreateCriteria("root.Agent", "agent")
							.Add(Restrictions.Eq(Projections.Property<AgentPoco>(x => x.Id), agent.Id)), AgentFeatures.PatchManagement, null)
							.CreateCriteria("root.Update", "update")
							.Add(Restrictions.Eq(Projections.Property<UpdatePoco>(x => x.Severity), MSRCSeverity.Critical))
							.List<AgentUpdatePoco>();
		}

		/// <summary>
		/// Picks the agent update that changed deployment least recently, by ascending
		/// LastDeploymentChangeTime. It must be not installed, allowed, EULA-accepted, for an agent
		/// with the PatchManagement feature, and have a listed status. Returns null when nothing
		/// qualifies.
		/// </summary>
		public AgentUpdatePoco GetNextToInstall(Guid agentIdentifier)
		{
			AgentUpdatePoco agentUpdate = null;
			AgentPoco agent = null;
			UpdatePoco update = null;
			// Installing is in the set, so an update already in that state can be returned again.
			// Statuses outside these four, such as Failed or Pending, are never picked here.
			var updateAvailabilityClause = new NHibernate.Criterion.Disjunction()
				.Add(Restrictions.Where(() => agentUpdate.Status == AgentUpdateStatus.Available))
				.Add(Restrictions.Where(() => agentUpdate.Status == AgentUpdateStatus.Downloaded))
				.Add(Restrictions.Where(() => agentUpdate.Status == AgentUpdateStatus.Blocked))
				.Add(Restrictions.Where(() => agentUpdate.Status == AgentUpdateStatus.Installing));

			return QueryUtils.AddOrder<ICriteria>(QueryUtils.CreateCriteria<UpdatePoco>(
							QueryUtils.CreateCriteria<AgentPoco>(
								QueryUtils
								.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
								.SetMaxResults(1)
								.Add(Restrictions.WhereNot(() => agentUpdate.IsInstalled))
								.Add(updateAvailabilityClause)
								.Add(Restrictions.Where(() => agentUpdate.AllowInstallation)), () => agentUpdate.Agent, () => agent)
							.Add(Restrictions.Where(() => agent.AgentIdentifier == agentIdentifier))
							.Add(QueryUtils.HasFeature(() => agent, AgentFeatures.PatchManagement)), () => agentUpdate.Update, () => update)
							.Add(Restrictions.Where(() => update.EulaAccepted)),
							Projections.Property(() => update.LastDeploymentChangeTime), SortOrder.Ascending)
						.UniqueResult<AgentUpdatePoco>();
		}

		/// <summary>
		/// Returns the updates among the given identifiers whose EULA is not yet accepted.
		/// Identifiers with no catalog row are not reported.
		/// </summary>
		public IList<UpdatePoco> CheckEula(Guid[] guids)
		{
			return QueryUtils.WithPropertyIn<UpdatePoco, Guid>(
				Session.CreateCriteria<UpdatePoco>().Add(Restrictions.WhereNot<UpdatePoco>(x => x.EulaAccepted)),
							x => x.Identifier,
							guids)
						.List<UpdatePoco>();
		}

		/// <summary>
		/// Targets specific agents and updates by identifier. It keeps rows that are not installed,
		/// have an available-type status and an accepted EULA, and pass
		/// ApplyAgentEnrolledRestriction. The criteria is detached and only runs inside
		/// QueryUtils.List with the session.
		/// </summary>
		public IList<AgentUpdatePoco> GetAgentsUpdates(Guid[] updatesIds, Guid[] agentsIds)
		{
			AgentUpdatePoco entity = null;
			AgentPoco agentEntity = null;
			UpdatePoco updateEntity = null;
			return QueryUtils.List<AgentUpdatePoco>(
				QueryUtils.ApplyAgentEnrolledRestriction(
					QueryUtils.CreateCriteria<UpdatePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
						QueryUtils.CreateQuery<AgentUpdatePoco>(() => entity), () => entity.Agent, () => agentEntity),
						() => entity.Update, () => updateEntity), () => agentEntity)
							 .Add(Restrictions.Eq(Projections.Property(() => entity.IsInstalled), false))
							 .Add(GetAvailableUpdatesCriterion(() => entity))
							 .Add(QueryUtils.In(() => agentEntity.AgentIdentifier, agentsIds))
							 .Add(QueryUtils.In(() => updateEntity.Identifier, updatesIds))
							 .Add(Restrictions.Eq(Projections.Property(() => updateEntity.EulaAccepted), true)),
				() => entity, Session);
		}

		/// <summary>
		/// Group variant: the agent filter comes from WithAgentInGroups instead of an identifier
		/// list. The update identifier and EULA restrictions are added after the group restriction.
		/// </summary>
		public IList<AgentUpdatePoco> GetAgentsUpdates(Guid[] updatesIds, GroupManual[] groups, bool includeUnassigned)
		{
			AgentUpdatePoco entity = null;
			AgentPoco agentEntity = null;
			UpdatePoco updateEntity = null;
			return QueryUtils.List<AgentUpdatePoco>(
				QueryUtils.WithAgentInGroups(
					QueryUtils.ApplyAgentEnrolledRestriction(
						QueryUtils.CreateCriteria<UpdatePoco>(
							QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateQuery<AgentUpdatePoco>(() => entity), () => entity.Agent, () => agentEntity),
							() => entity.Update, () => updateEntity), () => agentEntity)
								.Add(Restrictions.Eq(Projections.Property(() => entity.IsInstalled), false))
								.Add(GetAvailableUpdatesCriterion(() => entity)),
								() => agentEntity, groups, includeUnassigned)
								.Add(QueryUtils.In(() => updateEntity.Identifier, updatesIds))
								.Add(Restrictions.Eq(Projections.Property(() => updateEntity.EulaAccepted), true)),
				() => entity, Session);
		}

		/// <summary>
		/// One row per pending agent update for the given updates and groups, carrying localized
		/// title and agent identity. Unlike the deployable selections, Installing rows are excluded
		/// as well as Installed ones.
		/// </summary>
		public IList<AgentUpdateModel> GetUpdates(Guid[] updatesIds, string culture, GroupManual[] groups, bool includeUnassigned)
		{
			AgentUpdateModel model = null;
			AgentUpdatePoco agentUpdate = null;
			AgentPoco agent = null;
			UpdatePoco update = null;
			var localizationQuery = GetLocalizationCriteria(culture, "update.Identifier");
			return QueryUtils.WithUpdateIn(QueryUtils.CreateCriteria<UpdatePoco>(QueryUtils.WithAgentInGroups(QueryUtils.CreateCriteria<AgentPoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
							.Add(Restrictions.WhereNot(() => agentUpdate.IsInstalled))
							.Add(Restrictions.Where(() => agentUpdate.Status != AgentUpdateStatus.Installed))
							.Add(Restrictions.Where(() => agentUpdate.Status != AgentUpdateStatus.Installing)), () => agentUpdate.Agent, () => agent), groups, includeUnassigned), () => agentUpdate.Update, () => update),
							updatesIds)
							.SetProjection(Projections.ProjectionList()
								.Add(Projections.Property(() => update.Identifier).WithAlias(() => model.Identifier))
								.Add(Projections.SubQuery(localizationQuery).WithAlias(() => model.Title))
								.Add(Projections.Property(() => agent.AgentIdentifier).WithAlias(() => model.AgentIdentifier))
								.Add(Projections.Property(() => agent.MachineName).WithAlias(() => model.MachineName))
								.Add(Projections.Property(() => agent.IpAddress).WithAlias(() => model.IpAddress)))
							.SetResultTransformer(Transformers.AliasToBean<AgentUpdateModel>()).List<AgentUpdateModel>();
		}

		/// <summary>
		/// The status set that counts as deployable: Available, Failed, Timeout, Pending, Booted,
		/// Blocked. The alias expression lets the same disjunction apply to whichever
		/// AgentUpdatePoco alias the caller uses.
		/// </summary>
		private static ICriterion GetAvailableUpdatesCriterion(System.Linq.Expressions.Expression<Func<AgentUpdatePoco>> alias)
		{
			return new NHibernate.Criterion.Disjunction()
								.Add(Restrictions.Eq(QueryUtils.GetPropertyProjection(alias, (AgentUpdatePoco x) => x.Status), AgentUpdateStatus.Available))
								.Add(Restrictions.Eq(QueryUtils.GetPropertyProjection(alias, (AgentUpdatePoco x) => x.Status), AgentUpdateStatus.Failed))
								.Add(Restrictions.Eq(QueryUtils.GetPropertyProjection(alias, (AgentUpdatePoco x) => x.Status), AgentUpdateStatus.Timeout))
								.Add(Restrictions.Eq(QueryUtils.GetPropertyProjection(alias, (AgentUpdatePoco x) => x.Status), AgentUpdateStatus.Pending))
								.Add(Restrictions.Eq(QueryUtils.GetPropertyProjection(alias, (AgentUpdatePoco x) => x.Status), AgentUpdateStatus.Booted))
								.Add(Restrictions.Eq(QueryUtils.GetPropertyProjection(alias, (AgentUpdatePoco x) => x.Status), AgentUpdateStatus.Blocked));
		}

		/// <summary>
		/// Single-update form of GetAgentsUpdates: the same deployable-status, not-installed,
		/// enrolled and EULA rules, with the update matched by one identifier.
		/// </summary>
		public IList<AgentUpdatePoco> Get(Guid updateId, Guid[] agentsIds)
		{
			AgentUpdatePoco entity = null;
			AgentPoco agentEntity = null;
			UpdatePoco updateEntity = null;
			return QueryUtils.List<AgentUpdatePoco>(
				QueryUtils.ApplyAgentEnrolledRestriction(
					QueryUtils.CreateCriteria<UpdatePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
						QueryUtils.CreateQuery<AgentUpdatePoco>(() => entity), () => entity.Agent, () => agentEntity),
						() => entity.Update, () => updateEntity), () => agentEntity)
							 .Add(Restrictions.Eq(Projections.Property(() => entity.IsInstalled), false))
							 .Add(GetAvailableUpdatesCriterion(() => entity))
							 .Add(QueryUtils.In(() => agentEntity.AgentIdentifier, agentsIds))
							 .Add(Restrictions.Eq(Projections.Property(() => updateEntity.Identifier), updateId))
							 .Add(Restrictions.Eq(Projections.Property(() => updateEntity.EulaAccepted), true)),
				() => entity, Session);
		}

		/// <summary>
		/// All not-installed updates of one agent, matched by target.Id. Failures are logged and
		/// give an empty list, so an error looks the same as having no updates.
		/// </summary>
		public IList<AgentUpdatePoco> GetUpdates(AgentPoco target)
		{
			try
			{
				AgentUpdatePoco agentUpdate = null;
				AgentPoco agent = null;
				return QueryUtils.CreateCriteria<AgentPoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
						.Add(Restrictions.WhereNot(() => agentUpdate.IsInstalled)),
						() => agentUpdate.Agent, () => agent)
						.Add(Restrictions.Where(() => agent.Id == target.Id))
						.List<AgentUpdatePoco>();
			}
			catch (Exception e)
			{
				_logger.Error($"Unable to get updates for agent {target.AgentIdentifier}", e);
				return new List<AgentUpdatePoco>();
			}
		}

		/// <summary>
		/// Same as the per-agent overload, but for every agent WithAgentInGroups admits. Errors
		/// return an empty list.
		/// </summary>
		public IList<AgentUpdatePoco> GetUpdates(GroupManual[] groups, bool includeUnassigned)
		{
			try
			{
				AgentUpdatePoco agentUpdate = null;
				AgentPoco agent = null;
				return QueryUtils.WithAgentInGroups(QueryUtils.CreateCriteria<AgentPoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
						.Add(Restrictions.WhereNot(() => agentUpdate.IsInstalled)),
						() => agentUpdate.Agent, () => agent), groups, includeUnassigned).List<AgentUpdatePoco>();
			}
			catch (Exception e)
			{
				_logger.Error($"Unable to get updates for agents in matching groups", e);
				return new List<AgentUpdatePoco>();
			}
		}

		/// <summary>
		/// Queue is read in Id order, so the lowest Id comes first. The item is only read, not
		/// removed. Returns null when the queue is empty.
		/// </summary>
		public PatchManagementQueueItemPoco GetNextItem()
		{
			PatchManagementQueueItemPoco item = null;
			return QueryUtils.CreateCriteria<PatchManagementQueueItemPoco>(Session, () => item)
				.SetMaxResults(1).AddOrder(Order.Asc(Projections.Property(() => item.Id))).UniqueResult<PatchManagementQueueItemPoco>();
		}

		/// <summary>
		/// True when at least one queue item carries this agent's Id. The row count query always
		/// returns exactly one row.
		/// </summary>
		public bool AlreadyHaveItems(AgentPoco agent)
		{
			PatchManagementQueueItemPoco item = null;
			return QueryUtils.CreateCriteria<PatchManagementQueueItemPoco>(Session, () => item)
				.SetProjection(Projections.RowCount())
				.SetMaxResults(1)
				.Add(Restrictions.Where(() => item.AgentId == agent.Id))
				.UniqueResult<int>() > 0;
		}

		/// <summary>
		/// Agent updates for the given update that are blocked on EulaNotAccepted. Errors are
		/// logged and give an empty list.
		/// </summary>
		public IList<AgentUpdatePoco> GetAgentsUpdatesNeedEula(Guid updateId)
		{
			try
			{
				AgentUpdatePoco agentUpdate = null;
				AgentPoco agent = null;
				UpdatePoco update = null;
				return QueryUtils.CreateCriteria<UpdatePoco>(QueryUtils.CreateCriteria<AgentPoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate),
						() => agentUpdate.Agent, () => agent),
						() => agentUpdate.Update, () => update).Add(Restrictions.Eq(Projections.Property(() => update.Identifier), updateId))
							.Add(Restrictions.Eq(Projections.Property(() => agentUpdate.Status), AgentUpdateStatus.EulaNotAccepted))
							.List<AgentUpdatePoco>();
			}
			catch (Exception ex)
			{
				_logger.Error($"Unable to get matching updates for agent using identifier {updateId}", ex);
				return new List<AgentUpdatePoco>();
			}
		}

		/// <summary>
		/// UniqueResult throws if the agent has several info rows. It returns null when it has
		/// none.
		/// </summary>
		public PatchManagementAgentInfoPoco GetAgentInformation(AgentPoco agent)
		{
			PatchManagementAgentInfoPoco agentInfos = null;
			return QueryUtils.CreateCriteria<PatchManagementAgentInfoPoco>(Session, () => agentInfos)
				.Add(Restrictions.Eq(Projections.Property(() => agentInfos.Agent), agent))
				.UniqueResult<PatchManagementAgentInfoPoco>();
		}


		/// <summary>
		/// A null agent throws ArgumentNullException before the try block, so the caller sees it.
		/// An unsupported deployment action throws inside the try, so it is caught, logged, and
		/// returns null.
		/// </summary>
		public int? CountUpdates(AgentPoco agent, UpdateType updateType, DeploymentAction deployment)
		{
			if (agent == null) throw new ArgumentNullException(nameof(agent));
			try
			{
				AgentUpdatePoco agentUpdate = null;
				UpdatePoco update = null;
				ICriterion deploymentCriterion;
				if (deployment == DeploymentAction.Install || deployment == DeploymentAction.Uninstall) deploymentCriterion = Restrictions.Eq(Projections.Property(() => update.DeploymentAction), deployment);
				else throw new NotSupportedException($"Unable to add criterion on unsupported deployment action {deployment}");
				// Counts the agent's pending rows (not installed, status not Installed) of the
				// given update type and deployment action. RowCount always yields one row.
				return QueryUtils.CreateCriteria<UpdatePoco>(QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdate)
								.Add(Restrictions.Eq(Projections.Property(() => agentUpdate.IsInstalled), false))
								.Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agentUpdate.Status), AgentUpdateStatus.Installed)))
								.Add(Restrictions.Eq(Projections.Property(() => agentUpdate.Agent), agent)), () => agentUpdate.Update, () => update)
							.Add(Restrictions.Eq(Projections.Property(() => update.UpdateType), updateType))
							.Add(deploymentCriterion)
							.SetProjection(Projections.RowCount())
							.UniqueResult<int>();
			}
			catch (Exception e)
			{
				_logger.Error($"Unable to get driver updates for agent {agent.AgentIdentifier}", e);
				return null;
			}
		}

		/// <summary>
		/// Eligible agents (not removed, enrolled, full licence, at least the minimal version) for
		/// which no PatchManagementAgentInfoPoco row exists. The NOT EXISTS subquery correlates on
		/// agent.Id.
		/// </summary>
		public IList<AgentPoco> GetAllAgentsForMigration()
		{
			try
			{
				AgentPoco agent = null;
				var subQuery = DetachedCriteria.For<PatchManagementAgentInfoPoco>()
					.Add(Restrictions.EqProperty(Projections.Property(() => agent.Id), Projections.Property<PatchManagementAgentInfoPoco>(x => x.Agent)))
					.SetProjection(Projections.Id());
				return QueryUtils.CreateCriteria<AgentPoco>(Session, () => agent)
					.Add(Restrictions.WhereNot(() => agent.Removed))
					.Add(Restrictions.Eq(Projections.Property(() => agent.EnrollementState), EnrollementState.Enrolled))
					.Add(Restrictions.Eq(Projections.Property(() => agent.Licence), LicenseType.Full))
					.Add(Restrictions.Ge(QueryUtils.GetVersionNumberProjection(Projections.Property(() => agent.DeviceAgentVersion)), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion)))
					.Add(Subqueries.NotExists(subQuery))
					.List<AgentPoco>();
			}
			catch (Exception e)
			{
				_logger.Error("Unable to get all agents that need to be migrated", e);
				return new List<AgentPoco>();
			}
		}

		/// <summary>
		/// Property keys carry the entity name as a prefix. An unrecognised key returns false
		/// without querying. Date is cast to text for the LIKE match, so its format depends on the
		/// database.
		/// </summary>
		public bool HavingInstalledUpdate(AgentPoco agent, string property, string value)
		{
			UpdateHistoryEntryPoco entry = null;
			IProjection propertyProjection;
			switch (property)
			{
				case "UpdateHistoryEntryPoco.KBArticle":
					propertyProjection = Projections.Property(() => entry.KBArticle);
					break;
				case "UpdateHistoryEntryPoco.Title":
					propertyProjection = Projections.Property(() => entry.Title);
					break;
				case "UpdateHistoryEntryPoco.Date":
					propertyProjection = Projections.Cast(NHibernateUtil.String, Projections.Property(() => entry.Date));
					break;
				default:
					return false;
			}
			// Correlated subquery that gives the latest Date among the agent's entries for the
			// same update. Only an entry holding that latest date can match, so an older success
			// followed by a newer entry is ignored.
			var subQuery = Projections.SubQuery(DetachedCriteria.For<UpdateHistoryEntryPoco>()
					.Add(Restrictions.EqProperty(Projections.Property<UpdateHistoryEntryPoco>(x => x.Agent), Projections.Property(() => entry.Agent)))
					.Add(Restrictions.EqProperty(Projections.Property<UpdateHistoryEntryPoco>(x => x.UpdateIdentifier), Projections.Property(() => entry.UpdateIdentifier)))
					.AddOrder(Order.Desc(Projections.Property<UpdateHistoryEntryPoco>(x => x.Date)))
					.SetProjection(Projections.Property<UpdateHistoryEntryPoco>(x => x.Date))
					.SetMaxResults(1));
			// value must not be null, because Replace is called on it. Each * becomes % and
			// MatchMode.Anywhere wraps the text in % as well. For example, KB50* matches any entry
			// whose property contains KB50.
			var count = QueryUtils.CreateCriteria<UpdateHistoryEntryPoco>(Session, () => entry)
				.Add(Restrictions.Where(() => entry.Agent == agent))
				.Add(Restrictions.Where(() => entry.Operation == UpdateOperation.Install))
				.Add(Restrictions.Eq(Projections.Property(() => entry.ResultCode), OperationResultCode.Succeeded))
				.Add(Restrictions.EqProperty(Projections.Property(() => entry.Date), subQuery))
				.Add(Restrictions.Like(propertyProjection, value.Replace("*", "%"), MatchMode.Anywhere))
				.SetProjection(Projections.RowCount())
				.SetMaxResults(1)
				.UniqueResult<int>();
			return count > 0;
		}

		/// <summary>
		/// Distinct non-null KB article names over all agents' history, in no particular order.
		/// </summary>
		public IList<string> GetAllDistinctKB()
		{
			UpdateHistoryEntryPoco entry = null;
			return QueryUtils.CreateCriteria<UpdateHistoryEntryPoco>(Session, () => entry)
								.Add(Restrictions.IsNotNull(Projections.Property(() => entry.KBArticle)))
								.SetProjection(Projections.Distinct(Projections.Property(() => entry.KBArticle)))
								.List<string>();
		}

		/// <summary>
		/// Driver-deployment agent updates on agents below the minimal version whose update has a
		/// category of type DriverClassification. The join through the Categories collection can
		/// return the same agent update once per matching category.
		/// </summary>
		public IList<AgentUpdatePoco> GetUpdatesClassificationsForMigration()
		{
			try
			{
				AgentUpdatePoco agentUpdateAlias = null;
				AgentPoco agentAlias = null;
				UpdatePoco updateAlias = null;
				WindowsUpdateCategoryPoco categoryAlias = null;
				return QueryUtils.CreateCriteria<WindowsUpdateCategoryPoco>(QueryUtils
						.CreateCriteria<UpdatePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
						QueryUtils.CreateCriteria<AgentUpdatePoco>(Session, () => agentUpdateAlias)
							.Add(Restrictions.Eq(Projections.Property(() => agentUpdateAlias.Category), UpdateCategory.DriverDeployment)), () => agentUpdateAlias.Agent, () => agentAlias)
								.Add(Restrictions.Lt(QueryUtils.GetVersionNumberProjection(Projections.Property(() => agentAlias.DeviceAgentVersion)), QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion))), () => agentUpdateAlias.Update, () => updateAlias),
						() => updateAlias.Categories, () => categoryAlias)
								.Add(Restrictions.Eq(Projections.Property(() => categoryAlias.Type), CategoryType.DriverClassification)).List<AgentUpdatePoco>();
			}
			catch (Exception e)
			{
				_logger.Error("Unable to get agent updates for migrating classification", e);
				return new List<AgentUpdatePoco>();
			}
		}

		/// <summary>
		/// Removes the agent's history entries whose thumbprint has the 8-4-4-4-12 hyphenated shape
		/// of a Guid string.
		/// </summary>
		public void DeleteAllHistoryEntriesWithFingerprints(AgentPoco agent)
		{
			DeleteAllHistoryEntriesMatchingThumbprints(agent, isGuid: true);
		}

		/// <summary>
		/// Removes the agent's history entries whose thumbprint does not have that Guid shape.
		/// </summary>
		public void DeleteAllHistoryEntriesWithThumbprints(AgentPoco agent)
		{
			DeleteAllHistoryEntriesMatchingThumbprints(agent, isGuid: false);
		}

		private void DeleteAllHistoryEntriesMatchingThumbprints(AgentPoco agent, bool isGuid)
		{
			var likeOperator = (isGuid ? "LIKE" : "NOT LIKE");
			// Each underscore matches exactly one character, so the pattern matches any
			// 36-character value with hyphens at positions 9, 14, 19 and 24. A NULL thumbprint
			// satisfies neither LIKE nor NOT LIKE, so neither variant deletes it.
			var sql = string.Format("DELETE FROM {0} WHERE Agent_id = {1} AND Thumbprint {2} '________-____-____-____-____________'", "wp_pm_wu_agent_history_entry", agent.Id, likeOperator);
			var affectedRows = Session.CreateSQLQuery(sql).ExecuteUpdate();
			if (affectedRows >= 0)
			{
				_logger.Debug($"{affectedRows} history entries deleted for agent {agent.Id}");
			}
			else
			{
				_logger.Error($"Unable to delete some history entries for agent {agent.Id}");
			}
			// Flush and Clear run after the statement as in DeleteHistoryEntries, detaching
			// everything the session had loaded.
			Session.Flush();
			Session.Clear();
		}

		/// <summary>
		/// Quick-report rows for Windows agents, scoped by ApplyBreadcrumb to the breadcrumb group
		/// or device, and joined to their history entries.
		/// </summary>
		public IList<WindowsUpdatesHistoryModel> GetWindowsUpdatesHistory(DateTime? startDate, DateTime? endDate, int? breadcrumbGroup, Guid breadcrumbDevice)
		{
			WindowsUpdatesHistoryModel model = null;
			WindowsUpdatesHistoryQuickReportPoco entity = null;
			WindowsUpdatesHistoryEntryViewPoco historyEntity = null;
			try
			{
				var criteria =
					QueryUtils.ApplyBreadcrumb(
						QueryUtils.CreateCriteria<WindowsUpdatesHistoryEntryViewPoco>(
							QueryUtils.CreateQuery<WindowsUpdatesHistoryQuickReportPoco>(
							 () => entity),
							() => entity.History,
							() => historyEntity),
								() => entity, breadcrumbGroup, breadcrumbDevice)
							.Add(Restrictions.Eq(Projections.Property(() => entity.OSFamily), OSFamily.Windows))
							.SetProjection(Projections.ProjectionList()
								.Add(Projections.Property(() => entity.Id).WithAlias(() => model.AgentId))
								.Add(Projections.Property(() => entity.MachineName).WithAlias(() => model.MachineName))
								.Add(Projections.Property(() => entity.IpAddress).WithAlias(() => model.IpAddress))
								.Add(Projections.Property(() => entity.MacAddress).WithAlias(() => model.MacAddress))
								.Add(BreadcrumbUtils.GetGroupNameSubQuery(() => entity).WithAlias(() => model.GroupName))
								.Add(BreadcrumbUtils.BuildGroupHierarchy(breadcrumbGroup, () => entity, ">").WithAlias(() => model.GroupHierarchy))
								.Add(Projections.Property(() => historyEntity.Date).WithAlias(() => model.Date))
								.Add(Projections.Property(() => historyEntity.KBArticle).WithAlias(() => model.KBArticle))
								.Add(Projections.Property(() => historyEntity.Title).WithAlias(() => model.Title))
								.Add(Projections.Property(() => historyEntity.Description).WithAlias(() => model.Description))
								.Add(Projections.Property(() => historyEntity.Category).WithAlias(() => model.Category))
								.Add(Projections.Property(() => historyEntity.Operation).WithAlias(() => model.Operation))
								.Add(Projections.Property(() => historyEntity.ResultCode).WithAlias(() => model.ResultCode))
								.Add(Projections.Property(() => historyEntity.SupportUrl).WithAlias(() => model.SupportUrl)))
							.SetResultTransformer(Transformers.AliasToBean<WindowsUpdatesHistoryModel>());
				// Both bounds in order give an inclusive Between. When the start is after the end,
				// the first branch fails and the second applies only the start bound; the end is
				// ignored. A lone end bound uses Le.
				if (startDate.HasValue && endDate.HasValue && startDate.Value <= endDate.Value)
				{
					criteria.Add(Restrictions.Between(Projections.Property(() => historyEntity.Date), startDate.Value, endDate.Value));
				}
				else if (startDate.HasValue)
				{
					criteria.Add(Restrictions.Ge(Projections.Property(() => historyEntity.Date), startDate.Value));
				}
				else if (endDate.HasValue)
				{
					criteria.Add(Restrictions.Le(Projections.Property(() => historyEntity.Date), endDate.Value));
				}
				// Any exception, including one raised while running the query, gives an empty list
				// with nothing logged.
				return QueryUtils.List<WindowsUpdatesHistoryQuickReportPoco, WindowsUpdatesHistoryModel>(criteria, () => entity, Session);
			}
			catch (Exception)
			{
				return new List<WindowsUpdatesHistoryModel>();
			}
		}

		/// <summary>
		/// History entries whose title matches either case-insensitive LIKE pattern and whose KB
		/// article is null or empty. The bracketed digit range is character-class syntax that SQL
		/// Server's LIKE understands.
		/// </summary>
		public IList<UpdateHistoryEntryPoco> GetWindowsUpdatesHistoryWithBadTranslation()
		{
			UpdateHistoryEntryPoco entity = null;
			return QueryUtils.CreateCriteria<UpdateHistoryEntryPoco>(Session, () => entity)
				.Add(Restrictions.Or(Restrictions.InsensitiveLike(Projections.Property(() => entity.Title), "%[0-9]_Ko%"), Restrictions.InsensitiveLike(Projections.Property(() => entity.Title), "%Ko[0-9]%")))
				.Add(Restrictions.Or(Restrictions.IsNull(Projections.Property(() => entity.KBArticle)), Restrictions.Eq(Projections.Property(() => entity.KBArticle), string.Empty)))
				.List<UpdateHistoryEntryPoco>();
		}

		#endregion
	}
}

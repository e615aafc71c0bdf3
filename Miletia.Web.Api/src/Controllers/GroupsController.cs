/*
 * Serves HTTP endpoints over the device-group hierarchy. It returns a single group with its
 * breadcrumb ancestry and children, group trees expanded down to a current group, per-group
 * dashboard charts (operating systems, patch-management status, missing patches by severity, a
 * 14-day update history) and a paged list of groups with custom fields and agent counts. Group id
 * 0 stands for the user's unassigned devices, and the root group loaded in the constructor stands
 * for "all devices"; both take separate branches from ordinary groups. Users who are neither super
 * admin nor hold all-group rights get a scope of group ids that restricts every DAO query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using Miletia.Common;
using Miletia.Common.Api;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;
using Miletia.Dao.Models;
using Miletia.Dao.Models.CustomFields;
using Miletia.Dao.Models.Groups;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Utils;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Models.Chart;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Api.Miscellaneous;
using Miletia.Web.Api.Models;
using Miletia.Web.Api.Models.Groups;
using Miletia.Web.Api.Models.PatchManagement;
using Http = Miletia.Web.Api.Miscellaneous.Http;

namespace Miletia.Web.Api.Controllers
{
	public class GroupsController : Interfaces.WebApiController
	{

		private readonly ILogger _logger;
		/// <summary>
		/// Loaded once per controller instance; GetGroup compares requested groups to it with == to
		/// skip the access check and to label the group as "all devices".
		/// </summary>
		private readonly GroupManual _rootGroup;

		public GroupsController(HttpContext context) : base(context)
		{
			_logger = Logger.GetLogger(this);
			_rootGroup = _daoGroupManual.GetRootGroup();
		}

		[WebApiRoute(RouteUrl = "api/groups/{groupId}", Verbs = Http.GET)]
		[Constraint("groupId", "^[0-9]+$")]
		public IApiResult GetGroup(int groupId)
		{
			_logger.Debug($"Get the group with groupId:{groupId}");

			// Id 0 is treated as the unassigned pseudo-group only for users with HasUnassigned;
			// for others it falls through to a normal lookup of id 0.
			if (groupId == 0 && _user.HasUnassigned)
			{
				var unassigned = new GroupModel
				{
					Id = 0,
					Name = Localization.Instance["GroupsController_Unassigned"],
					Type = GroupType.Unassigned,
					Ancestry = new GroupModel[] { GetAllDevices() }
				};

				return ApiResult.Use(unassigned, HttpStatusCode.OK);
			}


			var group = _daoGroupManual.Get(groupId);
			if (group == null)
			{
				var notFoundMessage = string.Format(Localization.Instance[@"Breadcrumb_GroupNotFound"], groupId);

				_logger.Error(notFoundMessage);
				return new ApiResultCode(HttpStatusCode.NotFound, notFoundMessage);
			}

			// The root group bypasses CanAccessToGroup, so every user can open it.
			if (group != _rootGroup && !_user.CanAccessToGroup(group))
			{
				var notAllowedMessage = string.Format(Localization.Instance[@"Breadcrumb_GroupNotAllowed"], _user.Login,
					group.Id);
				_logger.Error(notAllowedMessage);
				return new ApiResultCode(HttpStatusCode.Forbidden, notAllowedMessage);
			}

			// Type is chosen in order: root gives Organization, a GroupActiveDirectory gives
			// ActiveDirectory, anything else gives Group.
			var model = new GroupModel
			{
				Id = group.Id,
				Name = group == _rootGroup ? Localization.Instance[@"GroupsController_all_devices"] : @group.Name,
				Type = group == _rootGroup ? GroupType.Organization
					: group is GroupActiveDirectory
						? GroupType.ActiveDirectory
						: GroupType.Group
			};

			// The root gets no breadcrumb, and children are loaded for any non-zero id, so an id-0
			// group reaching this point has neither children nor ancestry.
			if (group != _rootGroup) model.Ancestry = GetAncestry(group);
			if (group.Id != 0) model.Children = GetChildren(group);

			return ApiResult.Use(model, HttpStatusCode.OK);
		}

		private GroupModel GetAllDevices()
		{
			return new GroupModel
			{
				Id = _rootGroup.Id,
				Name = Localization.Instance[@"GroupsController_all_devices"],
				Type = GroupType.Organization
			};
		}

		/// <summary>
		/// Builds the breadcrumb from the top down. It walks Parent links upward and stops at the
		/// first ancestor the user cannot access. Each model is inserted at index 0 so the nearest
		/// parent ends up last, and the all-devices node is prepended at the very end. Example: C
		/// under B under A, where the user can access B but not A; for C the result is [AllDevices,
		/// B].
		/// </summary>
		private GroupModel[] GetAncestry(GroupManual group)
		{
			IList<GroupModel> groups = new List<GroupModel>();
			var ancestor = group.Parent;
			if (ancestor != null)
				while (ancestor != null && _user.CanAccessToGroup(ancestor))
				{
					var ancestorModel = new GroupModel
					{
						Id = ancestor.Id,
						Name = ancestor.Name,
						Type = group is GroupActiveDirectory
							? GroupType.ActiveDirectory
							: GroupType.Group
					};
					groups.Insert(0, ancestorModel);
					ancestor = ancestor.Parent;
				}

			var rootGroup = GetAllDevices();
			groups.Insert(0, rootGroup);

			return groups.ToArray();
		}

		private GroupModel[] GetChildren(GroupManual group)
		{
			if (group == null) throw new ArgumentNullException(nameof(group));

			int[] scope = null;
			// A null scope means no restriction; otherwise the user's scope ids limit which
			// children come back.
			if (!_user.IsSuperAdmin() && !ManagerCommon.hasAllGroupRights(_user)) scope = _user.GetScope();

			return _daoGroupManual.GetChildrenGroups(group.Id, scope, true).ToArray();
		}

		[WebApiRoute(RouteUrl = "api/groups", Verbs = Http.GET)]
		public IApiResult GetAllGroupsForTree(int current)
		{
			_logger.Debug($"Get the groups tree containing groupId:{current}");
			var organization =
				_daoGroupManual.GetGroup(_user, _rootGroup, false).ConvertToTree(_rootGroup, current, false);
			// When the current group is the root, the organization tree from ConvertToTree is
			// returned as is, without the scoped root children added below.
			if (current == _rootGroup.Id) return ApiResult.UseModel(organization);

			var ancestors = new int[] { };
			if (current != 0)
			{
				var currentGroup = _daoGroupManual.Get(current);
				if (currentGroup != null)
					ancestors = GetAncestry(currentGroup).Select(x => x.Id).ToArray();
			}

			organization.State = ItemState.Open;
			IList<TreeItem> groups = new List<TreeItem>();

			int[] scope = null;
			if (!_user.IsSuperAdmin() && !ManagerCommon.hasAllGroupRights(_user)) scope = _user.GetScope();

			// Root children are sorted by name; an ancestor of current gets opened and receives
			// its subtree recursively.
			foreach (var group in _daoGroupManual.GetRootChildren(scope, true).OrderBy(x => x.Name).ToArray())
			{
				var groupTree = group.ConvertToTree(_rootGroup, current, isRoot: true);
				if (ancestors.Contains(group.Id))
				{
					groupTree.State = ItemState.Open;
					groupTree.Children = GetChildrenForTree(group.Id, scope, ancestors, current);
				}

				groups.Add(groupTree);
			}

			// The unassigned node is always appended after the named groups.
			if (_user.HasUnassigned)
			{
				var unassigned = _daoGroupManual.GetUnassignedGroup(_user)
					.ConvertToTree(_rootGroup, current, isRoot: false);
				groups.Add(unassigned);
			}

			organization.Children = groups.ToArray();
			return ApiResult.UseModel(organization);
		}

		/// <summary>
		/// Lists one level of children sorted by name and recurses only into ids found in
		/// ancestors. Without ancestors (as from GetGroupsForTree) it returns a single level. It
		/// returns null rather than an empty array when there are no children, so leaf nodes carry
		/// null Children.
		/// </summary>
		private TreeItem[] GetChildrenForTree(int groupId, int[] scope, int[] ancestors = null, int? current = null)
		{
			IList<TreeItem> groups = new List<TreeItem>();
			foreach (var childrenGroup in _daoGroupManual.GetChildrenGroups(groupId, scope, true)
				.OrderBy(x => x.Name).ToArray())
			{
				var groupTree = childrenGroup.ConvertToTree(_rootGroup, current, false);
				if (ancestors != null && ancestors.Contains(childrenGroup.Id))
				{
					groupTree.State = ItemState.Open;
					groupTree.Children = GetChildrenForTree(childrenGroup.Id, scope, ancestors, current);
				}

				groups.Add(groupTree);
			}

			if (groups.Count > 0) return groups.ToArray();
			return null;
		}

		[WebApiRoute(RouteUrl = "api/groups/{groupId}/children", Verbs = Http.GET)]
		[Constraint("groupId", "^[0-9]+$")]
		public IApiResult GetGroupsForTree(int groupId)
		{
			_logger.Debug($"Get the children of groupId:{groupId} for groups tree");

			// Id 0 is the unassigned pseudo-group, which has no descendants, so the request is
			// answered with 400.
			if (groupId == 0)
			{
				var message = Localization.Instance[@"Breadcrumb_NoDescendantsForUnassigned"];
				_logger.Error(message);
				return new ApiResultCode(HttpStatusCode.BadRequest, message);
			}

			int[] scope = null;
			// For a non-root group the scope comes from GetScope, while the root branch below
			// builds it from the ids in GroupsGranted instead.
			if (groupId != _rootGroup.Id)
			{
				if (!_user.IsSuperAdmin() && !ManagerCommon.hasAllGroupRights(_user)) scope = _user.GetScope();
				// The model is null when the group has no visible children.
				return ApiResult.UseModel(GetChildrenForTree(groupId, scope));
			}

			IList<TreeItem> groups = new List<TreeItem>();
			if (!_user.IsSuperAdmin() && !ManagerCommon.hasAllGroupRights(_user))
				scope = _user.GroupsGranted?.Select(x => x.Id).ToArray();

			foreach (var group in _daoGroupManual.GetRootChildren(scope, true).OrderBy(x => x.Name).ToArray())
			{
				var groupTree = group.ConvertToTree(_rootGroup, null, true);
				groups.Add(groupTree);
			}

			if (_user.HasUnassigned)
			{
				var unassigned =
					_daoGroupManual.GetUnassignedGroup(_user).ConvertToTree(_rootGroup, null, false);
				groups.Add(unassigned);
			}

			return ApiResult.UseModel(groups);
		}

		[WebApiRoute(RouteUrl = "api/groups/{groupId}/operating-systems", Verbs = Http.GET,
			AllowedUserTypes = ApiUserType.User)]
		[Constraint("groupId", "^[0-9]+$")]
		public IApiResult GetDevicesOperatingSystems(int groupId)
		{
			// ProcessWithGroup resolves groupId, runs this handler with the group list and an
			// include-unassigned flag, and returns a non-null error result on failure. Each
			// returned row holds the OS name at [0] and its device count at [1].
			GroupActionHandler<IList<object[]>> groupAction = (groups, includeUnassigned) =>
				(IList<object[]>)_daoAgent.CountOperatingSystemsInGroups(groups, includeUnassigned, ExcludeAndroidAgents);

			var errorResult = ProcessWithGroup(groupId, groupAction, out IList<object[]> result);
			if (errorResult != null) return errorResult;

			IList<DoughnutData<int>> list = new List<DoughnutData<int>>();
			foreach (var item in result)
			{
				// A null OS name is shown as the localized "Unspecified" label; the (int) cast
				// unboxes, so item[1] must hold a boxed int.
				var doughnutItem = new DoughnutData<int>((item[0] as string) ?? Localization.Instance[@"Dashboard_OperatingSystemsChart_Unspecified"], (int)item[1]);
				list.Add(doughnutItem);
			}

			return ApiResult.Use(list, HttpStatusCode.OK);
		}

		[WebApiRoute(RouteUrl = "api/groups/{groupId}/patch-management-status", Verbs = Http.GET,
			AllowedUserTypes = ApiUserType.User)]
		[Constraint("groupId", "^[0-9]+$")]
		public IApiResult GetDevicesPatchManagementStatus(int groupId)
		{
			GroupActionHandler<IList<DeviceStatus>> groupAction = (groups, includeUnassigned) =>
				_daoAgent.GetDevicesStatus(groups, includeUnassigned, ExcludeAndroidAgents);

			var errorResult = ProcessWithGroup(groupId, groupAction, out IList<DeviceStatus> devicesStatus);
			if (errorResult != null) return errorResult;

			var notCompatibleAgent = 0;
			var outdatedAgent = 0;
			var outdatedInventory = 0;
			var wuServiceDisabled = 0;
			var noSearch = 0;
			var searchFailed = 0;
			var updatesAvailable = 0;
			var optionalUpdatesAvailable = 0;
			var noUpdatesAvailable = 0;

			// Each device lands in exactly one bucket, the first that matches in this order: not
			// Windows, agent too old or unparsable, no service flag reported, service disabled,
			// never searched, search failed, updates available, optional updates only, none.
			// Example: a Windows device with a recent agent, service enabled, a successful search,
			// UpdatesAvailable 0 and OptionalUpdatesAvailable 3 counts as
			// optionalUpdatesAvailable.
			foreach (var device in devicesStatus)
			{
				if (device.OSFamily != OSFamily.Windows)
				{
					++notCompatibleAgent;
					continue;
				}

				// Version.TryParse fails on null and on single-component strings such as "7", and
				// those devices are counted as outdated too.
				if (!Version.TryParse(device.AgentVersion, out var agentVersion) ||
				    agentVersion < GlobalManagerData.PatchManagementMinimalVersion)
				{
					++outdatedAgent;
					continue;
				}

				if (null == device.WindowsUpdateServiceDisabled)
				{
					++outdatedInventory;
					continue;
				}

				if ((bool)device.WindowsUpdateServiceDisabled)
				{
					++wuServiceDisabled;
					continue;
				}

				if (null == device.LastSearchSucceeded)
				{
					++noSearch;
					continue;
				}

				if (device.LastSearchSucceeded != UpdatesCheckStatus.Success)
				{
					++searchFailed;
					continue;
				}

				// Null or zero required updates fall through to the optional-updates check, and
				// then to "no updates".
				if (device.UpdatesAvailable != null)
				{
					if (device.UpdatesAvailable > 0)
					{
						++updatesAvailable;
						continue;
					}
				}

				if (device.OptionalUpdatesAvailable != null)
				{
					if (device.OptionalUpdatesAvailable > 0)
					{
						++optionalUpdatesAvailable;
						continue;
					}
				}

				++noUpdatesAvailable;
			}

            // The first three buckets are emitted only when relevant. The remaining six are always
            // emitted, even at zero, so the chart keeps a stable set of categories. Labels are
            // resource keys, not localized text.
            var result = new List<ChartItem<int>>();
            if (notCompatibleAgent > 0)
            {
                result.Add(new ChartItem<int>(
                    "PatchManagement_Dashboard_Status_NotCompatibleAgent", notCompatibleAgent));
            }
            if (outdatedAgent > 0)
			{
				result.Add(new ChartItem<int>(
                    "PatchManagement_Dashboard_Status_OutdatedAgent", outdatedAgent));
			}
			if (outdatedAgent > 0 || outdatedInventory > 0) // Include outdated agents because they would not have been reported during an inventory
			{
                result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_OutdatedInventory", outdatedInventory));
            }
            result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_WindowsUpdateServiceDisabled",
                wuServiceDisabled));
            result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_SearchNotYetRan", noSearch));
            result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_SearchFailed", searchFailed));
            result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_UpdatesAvailable",
                updatesAvailable));
            result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_OptionalUpdatesAvailable",
                optionalUpdatesAvailable));
            result.Add(new ChartItem<int>("PatchManagement_Dashboard_Status_NoUpdateAvailable",
                noUpdatesAvailable));
            return ApiResult.Use(result, HttpStatusCode.OK);
		}

		[WebApiRoute(RouteUrl = "api/groups/{groupId}/patch-management-history", Verbs = Http.GET,
			AllowedUserTypes = ApiUserType.User)]
		[Constraint("groupId", "^[0-9]+$")]
		[Authorize(Roles = "patch_management_right")]
		public IApiResult GetHistory(int groupId, string firstDay = null, string utcDayStarts = null)
		{
			// Requests without a resolved user are rejected before any date handling.
			if (_user == null)
			{
				return ApiResult.BadRequest;
			}

			// By default the window is 14 UTC days ending today, so minDate is today minus 13
			// days. There are 15 midnight boundaries, from minDate through tomorrow, one more than
			// the number of days, marking the start and end of each day.
			const int days = 14;
			var minDate = DateTime.UtcNow.Date.AddDays(-(days - 1));
			IList<DateTime> boundaries = new List<DateTime>();

			// Supplying either browser parameter switches to browser-local day boundaries, and
			// then both must validate or the request gets 400.
			if (firstDay != null || utcDayStarts != null)
			{
				if (!TryGetBrowserHistoryDays(firstDay, utcDayStarts, days, out minDate, out boundaries))
				{
					return ApiResult.BadRequest;
				}
			}
			else
			{
				for (var i = 0; i <= days; i++)
				{
					boundaries.Add(minDate.AddDays(i));
				}
			}

			var daoPatchManagement = _daoContext.Create<DaoPatchManagement>();
			// The dispatcher picks one action by groupId. The unassigned action passes 0, the root
			// action passes null and a single group passes its own id, all with the same window
			// and boundaries.
			var apiDispatcher = new GroupApiDispatcher<IList<PatchManagementHistoryEntry>>(_daoGroupManual, _user)
			{
				UnassignedGroupAction = () =>
					daoPatchManagement.GetRecentUpdatesSummary(0, minDate,
						boundaries),
				RootGroupAction = () =>
					daoPatchManagement.GetRecentUpdatesSummary(null, minDate,
						boundaries),
				SingleGroupAction = group =>
					daoPatchManagement.GetRecentUpdatesSummary(group.Id, minDate, boundaries)
			};

			// A failed dispatch with no ApiResult falls through, and a null Result then becomes an
			// empty summary, which yields a chart with dates but no datasets.
			if (!apiDispatcher.TryDispatch(groupId))
			{
				var dispatchResult = apiDispatcher.ApiResult;
				if (dispatchResult != null)
				{
					return dispatchResult;
				}
			}

			var summary = apiDispatcher.Result ?? new PatchManagementHistoryEntry[0];
			// Indexing this map later throws KeyNotFoundException for any result code that is not
			// listed here.
			var colorsByResultCode = new Dictionary<OperationResultCode, string>
			{
				{OperationResultCode.NotStarted, "#6c757d"},
				{OperationResultCode.InProgress, "#17a2b8"},
				{OperationResultCode.Succeeded, "#28a745"},
				{OperationResultCode.SucceededWithErrors, "#007bff"},
				{OperationResultCode.Failed, "#dc3545"},
				{OperationResultCode.Aborted, "#ffc107"}
			};

			var dates = new List<DateTime>();
			// Dates run from newest to oldest: minDate+13 down to minDate, giving 14 entries,
			// which is also the order of the chart's x-axis labels.
			for (var day = minDate.AddDays(days - 1); day.Date >= minDate; day = day.AddDays(-1))
			{
				dates.Add(day.Date);
			}

			var datasets = new List<IChartItem>();
			// Summary rows form one dataset per result code, each holding one count per date.
			foreach (var entry in summary.GroupBy(x => x.ResultCode).ToArray())
			{
				var entries = entry.ToArray();

				var updatesPerDate = new List<int>(dates.Count);
				foreach (var date in dates)
				{
					// A date with no entry counts as 0, and SingleOrDefault throws if two entries
					// share a date within one result code.
					var updates = entries.SingleOrDefault(x => x.Date == date)?.Updates ?? 0;
					updatesPerDate.Add(updates);
				}

				var dataset = new ChartItem<int[]>
				{
					Label =
						Localization.Instance[
							$"PatchManagement_ResultCode_{entry.Key}"],
					Data = updatesPerDate.ToArray(),
					BackgroundColor = colorsByResultCode[entry.Key]
				};
				datasets.Add(dataset);
			}

			// Dates are formatted as yyyy-MM-dd with the invariant culture, so the labels do not
			// depend on server locale.
			return ApiResult.Use(new BarGraphModel(dates.Select(x => x.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), datasets),
				HttpStatusCode.OK);
		}

		/// <summary>
		/// Validates the browser-supplied window. firstDay must be yyyy-MM-dd and becomes minDate.
		/// utcDayStarts must hold exactly days+1 comma-separated UTC timestamps
		/// (yyyy-MM-ddTHH:mm:ss.fffZ) whose consecutive gaps stay within 22–26 hours. Any failure
		/// returns false, and the caller answers 400.
		/// </summary>
		private static bool TryGetBrowserHistoryDays(
			string firstDay,
			string utcDayStarts,
			int days,
			out DateTime minDate,
			out IList<DateTime> boundaries)
		{
			boundaries = new List<DateTime>();

			if (!DateTime.TryParseExact(
					firstDay,
					"yyyy-MM-dd",
					System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.None,
					out minDate))
			{
				return false;
			}

			// Rejects a firstDay within `days` of DateTime.MaxValue, so the later AddDays calls on
			// minDate cannot overflow.
			if (minDate > DateTime.MaxValue.Date.AddDays(-days))
			{
				return false;
			}

			if (utcDayStarts == null)
			{
				return false;
			}

			var dayStarts = utcDayStarts.Split(',');
			// With days = 14, exactly 15 timestamps are needed: one start for each day plus the
			// final end.
			if (dayStarts.Length != days + 1)
			{
				return false;
			}

			foreach (var dayStart in dayStarts)
			{
				if (!DateTime.TryParseExact(
						dayStart,
						"yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
						System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
						out var boundary))
				{
					return false;
				}

				// The first boundary has no predecessor, so it is given a nominal 24 hours and
				// always passes the range check.
				var hoursSinceLastBoundary = boundaries.Count == 0
					? 24
					: (boundary - boundaries[boundaries.Count - 1]).TotalHours;

				// DST transition days are 23 or 25 hours long, so allow some tolerance around 24h.
				if (hoursSinceLastBoundary < 22 || hoursSinceLastBoundary > 26)
				{
					return false;
				}

				boundaries.Add(boundary);
			}

			return true;
		}

		[WebApiRoute(RouteUrl = "api/groups/{groupId}/missing-patches-status", Verbs = Http.GET,
			AllowedUserTypes = ApiUserType.User)]
		[Constraint("groupId", "^[0-9]+$")]
		public IApiResult GetMissingPatchesStatus(int groupId)
		{
			GroupActionHandler<IList<object[]>> groupAction = (groups, includeUnassigned) =>
				(IList<object[]>)_daoAgent.GetMissingPatchesStatus(groups, includeUnassigned, ExcludeAndroidAgents);

			var errorResult = ProcessWithGroup(groupId, groupAction, out IList<object[]> patchesStatus);
			if (errorResult != null) return errorResult;

			IDictionary<MSRCSeverity, int?> patchesCountBySeverity = new Dictionary<MSRCSeverity, int?>();
			// Builds one entry per MSRCSeverity value. Severity 0 also collects rows whose
			// severity is null, and a severity with no row maps to null rather than 0. If several
			// rows match, only the first is used.
			foreach (MSRCSeverity severity in Enum.GetValues(typeof(MSRCSeverity)))
			{
				var existingEntry = severity == 0
					? patchesStatus.FirstOrDefault(x => x[0] == null || (MSRCSeverity)x[0] == 0)
					: patchesStatus.FirstOrDefault(x => (x[0] is MSRCSeverity) && (MSRCSeverity)x[0] == severity);
				patchesCountBySeverity.Add(severity, (int?)existingEntry?[1]);
			}

			IList<DoughnutData<int?>> datas = new List<DoughnutData<int?>>();
			// Severities are emitted from highest to lowest enum value, and the zero severity gets
			// the "None" label key.
			foreach (var missingPatchSeverity in patchesCountBySeverity.Keys
				.OrderByDescending(x => x).ToArray())
			{
				if (missingPatchSeverity == 0)
					datas.Add(new DoughnutData<int?>(
						"PatchManagement_Severity_None",
						patchesCountBySeverity[missingPatchSeverity]));
				else
					datas.Add(new DoughnutData<int?>(
						$"PatchManagement_Severity_{missingPatchSeverity}",
						patchesCountBySeverity[missingPatchSeverity]));
			}

			return ApiResult.Use(datas, HttpStatusCode.OK);
		}

		[WebApiRoute(RouteUrl = "api/v1/groups/list", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
		[Authorize(Roles = "deviceGroups_right")]
		public IApiResult GetGroupsCustomFieldsValues(int page = 1, int pageSize = 20)
		{
			// The rate-limit check runs before any paging or data access and returns its own
			// result when it rejects the call.
			if (!TryCheckRateLimit(out var limitResult, 10, 60, false)) return limitResult;

			// Page and pageSize are normalized against 50, the same value that triggers the
			// X-Max-Page-Size header at the end.
			NormalizePagination(ref page, ref pageSize, 50);
			_logger.Debug($"Get all groups with their custom fields and values");

			int[] scope = null;
			if (!_user.IsSuperAdmin() && !ManagerCommon.hasAllGroupRights(_user))
				scope = _user.GetScope();

			IList<GroupManual> groups;
			int totalCount;

			// A null scope pages over all groups; otherwise only groups in the scope are paged,
			// and totalCount reflects that set.
			if (scope == null)
			{
				groups = _daoGroupManual.GetAllPaged(page, pageSize, out totalCount);
			}
			else
			{
				groups = _daoGroupManual.GetGroupsPaged(scope, page, pageSize, out totalCount);
			}

			var daoCF = _daoContext.Create<DaoCustomField>();
			var daoAgent = _daoContext.Create<DaoAgent>();

			var groupIds = groups.Select(g => g.Id).ToArray();

			var groupCFsList = new List<GroupCustomFieldsValuesModel>();
			// Custom fields and agent counts are fetched in one batch for the whole page instead
			// of once per group.
			var cfsByGroup = daoCF.GetPublicFieldsForGroups(groups);
			var agentCountsByGroup = daoAgent.GetPublicGroupAgentCounts(groupIds);

			foreach (var group in groups)
			{
				// A null custom-field entry for a group yields an empty CustomFields list rather
				// than null.
				var customFields = cfsByGroup[group.Id];
				var customFieldsModels = new List<CustomFieldValueModel>();

				if (customFields != null)
				{
					foreach (var cf in customFields)
					{
						customFieldsModels.Add(new CustomFieldValueModel
						{
							FieldName = cf.Name,
							Value = cf.Value
						});
					}
				}

				// Groups missing from the counts keep agentCount at its default of 0.
				agentCountsByGroup.TryGetValue(group.Id, out var agentCount);

				// ParentId is null for groups without a Parent.
				groupCFsList.Add(new GroupCustomFieldsValuesModel
				{
					GroupId = group.Id,
					GroupName = group.Name,
					ParentId = group.Parent?.Id,
					CustomFields = customFieldsModels,
					AgentCount = agentCount
				});
			}

			var result = new GroupCustomFieldsValuesPagedModel
			{
				TotalCount = totalCount,
				Page = page,
				PageSize = pageSize,
				Data = groupCFsList
			};

			var response = ApiResult.Use(result, HttpStatusCode.OK);

			// The header is added only when the normalized page size equals 50.
			if (pageSize == 50)
			{
				response.Headers["X-Max-Page-Size"] = 50.ToString();
			}

			return response;
		}
	}
}

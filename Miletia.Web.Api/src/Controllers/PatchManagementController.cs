using System;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Threading.Tasks;
using System.Web;
using Miletia.Common.NativeModels;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Engines.PatchManagement;
using Miletia.Common.Api;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Dao;
using Miletia.Dao.Grids;
using Miletia.Dao.Models.PatchManagement.WindowsUpdate;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Web.Api.Miscellaneous;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using Miletia.Web.Api.Models.PatchManagement;

namespace Miletia.Web.Api.Controllers
{
    public class PatchManagementController : Interfaces.WebApiController
    {
        private readonly PatchManagementEngine _patchManagementEngine;
        private readonly DaoPatchManagement _daoPatchManagement;
        private readonly ILogger _logger;
        private readonly HttpContext _context;

        public PatchManagementController(HttpContext context)
            : base(context)
        {
            _context = context;
            _logger = Logger.GetLogger(this);
            _patchManagementEngine = PatchManagementEngine.Instance;
            _daoPatchManagement = _daoContext.Create<DaoPatchManagement>();
        }

        private void NotifyPatchManagement(AgentPoco agent)
        {
            Task.Run(
                () =>
                {
                    _asyncEngine.RefreshPatchManagement(agent);
                    _asyncEngine.RefreshDevicesList();
                });
        }

        #region Common API

        [WebApiRoute(Verbs = Http.GET, RouteUrl = "api/patch-management/devices/count")]
        public IApiResult CountDevicesInGroup(int groupId = 1)
        {
            var groupApiHandler = new GroupActionHandler<int>(
                (groups, includeUnassigned) => _daoAgent.CountAgentsInGroups(_user, groups, includeUnassigned, ExcludeAndroidAgents)
                );

            int count;
            var result = ProcessWithGroup(groupId, groupApiHandler, out count);
            if (result != null)
                return result;
            return ApiResult.Use(count, HttpStatusCode.OK);
        }

        #endregion

        #region Windows Update API
        #region GET/* user calls

        [WebApiRoute(Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/updates/critical-updates/count")]
        public IApiResult CountCriticalUpdates(Guid deviceId = default(Guid), int groupId = 1)
        {
            UpdatesCounter result;
            if (deviceId != Guid.Empty)
            {
                var agent = _daoAgent.Get(deviceId);
                if (agent == null)
                {
                    return ApiResult.NotFound;
                }

                result = _daoPatchManagement.CountWindowsUpdates(agent, MSRCSeverity.Critical);
            }
            else
            {
                var groupApiHandler = new GroupActionHandler<UpdatesCounter>(
                    (groups, includeUnassigned) => _daoPatchManagement.CountWindowsUpdatesInGroups(groups, includeUnassigned, MSRCSeverity.Critical)
                    );

                var response = ProcessWithGroup(groupId, groupApiHandler, out result);
                if (response != null)
                    return response;
            }

            return ApiResult.Use(result, HttpStatusCode.OK);
        }

        [WebApiRoute(Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/updates/count")]
        public IApiResult CountUpdates(Guid deviceId = default(Guid), int groupId = 1)
        {
            UpdatesCounter result;
            if (deviceId != Guid.Empty)
            {
                var agent = _daoAgent.Get(deviceId);
                if (agent == null)
                {
                    return ApiResult.NotFound;
                }

                result = _daoPatchManagement.CountWindowsUpdates(agent);
            }
            else
            {
                var groupApiHandler = new GroupActionHandler<UpdatesCounter>(
                    (groups, includeUnassigned) => _daoPatchManagement.CountWindowsUpdatesInGroups(groups, includeUnassigned)
                    );

                var response = ProcessWithGroup(groupId, groupApiHandler, out result);
                if (response != null)
                    return response;
            }

            return ApiResult.Use(result, HttpStatusCode.OK);
        }
        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.PUT, RouteUrl = "api/patch-management/windows-update/history")]
        public IApiResult ProcessHistoryDelta(HistoryDelta model)
        {
            if (model == null)
                return ApiResult.BadRequest;
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                Logger.GetLogger(this).Error("Unable to add a Windows Update history entry on this non-windows device");
                return ApiResult.BadRequest;
            }

            _daoContext.ReadOnly = false;

            _patchManagementEngine.AddToQueue(_daoContext, _agent, model);

            return ApiResult.Ok;
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.PUT, RouteUrl = "api/patch-management/windows-update/history-ex")]
        public IApiResult ProcessHistoryDeltaExtended(HistoryDeltaExtended model)
        {
            if (model == null)
                return ApiResult.BadRequest;
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                Logger.GetLogger(this).Error("Unable to add a Windows Update history entry on this non-windows device");
                return ApiResult.BadRequest;
            }

            _daoContext.ReadOnly = false;

            _patchManagementEngine.AddToQueue(_daoContext, _agent, model);

            return ApiResult.Ok;
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.PUT, RouteUrl = "api/patch-management/windows-update/updates")]
        public IApiResult ProcessWindowsUpdatesDelta(WindowsUpdatesDelta model)
        {
            if (model == null)
                return ApiResult.BadRequest;
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                Logger.GetLogger(this).Error("Unable to add a windows update on this non-windows device");
                return ApiResult.BadRequest;
            }

            _daoContext.ReadOnly = false;

            _patchManagementEngine.AddToQueue(_daoContext, _agent, model);

            return ApiResult.Ok;
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.User, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/updates")]
        public IApiResult GetWindowsUpdatesFromUser(int rows, int page, Guid deviceId = default(Guid), int groupId = 0, string sidx = null, string sord = null, GridFilters filters = null)
        {
            long records = 0;

            var gridData = new GridData(rows, page)
            {
                Filters = filters,
            }.AddSorter(sidx, ((sord == null) || (sord == "asc")) ? SortOrder.ASC : SortOrder.DESC);           

            var culture = CurrentCulture.TwoLetterISOLanguageName;

            IList<UpdateGridModel> result;
            if (deviceId != Guid.Empty)
            {
                var agent = _daoAgent.Get(deviceId);
                if (agent == null)
                {
                    return ApiResult.NotFound;
                }

                result = _daoPatchManagement.GetWindowsUpdates(agent, culture, out records, gridData);
            }
            else
            {
                var groupApiHandler = new GroupActionHandler<IList<UpdateGridModel>>(
                    (groups, includeUnassigned) => _daoPatchManagement.GetWindowsUpdatesInGroups(groups, includeUnassigned, culture, out records, gridData)
                    );

                var response = ProcessWithGroup(groupId, groupApiHandler, out result);
                if (response != null)
                    return response;
            }

            return ApiResult.UseGridModel(rows, page, records, result, HttpStatusCode.OK);
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.User, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/history")]
        public IApiResult GetWindowsUpdatesHistoryFromUser(Guid deviceId, int rows, int page, string sidx = null, string sord = null, GridFilters filters = null)
        {
            if (deviceId == Guid.Empty)
                return ApiResult.BadRequest;

            var agent = _daoAgent.Get(deviceId);
            if (agent == null)
            {
                return ApiResult.NotFound;
            }

            var gridData = new GridData(rows, page)
            {
                Filters = filters,
            }.AddSorter(sidx, ((sord == null) || (sord == "asc")) ? SortOrder.ASC : SortOrder.DESC);

            var culture = CurrentCulture.TwoLetterISOLanguageName;
            IList<UpdateHistoryEntryGridModel> resultList;
            long totalItems;

            resultList = _daoPatchManagement.GetWindowsUpdatesHistory(agent, out totalItems, gridData);

            return ApiResult.UseGridModel(rows, page, totalItems, resultList, HttpStatusCode.OK);
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.User, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/history/details")]
        public IApiResult GetWindowsUpdateHistoryDetails(int groupId, string date, int rows, int page, string sidx = null, string sord = null, GridFilters filters = null)
        {
            if (_user == null) {
                return ApiResult.BadRequest;
            }
            if (string.IsNullOrWhiteSpace(date) || (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var filterDate) &&
                                                    !DateTime.TryParse(date, CultureInfo.CurrentCulture, DateTimeStyles.None, out filterDate))) {
                return ApiResult.BadRequest;
            }

            filterDate = filterDate.Date;
            var filterEnd = filterDate.AddDays(1);

            var dayStart = _context.Request.QueryString["dayStart"];
            var dayEnd = _context.Request.QueryString["dayEnd"];
            if (dayStart != null || dayEnd != null) {
                if (!DateTime.TryParseExact(dayStart, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out filterDate) ||
                    !DateTime.TryParseExact(dayEnd, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out filterEnd) ||
                    (filterEnd - filterDate).TotalHours < 22 || (filterEnd - filterDate).TotalHours > 26) {
                    return ApiResult.BadRequest;
                }
            }

            var gridData = new GridData(rows, page) {
                Filters = filters,
            }.AddSorter(sidx, ((sord == null) || (sord == "asc")) ? SortOrder.ASC : SortOrder.DESC);

            long records = 0;
            var groupApiHandler = new GroupApiDispatcher<IList<HistoryEntryModel>>(_daoGroupManual, _user) {
                UnassignedGroupAction = () => _daoPatchManagement.GetWindowsUpdateHistoryDetailsPaged(0, filterDate, out records, gridData, filterEnd),
                RootGroupAction = () => _daoPatchManagement.GetWindowsUpdateHistoryDetailsPaged(null, filterDate, out records, gridData, filterEnd),
                SingleGroupAction = group => _daoPatchManagement.GetWindowsUpdateHistoryDetailsPaged(group.Id, filterDate, out records, gridData, filterEnd),
            };
            if (!groupApiHandler.TryDispatch(groupId))
            {
                var apiResult = groupApiHandler.ApiResult;
                if (apiResult != null)
                    return apiResult;
            }

            var result = groupApiHandler.Result ?? Array.Empty<HistoryEntryModel>();
            return ApiResult.UseGridModel(rows, page, records, result, HttpStatusCode.OK);
        }
        #endregion

        private IList<Guid> TransformThumbprintsToFingerprints(IList<string> thumbprints)
        {
            IList<Guid> fingerprints = new List<Guid>();
            foreach (var thumbprint in thumbprints)
            {
                Guid fingerprint;
                if (Guid.TryParse(thumbprint, out fingerprint) && (fingerprint != Guid.Empty))
                {
                    fingerprints.Add(fingerprint);
                }
            }
            return fingerprints;
        }

        #region GET/* device calls

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/history")]
        public IApiResult GetWindowsUpdateHistoryFromDevice(Guid? updateId = null)
        {
            return GetWindowsUpdateAnyHistoryFromDevice(updateId, this.TransformThumbprintsToFingerprints);
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/history-ex")]
        public IApiResult GetWindowsUpdateHistoryExtendedFromDevice(Guid? updateId = null)
        {
            return GetWindowsUpdateAnyHistoryFromDevice<string>(updateId);
        }

        private IApiResult GetWindowsUpdateAnyHistoryFromDevice<T>(Guid? updateId, Func<IList<string>, IList<T>> transform = null)
        {
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                Logger.GetLogger(this).Error("Unable to get the Windows Update history for a non-windows device");
                return ApiResult.BadRequest;
            }

            var thumbprints = _daoPatchManagement.GetHistoryThumbprints(_agent, updateId);
            if (transform == null)
            {
                return ApiResult.Use(thumbprints, HttpStatusCode.OK);
            }
            else
            {
                return ApiResult.Use(transform(thumbprints), HttpStatusCode.OK);
            }
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/updates")]
        public IApiResult GetWindowsUpdatesFromDevice(Guid? updateId = null)
        {
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                Logger.GetLogger(this).Error("Unable to get the windows update for a non-windows device");
                return ApiResult.BadRequest;
            }

            var updates = _daoPatchManagement.GetUpdatesIdentifiers(_agent, updateId);

            return ApiResult.Use(updates, HttpStatusCode.OK);
        }

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.GET, RouteUrl = "api/patch-management/settings")]
        public IApiResult GetSettingsFromDevice()
        {
            if (_agent == null)
                return ApiResult.Unauthorized;

            var hasItems = _daoPatchManagement.AlreadyHaveItems(_agent);

            var model = new PatchManagementSettings()
            {
                SkipCheckUpdates = hasItems
            };

            return ApiResult.UseModel(model, HttpStatusCode.OK);
        }
        #endregion

        #region PUT/* device calls

        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.PUT, RouteUrl = "api/patch-management/windows-update/info")]
        public IApiResult UpdateWindowsUpdateInfo(WindowsUpdateInfo updateInfo)
        {
            if (updateInfo == null)
                return ApiResult.BadRequest;
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                Logger.GetLogger(this).Error("Unable to update the information about Windows Update on this non-windows device");
                return ApiResult.BadRequest;
            }

            _daoContext.ReadOnly = false;

            var agentInfo = _daoPatchManagement.GetAgentInformation(_agent) ??
                            new PatchManagementAgentInfoPoco {Agent = _agent};

            if (updateInfo.WindowsUpdateServiceStartMode != null)
            {
                agentInfo.WindowsUpdateServiceDisabled = updateInfo.WindowsUpdateServiceStartMode == ServiceStartMode.Disabled;
            }

            if (updateInfo.LastSearchDate != null)
            {
                var searchTime = updateInfo.LastSearchDate.Value;

                if (!agentInfo.LastUpdatesCheckDate.HasValue || agentInfo.LastUpdatesCheckDate.Value < searchTime)
                {
                    agentInfo.LastUpdatesCheckDate = searchTime;
                }

                if (updateInfo.LastSearchSucceeded != null)
                {
                    if (!updateInfo.LastSearchSucceeded.Value && updateInfo.LastSearchErrorMessageNumber != null)
                    {
                        agentInfo.LastUpdatesCheckError = new UpdateCheckError
                        {
                            MessageNumber = updateInfo.LastSearchErrorMessageNumber.Value,
                            MessageParameters = updateInfo.LastSearchErrorMessageParams
                        };
                    }
                    else
                    {
                        agentInfo.LastUpdatesCheckError = null;
                    }
                }
            }

            if (updateInfo.LastSearchDate != null)
            {
                if (updateInfo.LastSearchSucceeded != null)
                {
                    agentInfo.LastUpdatesCheckStatus = updateInfo.LastSearchSucceeded.Value
                        ? UpdatesCheckStatus.Success
                        : UpdatesCheckStatus.Failure;
                }
            }

            _patchManagementEngine.UpdatePatchManagementAgentInformation(_daoPatchManagement, agentInfo);
            _daoPatchManagement.SaveOrUpdate(agentInfo);

            var detailsPoco = _daoPatchManagement.GetWindowsUpdateDetails(_agent);
            if (detailsPoco != null)
            {
                if (updateInfo.LastAutomaticUpdatesSearchDate > detailsPoco.LastAutomaticUpdatesSearchDate)
                {
                    detailsPoco.LastAutomaticUpdatesSearchDate = updateInfo.LastAutomaticUpdatesSearchDate;
                }

                detailsPoco.AutomaticUpdatesLastErrorCode = updateInfo.AutomaticUpdatesLastErrorCode;
                detailsPoco.AutomaticUpdatesLastErrorMessage = updateInfo.AutomaticUpdatesLastErrorMessage;
                detailsPoco.AutomaticUpdatesServiceEnabled = updateInfo.AutomaticUpdatesServiceEnabled;

                _daoPatchManagement.Update(detailsPoco);
            }
            else
            {
                detailsPoco = new WindowsUpdateDetailsPoco(_agent)
                {
                    LastAutomaticUpdatesSearchDate = updateInfo.LastAutomaticUpdatesSearchDate,
                    AutomaticUpdatesLastErrorCode = updateInfo.AutomaticUpdatesLastErrorCode,
                    AutomaticUpdatesLastErrorMessage = updateInfo.AutomaticUpdatesLastErrorMessage,
                    AutomaticUpdatesServiceEnabled = updateInfo.AutomaticUpdatesServiceEnabled,
                };

                _daoPatchManagement.Save(detailsPoco);
            }
           
            _daoContext.TransactionCommitted += () => NotifyPatchManagement(_agent);

            return ApiResult.NoContent;
        }
        #endregion
        #endregion
        #region Deprecated

        [Obsolete]
        [WebApiRoute(AllowedUserTypes = ApiUserType.Device, Verbs = Http.GET, RouteUrl = "api/patch-management/windows-update/updates/to-install")]
        public IApiResult GetUpdateToInstall(string updateId = null, MSRCSeverity? severity = null)
        {
            if (_agent == null)
                return ApiResult.Unauthorized;

            if (!_agent.IsWindows)
            {
                _logger.Error("Unable to update the information about Windows Update on this non-windows device");
                return ApiResult.BadRequest;
            }

            _logger.Error($"The next windows update cannot be get through API. Please to update the agent {_agent.AgentIdentifier} to the latest version.");
            return ApiResult.BadRequest;
        }

        #endregion
    }
}

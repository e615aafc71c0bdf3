/*
 * Serves three GET endpoints that each return one page of monitoring incidents for the current
 * user, differing only in the status and acknowledgement filters they pass. Each endpoint checks
 * the rate limit first, normalizes the paging values, then calls GetIncidentModels. That helper
 * reads one page of incidents with a total count, fetches alert counts for just those incidents in
 * a single batch, and merges both into the paged model. The data access context and user come from
 * the inherited WebApiController state.
 */
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Utils;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Web.Api.Interfaces;
using Miletia.Web.Api.Miscellaneous;
using Miletia.Web.Api.Models.Monitoring;

// ReSharper disable always InconsistentNaming

namespace Miletia.Web.Api.Controllers
{
	public class MonitoringController : WebApiController
	{
		private readonly Common.Logging.ILogger _logger;

		public MonitoringController(System.Web.HttpContext context) : base(context)
		{
			_logger = Common.Logging.Logger.GetLogger(this);
		}

		// Helper method to map incidents to models
		private Models.Monitoring.IncidentsPagedModel GetIncidentModels(
			IncidentManagementStatus? status, bool onlyNotAcknowledged, int page, int pageSize)
		{
			var daoIncidentManagement = _daoContext.Create<DaoIncidentManagement>();
			var daoMonitoringRuleAlert = _daoContext.Create<DaoMonitoringRuleAlert>();
			// The user is passed along with the filters, and totalCount comes out of the same call
			// to become the model's TotalCount.
			IList<Dao.Models.Monitoring.PublicIncident> incidents = daoIncidentManagement.GetPublicPage(_user, status, onlyNotAcknowledged, page, pageSize, out int totalCount);
			// Alert counts are fetched in one call for only the ids on this page rather than once
			// per incident.
			IDictionary<int, int> alertCounts = daoMonitoringRuleAlert.GetPublicAlertCounts(incidents.Select(i => i.Id).ToArray());

			_logger.Debug($"Found {incidents.Count} incidents");

			List<IncidentModel> incidentModels = incidents.Select(i =>
			{
				// An incident missing from alertCounts gets 0; for example, ids {5, 7} with counts
				// {5: 3} give 3 and 0.
				int numberAlerts = alertCounts.TryGetValue(i.Id, out int count) ? count : 0;

				IncidentModel model = new IncidentModel
				{
					Id = i.Id,
					Status = i.Status.ToString(),
					StartDate = i.StartDate,
					EndDate = i.EndDate,
					Ack = i.Ack,
					Comment = i.Comment,
					NumberAlerts = numberAlerts,
					ClosedBy = i.ClosedBy,
					Duration = i.Duration,
					AgentId = i.AgentId,
					Hostname = i.Hostname,
					IpAddress = i.IpAddress,
					RuleName = i.RuleName,
					AlertLevel = i.AlertLevel.StoredName(),
				};
				return model;
			}).ToList();

			IncidentsPagedModel result = new IncidentsPagedModel
			{
				Page = page,
				PageSize = pageSize,
				TotalCount = totalCount,
				Data = incidentModels,
			};

			return result;
		}

		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[WebApiRoute(RouteUrl = "api/v1/monitoring/incidents", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
		public IApiResult GetAllIncidents(int page = 1, int pageSize = 10)
		{
			// The rate limit runs before paging and data access; when it fails, its result is
			// returned as is.
			if (!TryCheckRateLimit(out IApiResult apiResult))
			{
				return apiResult;
			}
			NormalizePagination(ref page, ref pageSize);

			_logger.Info("GetAllIncidents called");
			// A null status and false mean no filter, so every incident the user can see is paged.
			IncidentsPagedModel model = GetIncidentModels(null, false, page, pageSize);
			_logger.Info("GetAllIncidents finished");

			IApiResult result = ApiResult.Use(model);
			// The header is added only when the page size after normalization is exactly 50.
			if (pageSize == 50)
			{
				result.Headers["X-Max-Page-Size"] = 50.ToString();
			}
			return result;
		}

		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[WebApiRoute(RouteUrl = "api/v1/monitoring/incidents/open", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
		public IApiResult GetOpenIncidents(int page = 1, int pageSize = 10)
		{
			if (!TryCheckRateLimit(out IApiResult apiResult))
			{
				return apiResult;
			}
			NormalizePagination(ref page, ref pageSize);

			_logger.Info("GetOpenIncidents called");
			// Only Open incidents, whether or not they are acknowledged.
			IncidentsPagedModel model = GetIncidentModels(IncidentManagementStatus.Open, false, page, pageSize);
			_logger.Info("GetOpenIncidents finished");
			
			IApiResult result = ApiResult.Use(model);
			if (pageSize == 50)
			{
				result.Headers["X-Max-Page-Size"] = 50.ToString();
			}
			return result;
		}

		[Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
		[WebApiRoute(RouteUrl = "api/v1/monitoring/incidents/notacked", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
		public IApiResult GetNotAckedIncidents(int page = 1, int pageSize = 10)
		{
			if (!TryCheckRateLimit(out IApiResult apiResult))
			{
				return apiResult;
			}
			NormalizePagination(ref page, ref pageSize);

			_logger.Info("GetNotAckedIncidents called");
			// Any status, but only incidents not yet acknowledged.
			IncidentsPagedModel model = GetIncidentModels(null, true, page, pageSize);
			_logger.Info("GetNotAckedIncidents finished");
			
			IApiResult result = ApiResult.Use(model);
			if (pageSize == 50)
			{
				result.Headers["X-Max-Page-Size"] = 50.ToString();
			}
			return result;
		}
	}
}

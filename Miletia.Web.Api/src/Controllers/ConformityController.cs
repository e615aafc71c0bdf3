using System.Linq;
using System.Net;
using System.Web;
using Miletia.Common.Logging;
using Miletia.Dao.Models.Conformity;
using Miletia.Dao.Repository.Conformity;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Api.Interfaces;
using Miletia.Web.Api.Miscellaneous;
using Miletia.Web.Api.Models.Conformity;

namespace Miletia.Web.Api.Controllers
{
    public class ConformityController : WebApiController
    {
        private readonly ILogger _logger;

        public ConformityController(HttpContext context)
            : base(context)
        {
            _logger = Logger.GetLogger(this);
        }

        /// <summary>
        /// If no summary exists for the template, this returns an empty one with only TemplateId
        /// set. The detail endpoint can then read its counts without a null check, and they take
        /// the type's default values.
        /// </summary>
        private PublicConformitySummary GetSummary(DaoConformityTemplateResult daoResult, int templateId)
        {
            // The summary is requested for a single id, so at most the first match is used.
            var summary = daoResult.GetPublicSummaries(_user, new[] { templateId }).FirstOrDefault();
            if (summary == null)
            {
                summary = new PublicConformitySummary();
                summary.TemplateId = templateId;
            }
            return summary;
        }

        private ConformityTemplatePoco GetAuthorizedTemplate(DaoConformity daoConformity, int id)
        {
            var template = daoConformity.Get(id);
            if (template == null)
            {
                return null;
            }

            // Denial is reported as null, the same as a missing id, so the endpoints answer 404
            // and a caller cannot tell a hidden template from a nonexistent one. The group test
            // follows the list endpoint's rule: an empty or null GroupsGranted stays visible.
            if (ManagerCommon.IsNotSuperAdminAndNotAllGroupAssigned(_user) && template.GroupsGranted != null && template.GroupsGranted.Count != 0 && ManagerCommon.IsGranted(_user, template.GroupsGranted, true) == -1)
            {
                return null;
            }

            return template;
        }

        /// <summary>
        /// The page is read together with its summary in one call, and only Id, Hostname and Ip are
        /// copied out of each agent.
        /// </summary>
        private System.Collections.Generic.List<ComplianceAgentInfo> GetDevices(DaoConformityTemplateResult daoResult, int templateId, bool compliant, int page, int pageSize, out PublicConformitySummary summary)
        {
            return daoResult.GetPublicDevicePage(_user, templateId, compliant, page, pageSize, out summary).Select(agent => new ComplianceAgentInfo
            {
                Id = agent.Id,
                Hostname = agent.Hostname,
                Ip = agent.Ip
            }).ToList();
        }

        /// <summary>
        /// Return all conformity templates percentages
        /// </summary>
        /// <param name="key">
        /// <example>YOUR_API_KEY</example>
        /// </param>
        /// <returns>
        ///     <see cref="IApiResult"/>:
        ///     - If the request is successful, this contains a <c>HTTP 200 OK</c> and a
        ///     <see cref="System.Collections.Generic.List{T}"/> of <see cref="ConformityPercentageModel"/> in its data payload.<br />
        ///     - If no conformity templates are found, this contains a <c>HTTP 204 NoContent</c> and an empty
        ///     <see cref="System.Collections.Generic.List{T}"/>.
        /// </returns>
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        [WebApiRoute(RouteUrl = "api/v1/compliance/templates/", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
        public IApiResult GetAllConformityPercentages()
        {
            // The list endpoint passes false as the last rate-limit argument, while the
            // per-template endpoints pass true. All of them use the same 10 and 60 values, so
            // changing one does not change the others.
            if (!TryCheckRateLimit(out var errorResult, 10, 60, false)) { return errorResult; }

            _logger.Info("GetAllConformityPercentages called");

            var daoConformity = _daoContext.Create<DaoConformity>();
            var daoResult = _daoContext.Create<DaoConformityTemplateResult>(_logger);

            var templates = !ManagerCommon.IsNotSuperAdminAndNotAllGroupAssigned(_user)
                    ? daoConformity.GetAll().ToList()
                    : daoConformity.GetAll().Where(x => ManagerCommon.IsGranted(_user, x.GroupsGranted, true) != -1 || x.GroupsGranted == null || x.GroupsGranted.Count == 0).ToList();
            _logger.Debug($"Found {templates.Count} conformity templates");

            var result = new System.Collections.Generic.List<ConformityPercentageModel>();
            // Summaries are fetched in one call for every visible template and keyed by
            // TemplateId. ToDictionary throws if that call returns two summaries for the same
            // template.
            var summaries = daoResult.GetPublicSummaries(_user, templates.Select(t => t.Id).ToArray()).ToDictionary(s => s.TemplateId);
            foreach (var template in templates)
            {
                // A template with no summary reports 0 instead of being left out, so the result
                // always has one entry per visible template.
                var percentage = summaries.TryGetValue(template.Id, out var summary) ? summary.Percentage : 0d;
                result.Add(new ConformityPercentageModel
                {
                    Id = template.Id,
                    Name = template.Name,
                    Percentage = percentage
                });
            }

            _logger.Info("GetAllConformityPercentages finished");

            // The result is always sent as 200, even when no template is visible and the list is
            // empty.
            return ApiResult.Use(result, HttpStatusCode.OK);
        }

        /// <summary>
        /// Return the detail of a conformity template
        /// </summary>
        /// <param name="id">
        /// <para>The conformity template id.</para>
        /// <example>1</example>
        /// </param>
        /// <param name="key">
        /// <example>YOUR_API_KEY</example>
        /// </param>
        /// <returns>
        ///     <see cref="IApiResult"/>:
        ///     - If the request is successful, this contains a <c>HTTP 200 OK</c> and a
        ///     <see cref="ConformityDetailModel"/> in its data payload.<br />
        ///     - If no conformity template is found, this contains a <c>HTTP 404 NotFound</c>.
        /// </returns>
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        [WebApiRoute(RouteUrl = "api/v1/compliance/templates/{id}", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
        public IApiResult GetConformityDetail(int id)
        {
            if (!TryCheckRateLimit(out var errorResult, 10, 60, true)) { return errorResult; }

            _logger.Info($"GetConformityDetail called for id: {id}");

            var daoConformity = _daoContext.Create<DaoConformity>();
            var daoResult = _daoContext.Create<DaoConformityTemplateResult>(_logger);

            var template = GetAuthorizedTemplate(daoConformity, id);
            if (template == null)
            {
                _logger.Warn($"Conformity template not found for id: {id}");
                return ApiResult.NotFound;
            }

            // The summary is looked up only after the template has passed the group check in
            // GetAuthorizedTemplate.
            var summary = GetSummary(daoResult, template.Id);

            var model = new ConformityDetailModel
            {
                Id = template.Id,
                Name = template.Name,
                Percentage = summary.Percentage,
                Description = template.Description,
                NotCompliantDevices = summary.TotalCount - summary.CompliantCount,
                CompliantDevices = summary.CompliantCount
            };

            _logger.Info($"GetConformityDetail finished for id: {id}");
            return ApiResult.Use(model, HttpStatusCode.OK);
        }

        /// <summary>
        /// Return the compliant devices detail of a conformity template
        /// </summary>
        /// <param name="id">
        /// <para>The conformity template id.</para>
        /// <example>1</example>
        /// </param>
        /// <param name="page">
        /// <para>The current page number.</para>
        /// <example>1</example>
        /// </param>
        /// <param name="pageSize">
        /// <para>The number of records which can be contained into a single page.</para>
        /// <example>100</example>
        /// </param>
        /// <param name="key">
        /// <example>YOUR_API_KEY</example>
        /// </param>
        /// <returns>
        ///     <see cref="IApiResult"/>:
        ///     - If the request is successful, this contains a <c>HTTP 200 OK</c> and a
        ///     <see cref="ConformityCompliantDetailModel"/> in its data payload.<br />
        ///     - If no conformity template is found, this contains a <c>HTTP 404 NotFound</c>.
        /// </returns>
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        [WebApiRoute(RouteUrl = "api/v1/compliance/templates/{id}/devices/compliant", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
        public IApiResult GetConformityDetailCompliant(int id, int page = 1, int pageSize = 50)
        {
            if (!TryCheckRateLimit(out var errorResult, 10, 60, true)) { return errorResult; }

            // Page and pageSize are adjusted here, with 50 as the third argument. The model below
            // echoes the adjusted values, not the ones the caller sent.
            NormalizePagination(ref page, ref pageSize, 50);

            _logger.Info($"GetConformityDetailCompliant called for id: {id}");

            var daoConformity = _daoContext.Create<DaoConformity>();
            var daoResult = _daoContext.Create<DaoConformityTemplateResult>(_logger);

            // The rate limit and pagination are applied before the template lookup, so a request
            // for an unknown or hidden id still counts against the limit.
            var template = GetAuthorizedTemplate(daoConformity, id);
            if (template == null)
            {
                _logger.Warn($"Conformity template not found for id: {id}");
                return ApiResult.NotFound;
            }

            // The summary comes from the same device-page call, so the counts and the listed
            // devices are read together.
            var compliantAgents = GetDevices(daoResult, template.Id, true, page, pageSize, out var summary);

            var model = new ConformityCompliantDetailModel
            {
                Id = template.Id,
                Name = template.Name,
                Percentage = summary.Percentage,
                Description = template.Description,
                TotalCount = summary.CompliantCount,
                Page = page,
                PageSize = pageSize,
                CompliantDevices = compliantAgents
            };

            _logger.Info($"GetConformityDetailCompliant finished for id: {id}");
            return ApiResult.Use(model, HttpStatusCode.OK);
        }

        /// <summary>
        /// Return the not compliant devices detail of a conformity template
        /// </summary>
        /// <param name="id">
        /// <para>The conformity template id.</para>
        /// <example>1</example>
        /// </param>
        /// <param name="page">
        /// <para>The current page number.</para>
        /// <example>1</example>
        /// </param>
        /// <param name="pageSize">
        /// <para>The number of records which can be contained into a single page.</para>
        /// <example>100</example>
        /// </param>
        /// <param name="key">
        /// <example>YOUR_API_KEY</example>
        /// </param>
        /// <returns>
        ///     <see cref="IApiResult"/>:
        ///     - If the request is successful, this contains a <c>HTTP 200 OK</c> and a
        ///     <see cref="ConformityNotCompliantDetailModel"/> in its data payload.<br />
        ///     - If no conformity template is found, this contains a <c>HTTP 404 NotFound</c>.
        /// </returns>
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        [WebApiRoute(RouteUrl = "api/v1/compliance/templates/{id}/devices/notcompliant", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
        public IApiResult GetConformityDetailNotCompliant(int id, int page = 1, int pageSize = 50)
        {
            if (!TryCheckRateLimit(out var errorResult, 10, 60, true)) { return errorResult; }

            NormalizePagination(ref page, ref pageSize, 50);

            _logger.Info($"GetConformityDetailNotCompliant called for id: {id}");

            var daoConformity = _daoContext.Create<DaoConformity>();
            var daoResult = _daoContext.Create<DaoConformityTemplateResult>(_logger);

            var template = GetAuthorizedTemplate(daoConformity, id);
            if (template == null)
            {
                _logger.Warn($"Conformity template not found for id: {id}");
                return ApiResult.NotFound;
            }

            // Passing false selects the non-compliant side. Apart from this flag, the model type
            // and TotalCount, the method is the same as the compliant endpoint, and the two should
            // stay in step.
            var notCompliantAgents = GetDevices(daoResult, template.Id, false, page, pageSize, out var summary);

            var model = new ConformityNotCompliantDetailModel
            {
                Id = template.Id,
                Name = template.Name,
                Percentage = summary.Percentage,
                Description = template.Description,
                TotalCount = summary.TotalCount - summary.CompliantCount,
                Page = page,
                PageSize = pageSize,
                NotCompliantDevices = notCompliantAgents
            };

            _logger.Info($"GetConformityDetailNotCompliant finished for id: {id}");
            return ApiResult.Use(model, HttpStatusCode.OK);
        }
    }
}

/*
 * Serves the web manager's Android device management area: partial views, JSON grid data and POST
 * endpoints that pass enterprise, policy, enrollment-token and device work to _androidEngine, plus
 * an anonymous endpoint that feeds incoming push messages to the same engine. The current
 * enterprise lives in DataSession.AndroidEnterprise. GetCurrentEnterprise and SetCurrentEnterprise
 * store it only after checking that the enterprise is enabled, active and bound to a group the
 * logged user can access; the policy grid, token grid, policy form and application screens read it
 * back. Most engine calls run inside the two Do helpers, which turn known exceptions into HTTP
 * results. Device actions either publish a command to one agent at once or, through the module
 * actions, queue it via AddCommand and EditCommand, and GetView maps each command type back to its
 * module route.
 */
using Google;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using Miletia.AndroidDevicesManagement;
using Miletia.AndroidDevicesManagement.Dao.Models;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.AndroidDevicesManagement.gapi.models.pubsub;
using Miletia.AndroidDevicesManagement.gapi.models.webtokens;
using Miletia.AndroidDevicesManagement.Manager.Commands;
using Miletia.AndroidDevicesManagement.Manager.Models;
using Miletia.Common.Command;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Models;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Manager.Models;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Web.Manager.Controllers
{
    [Guid("2BF3F819-CE12-40E8-AD0C-E9A83628882C")]
    public partial class AndroidDevicesManagementController : WebController, IControllerCommand
    {
        /// <summary>
        /// Route segment used to build the policy-chooser data URLs, so it must match the name this
        /// controller is routed under.
        /// </summary>
        public const string ControllerName = "AndroidDevicesManagement";

        /// <summary>
        /// Construction throws ApplicationException when _androidEngine is null, so no action of
        /// this controller can run without an engine; "Android" is passed to the WebController
        /// constructor.
        /// </summary>
        public AndroidDevicesManagementController()
            : base("Android")
        {
            if (_androidEngine == null)
            {
                throw new ApplicationException("The Android engine is not initialized");
            }
        }

        /// <summary>
        /// Renders the same Index partial as Index further down, but only for the android_manage
        /// role and with output caching disabled, so the panel is rebuilt on every request.
        /// </summary>
        [HttpGet, AuthorizeAttribute(Roles = "android_manage")]
        [OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
        public ActionResult PanelAndroidDevicesManagement()
        {
            // The view name is given explicitly because the action name differs from the view
            // name.
            return PartialView("Index");
        }

        /// <summary>
        /// GET AndroidDevicesManagement/Settings.
        /// Gets Android settings view.
        /// </summary>
        [HttpGet, AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate)]
        [OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
        public ActionResult Settings()
        {
            // Uses the view named after the action; caching is off, so the settings view is never
            // served from a cache.
            return PartialView();
        }

        /// <summary>
        /// GET AndroidDevicesManagement/GetEnterprises.
        /// Gets data for enterprises data grid.
        /// </summary>
        /// <returns>Enterprise table data</returns>
        [HttpGet, AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("GetEnterprises")]
        public ActionResult GetEnterprisesTableData(string search, int offset, int limit, string sort = null, string order = "asc")
        {
            // Packs the paging and sort parameters into a GridQuery; when the grid leaves them
            // out, sort is null and order is ascending.
            var gridQuery = new GridQuery(search, offset, limit, sort, order);
            return new JsonNetResult(_androidEngine.GetEnterprises(Transaction, gridQuery));
        }

        /// <summary>
        /// GET /GetCurrentEnterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_administrate,android_manage"), ActionName("GetCurrentEnterprise"), HttpGet]
        public ActionResult GetCurrentEnterprise()
        {
            // With no enterprise in the session, the method falls back to picking one
            // automatically, which only succeeds when exactly one is available.
            if (!DataSession.AndroidEnterprise.HasValue)
            {
                return GetCurrentAvailableEnterprise();
            }

            var enterpriseId = DataSession.AndroidEnterprise.Value;
            AndroidEnterpriseModel enterprise;
            // An enterprise row that no longer exists, or one the engine reports as deleted under
            // that localization key, counts as no current enterprise rather than an error; any
            // other exception propagates out of the action.
            try
            {
                enterprise = _androidEngine.GetEnterpriseForUi(Transaction, enterpriseId);
            }
            catch (NHibernate.ObjectNotFoundException)
            {
                enterprise = null;
            }
            catch (LocalizedException exception) when (exception.LocalizationKey == "AndroidDevicesManagement_EnterpriseDeleted")
            {
                enterprise = null;
            }

            var groupDao = daoFactory.CreateDaoGroupManual(Transaction);
            GroupManual group;

            // The stored enterprise is kept only while it is enabled, ENTERPRISE_ACTIVE and linked
            // to a group; if any of these fails, control falls through to the automatic choice at
            // the end.
            if (enterprise != null && enterprise.GroupId.HasValue && enterprise.Enabled && enterprise.Status == EnterpriseStatus.ENTERPRISE_ACTIVE)
            {
                group = groupDao.Get(enterprise.GroupId.Value);
                // A group that no longer resolves also falls through to the automatic choice, but
                // an existing group the user cannot access ends here with 401, and no other
                // enterprise is tried.
                if (group != null)
                {
                    if (ManagerCommon.CanAccessToGroup(LoggedUser, group))
                    {
                        return new JsonNetResult(enterprise);
                    }

                    return new JsonNetResult(HttpStatusCode.Unauthorized, null);
                }
            }

            // Reached when the session value is stale or unusable; the session entry is not
            // cleared here and changes only if GetCurrentAvailableEnterprise selects a single
            // enterprise.
            return GetCurrentAvailableEnterprise();
        }

        /// <summary>
        /// Picks an enterprise only when the choice is unambiguous. With zero, or two or more,
        /// available enterprises it answers JSON null and leaves the session alone. With exactly
        /// one, SetCurrentEnterprise validates and stores it, so this helper can also answer 400 or
        /// 401.
        /// </summary>
        private ActionResult GetCurrentAvailableEnterprise()
        {
            var availables = _androidEngine.GetAvailableEnterprises(Transaction);
            if (availables.Count != 1)
            {
                return new JsonNetResult(null);
            }

            return SetCurrentEnterprise(availables[0]);
        }

        /// <summary>
        /// GET /GetAllEnterprises.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_administrate,android_manage"), ActionName("GetAllEnterprises"), HttpGet]
        public ActionResult GetAllEnterprises()
        {
            // Unlike the grid endpoint, this passes LoggedUser to the engine instead of a
            // GridQuery, so the result is not paged or sorted here.
            return new JsonNetResult(_androidEngine.GetEnterprises(Transaction, LoggedUser));
        }

        /// <summary>
        /// Shared by the POST action and the automatic choice. A null enterprise gives 404. An
        /// enterprise that is disabled, not ENTERPRISE_ACTIVE, has no group, or whose group no
        /// longer exists gives 400. A group the user cannot access gives 401. Only when every check
        /// passes is the identifier written to the session and the model echoed back.
        /// </summary>
        private ActionResult SetCurrentEnterprise(AndroidEnterpriseModel enterprise)
        {
            if (enterprise == null)
            {
                return new JsonNetResult(HttpStatusCode.NotFound, null);
            }

            // group stays null unless all three enterprise conditions hold, so one null check
            // below covers both a failed condition and a missing group row.
            var daoGroup = daoFactory.CreateDaoGroupManual(Transaction);
            GroupManual group = null;

            if (enterprise.GroupId.HasValue && enterprise.Enabled && enterprise.Status == EnterpriseStatus.ENTERPRISE_ACTIVE)
            {
                group = daoGroup.Get(enterprise.GroupId.Value);
            }

            if (group == null)
            {
                return new JsonNetResult(HttpStatusCode.BadRequest, null);
            }

            if (!ManagerCommon.CanAccessToGroup(LoggedUser, group))
            {
                return new JsonNetResult(HttpStatusCode.Unauthorized, null);
            }

            // This is the only place in the controller that writes DataSession.AndroidEnterprise;
            // the policy, token, create-policy and application-permission screens all read it.
            DataSession.AndroidEnterprise = enterprise.Identifier;
            return new JsonNetResult(enterprise);
        }

        /// <summary>
        /// POST /SetCurrentEnterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_administrate,android_manage"), ActionName("SetCurrentEnterprise"), HttpPost]
        public ActionResult SetCurrentEnterprise(Guid enterpriseId)
        {
            // The lookup is not wrapped in Do, so exceptions from GetEnterpriseForUi, such as a
            // missing or deleted enterprise, are not turned into status results by this
            // controller.
            var enterprise = _androidEngine.GetEnterpriseForUi(Transaction, enterpriseId);
            return SetCurrentEnterprise(enterprise);
        }

        /// <summary>
        /// GET android/GetAvailableEnterprises.
        /// Gets availables enterprises.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("GetAvailableEnterprises"), HttpGet]
        public ActionResult GetAvailableEnterprises()
        {
            // Returns the engine's list unchanged; GetCurrentAvailableEnterprise uses the same
            // call and auto-selects only when the list has exactly one entry.
            return new JsonNetResult(_androidEngine.GetAvailableEnterprises(Transaction));
        }

        /// <summary>
        /// GET android/GetEnterprisesAvailability.
        /// Gets account availability when register new enterprises.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("GetEnterprisesAvailability"), HttpGet]
        public ActionResult GetEnterprisesAvailability()
        {
            // Returns the engine's availability answer as JSON with no further processing in the
            // controller.
            return new JsonNetResult(_androidEngine.GetEnterprisesAvailability(Transaction));
        }

        /// <summary>
        /// GET AndroidDevicesManagement/GetTopLevelGroups.
        /// Gets top level groups.
        /// </summary>
        /// <param name="groupId">The identifier of the current group.</param>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("GetTopLevelGroups"), HttpGet]
        public JsonNetResult GetTopLevelGroups(int? groupId = null)
        {
            // Holds the ids of groups the engine reports as used; these ids decide the per-child
            // flag set below.
            var used = _androidEngine.GetUsedGroups(Transaction)
                                     .Select(x => x.Id)
                                     .ToArray();

            var daoGroup = daoFactory.CreateDaoGroupManual(Transaction);
            // The root group is the anchor for the whole tree: it is converted itself and passed
            // to every child conversion.
            var rootGroup = daoGroup.GetRootGroup();
            
            // The root is converted with every flag false and then marked expanded.
            var tree = daoGroup.GetGroup(LoggedUser, rootGroup).ConvertToTree(rootGroup, null, false, false, false, false);
            tree.State = ItemState.expanded;

            var children = new List<TreeItem>();

            // allowedGroups stays null for super admins and users with rights on all groups; for
            // anyone else it holds the ids of the groups granted to them, and GetRootChildren
            // receives it as the filter.
            int[] allowedGroups = null;
            if (!(ManagerCommon.IsSuperAdmin(LoggedUser) || ManagerCommon.hasAllGroupRights(LoggedUser)))
            {
                allowedGroups = LoggedUser.GroupsGranted.Select(x => x.Id).ToArray();
            }

            foreach (var group in daoGroup.GetRootChildren(allowedGroups))
            {
                // The last ConvertToTree flag is true only for a group that is in used and is not
                // the groupId passed in. Example: used = {3, 5} and groupId = 5 gives true for
                // group 3, false for group 5, and false for an unused group 7.
                var canAccess = !(groupId.HasValue && groupId.Value == group.Id) && used.Contains(group.Id);
                var child = group.ConvertToTree(rootGroup, null, true, false, true, canAccess);
                children.Add(child);
            }

            // Replaces whatever children the root conversion produced with the filtered
            // first-level list, so only root children are returned.
            tree.Children = children.ToArray();
            return new JsonNetResult(tree);
        }

        /// <summary>
        /// GET android/CanRegisterEnterprise.
        /// Gets indicating whether you can register Android enterprises.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("CanRegisterEnterprise"), HttpGet]
        public JsonResult CanRegisterEnterprise()
        {
            // Returns the engine's boolean as JSON; Global.InstallationType is its only input
            // besides the transaction.
            return new JsonNetResult(_androidEngine.CanRegisterEnterprise(Transaction, Global.InstallationType));
        }

        /// <summary>
        /// GET /Policies.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("Policies"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetPoliciesPanel(int? id = null, int? enterpriseId = null)
        {
            // Both ids are optional and are only forwarded through ViewData; the view receives
            // null for any that is absent.
            ViewData["policyId"] = id;
            ViewData[nameof(enterpriseId)] = enterpriseId;
            return PartialView("Policies");
        }

        /// <summary>
        /// GET /EnterprisePolicyChooser.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("EnterprisePolicyChooser"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetPolicyChooserContentForEnterprise(Guid enterpriseId)
        {
            // Both chooser actions render the same modal and differ only in the data URL handed to
            // it as the model. This one points at GetEnterprisePolicies for the given enterprise,
            // for example /AndroidDevicesManagement/GetEnterprisePolicies?enterpriseId= followed
            // by the GUID.
            return PartialView("AndroidDevicesManagement/ChoosePolicyModal", $"/{ControllerName}/{nameof(GetEnterprisePolicies)}?enterpriseId={enterpriseId}" as object);
        }

        /// <summary>
        /// GET /DevicePolicyChooser.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("DevicePolicyChooser"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetPolicyChooserContentForDevice(Guid agentIdentifier)
        {
            // Same modal, but the data comes from GetApplicablePolicies for one device; renaming
            // either data action or changing ControllerName changes these URLs through nameof and
            // the constant.
            return PartialView("AndroidDevicesManagement/ChoosePolicyModal", $"/{ControllerName}/{nameof(GetApplicablePolicies)}?agentIdentifier={agentIdentifier}" as object);
        }

        /// <summary>
        /// GET /GetPolicy.
        /// Gets data for a policy.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetPolicy"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetPolicy(int policyId)
        {
            // The transaction is marked read-only before any work, because this action only reads
            // the policy.
            Transaction.IsReadOnly = true;

            return Do(() =>
            {
                var policy = _androidEngine.GetPolicy(Transaction, policyId);
                // Copies only the fields the UI shows into the model; EnterpriseName is read from
                // the related enterprise's display name.
                var model = new AndroidPolicyModel
                {
                    Id = policy.Id,
                    Name = policy.Name,
                    DisplayName = policy.DisplayName,
                    Description = policy.Description,
                    EnterpriseName = policy.AndroidEnterprise.DisplayName,
                    CanBeDeleted = policy.CanBeDeleted,
                    CreationDate = policy.CreationDate,
                };

                return new JsonNetResult(model);
            });
        }

        /// <summary>
        /// GET /GetPolicies.
        /// Gets data for Policies for the current Enterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetPolicies"), HttpGet]
        public ActionResult GetPoliciesTableData(string search, int offset, int limit, string sort = null, string order = "asc")
        {
            // The localized label for the default policy is passed to the engine. The boolean
            // result of TryGet is discarded, so when the key is missing the engine receives
            // whatever TryGet leaves in defaultPolicy.
            _ = Localization.TryGet("AndroidDevicesManagement_Policies_DefaultPolicy", out string defaultPolicy);
            var gridQuery = new GridQuery(search, offset, limit, sort, order);
            PagedModel<AndroidPolicyModel> policies;

            // With no current enterprise, or one the engine no longer returns, the grid gets an
            // empty page instead of an error.
            if (!DataSession.AndroidEnterprise.HasValue)
            {
                policies = new PagedModel<AndroidPolicyModel>();
            }
            else
            {
                var enterprise = _androidEngine.GetEnterprise(Transaction, DataSession.AndroidEnterprise.Value);
                policies = enterprise == null
                    ? new PagedModel<AndroidPolicyModel>()
                    : _androidEngine.GetPolicies(Transaction, enterprise, gridQuery, defaultPolicy);
            }

            return new JsonNetResult(policies);
        }

        /// <summary>
        /// GET /EnrollmentTokens.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("EnrollmentTokens"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetEnrollmentTokensPanel(int? policyId = null)
        {
            ViewData[nameof(policyId)] = policyId;
            return PartialView("EnrollmentTokens");
        }

        /// <summary>
        /// GET /GetEnrollmentTokens.
        /// Gets data for Enrollment Tokens
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetEnrollmentTokens"), HttpGet]
        public ActionResult GetEnrollmentTokensTableData(string search, int offset, int limit, string sort = null, string order = "asc")
        {
            // Mirrors GetPoliciesTableData: the same localized default-policy label, and the same
            // empty page when the session has no enterprise or the engine returns null.
            _ = Localization.TryGet("AndroidDevicesManagement_Policies_DefaultPolicy", out string defaultPolicy);
            var gridQuery = new GridQuery(search, offset, limit, sort, order);
            PagedModel<AndroidEnrollmentTokenModel> tokens;

            if (!DataSession.AndroidEnterprise.HasValue)
            {
                tokens = new PagedModel<AndroidEnrollmentTokenModel>();
            }
            else
            {
                var enterprise = _androidEngine.GetEnterprise(Transaction, DataSession.AndroidEnterprise.Value);
                tokens = enterprise == null
                    ? new PagedModel<AndroidEnrollmentTokenModel>()
                    : _androidEngine.GetEnrollmentTokens(Transaction, enterprise, gridQuery, defaultPolicy);
            }

            return new JsonNetResult(tokens);
        }

        /// <summary>
        /// Sends provisioning information by email.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("SendEnrollmentInfoByMail"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpPost, ValidateAntiForgeryToken]
        public ActionResult SendEnrollmentInformationByMail(int enrollmentTokenId, string recipients)
        {
            // Recipients are forwarded as one raw string. Engine errors are mapped by Do, and
            // success answers 200 with no body.
            return Do(() =>
            {
                _androidEngine.CreateEnrollmentTokenProvisioningInformationMail(Transaction, enrollmentTokenId, recipients);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// GET /SelectApplication.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("SelectApplication"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetSelectApplication(Guid enterpriseId)
        {
            // Read-only, because the action only fetches a web token, which becomes the view model
            // as it is.
            Transaction.IsReadOnly = true;

            return Do(() =>
            {
                // The enterprise comes from the query string rather than from the session; the
                // same IframeFeatures.None flag is used for the advanced configuration screen.
                var value = _androidEngine.GetWebToken(Transaction, enterpriseId, IframeFeatures.None);
                var model = value;
                return PartialView("SelectApplication", model);
            });
        }

        /// <summary>
        /// GET /ApplicationAdvancedConfiguration.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("ApplicationAdvancedConfiguration"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetApplicationAdvancedConfiguration(string packageName, string mcmId)
        {
            // The session check runs before the package check, so a missing enterprise answers 500
            // with a null body even when packageName is also missing.
            if (!DataSession.AndroidEnterprise.HasValue)
            {
                return new JsonNetResult(HttpStatusCode.InternalServerError, null);
            }

            Transaction.IsReadOnly = true;

            if (string.IsNullOrEmpty(packageName))
            {
                return new HttpStatusCodeResult((int)HttpStatusCode.BadRequest, "Package name is required.");
            }

            return Do(() =>
            {
                // Only the token string (Value) goes into the model, together with the package
                // name and the mcmId, which is passed through untouched and may be null.
                var value = _androidEngine.GetWebToken(Transaction, DataSession.AndroidEnterprise.Value, IframeFeatures.None);

                var model = new AndroidApplicationAdvancedConfigurationsModel
                {
                    Value = value.Value,
                    PackageName = packageName,
                    McmId = mcmId,
                };
                return PartialView("ApplicationAdvancedConfigurations", model);
            });
        }

        /// <summary>
        /// GET /GetCompliance.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetCompliance"), OutputCache(VaryByParam = "*", Duration = 0, NoStore = true), HttpGet]
        public ActionResult GetCompliance()
        {
            // Read-only because compliance is only read; the values are computed for the logged
            // user.
            Transaction.IsReadOnly = true;

            return Do(() =>
            {
                var values = _androidEngine.GetCompliance(Transaction, LoggedUser);
                return new JsonNetResult(values);
            });
        }

        /// <summary>
        /// Hook inherited from WebController: while _androidEngine is not running it answers 404
        /// instead of calling the base implementation; otherwise the base decides.
        /// </summary>
        protected override ActionResult PreprocessAction(DaoTransaction daoTransaction)
        {
            if (!_androidEngine.IsRunning)
            {
                return HttpNotFound();
            }

            return base.PreprocessAction(daoTransaction);
        }

        /// <summary>
        /// POST /GetEnterpriseRegistrationUrl.
        /// </summary>
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*"), AuthorizeAttribute(Roles = "android_manage"), HttpPost]
        public ActionResult GetEnterpriseRegistrationUrl()
        {
            return Do(() =>
            {
                // The registration URL is requested for the logged user's email. Only the URL and
                // the enterprise identifier are copied into an anonymous object, so no other field
                // of the registration information reaches the client.
                var registrationInformation = _androidEngine.GetEnterpriseRegistrationUrl(Transaction, LoggedUser.Email);
                return new JsonNetResult(new { RegistrationUrl = registrationInformation.RegistrationUrl, EnterpriseIdentifier = registrationInformation.EnterpriseIdentifier });
            });
        }

        /// <summary>
        /// GET /RegistrationCallback.
        /// </summary>
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*"), AuthorizeAttribute(Roles = "android_manage"), HttpGet]
        public ActionResult RegistrationCallback(Guid enterpriseIdentifier, string enterpriseToken)
        {
            return Do(() =>
            {
                // Creates the enterprise from the identifier and token in the query string, then
                // shows the completion view with it; a failure is mapped by Do into a status
                // result instead of the view.
                var enterprise = _androidEngine.CreateEnterprise(Transaction, enterpriseIdentifier, enterpriseToken);
                return PartialView("CompleteRegistration", enterprise);
            });
        }

        [AuthorizeAttribute(Roles = "android_manage"), HttpGet]
        public ActionResult GetEnterprise(Guid enterpriseId)
        {
            Transaction.IsReadOnly = true;
            // Read-only lookup returned as JSON. A missing row, which GetCurrentEnterprise shows
            // can surface as ObjectNotFoundException, ends as a logged 500 through Do.
            return Do(() => new JsonNetResult(_androidEngine.GetEnterpriseForUi(Transaction, enterpriseId)));
        }

        /// <summary>
        /// Runs a lambda that builds its own result and maps failures.
        /// AndroidDevicesManagementException becomes 500 with its message as JSON;
        /// GoogleApiException keeps the status the API reported; LocalizedException is logged and
        /// rethrown; anything else is logged and answered with a bare 500. Lambdas that return a
        /// result bind to this overload, while lambdas that end with a bare return bind to the
        /// Action overload below.
        /// </summary>
        private ActionResult Do<T>(Func<T> action) where T : ActionResult
        {
            try
            {
                return action();
            }
            catch (AndroidDevicesManagementException ex)
            {
                return new JsonNetResult(HttpStatusCode.InternalServerError, ex.Message);
            }
            catch (GoogleApiException ex)
            {
                // The API's status is passed straight through: a 403 from the Google API reaches
                // the browser as 403 with the API's message.
                return new JsonNetResult(ex.HttpStatusCode, ex.Message);
            }
            catch (LocalizedException ex)
            {
                _logger.Error(ex);
                // throw; rethrows with the original stack trace, so localized errors are handled
                // outside this controller rather than turned into a status here.
                throw;
            }
            catch (Exception ex)
            {
                // The general Exception clause has to stay last; the compiler rejects a catch that
                // follows a clause already catching its type.
                _logger.Error(ex);
                return new HttpStatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Same exception mapping as Do&lt;T&gt;, but success always answers 204 No Content.
        /// CreatePolicy, EditPolicy and DeleteAdvancedConfiguration use this overload because their
        /// lambdas end with a bare return.
        /// </summary>
        private ActionResult Do(Action action)
        {
            try
            {
                action();
                return new HttpStatusCodeResult((int)HttpStatusCode.NoContent);
            }
            catch (AndroidDevicesManagementException ex)
            {
                return new JsonNetResult(HttpStatusCode.InternalServerError, ex.Message);
            }
            catch (GoogleApiException ex)
            {
                return new JsonNetResult(ex.HttpStatusCode, ex.Message);
            }
            catch (LocalizedException ex)
            {
                _logger.Error(ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new HttpStatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// POST /SetEnterpriseSettings.
        /// </summary>
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*"), AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), HttpPost, ValidateAntiForgeryToken]
        public ActionResult SetEnterpriseSettings(Guid enterpriseId, string displayName, int groupId, AndroidContactInfoModel contactInfo)
        {
            return Do(() =>
            {
                // contactInfo is bound from the posted form as a model. Display name, group and
                // contact data are saved in one engine call, and success answers 200.
                _androidEngine.SetEnterpriseSettings(Transaction, enterpriseId, displayName, groupId, contactInfo);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST /DeleteEnterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("DeleteEnterprise"), HttpPost]
        public ActionResult DeleteEnterprise(Guid enterpriseId)
        {
            return Do(() =>
            {
                // The session's current enterprise is not cleared here; GetCurrentEnterprise later
                // treats a deleted enterprise as absent through its ObjectNotFoundException and
                // EnterpriseDeleted handling and falls back.
                _androidEngine.DeleteEnterprise(Transaction, enterpriseId);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST /DisableEnterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("DisableEnterprise"), HttpPost]
        public ActionResult DisableEnterprise(Guid enterpriseId)
        {
            return Do(() =>
            {
                // DataSession.AndroidEnterprise is left as it is; GetCurrentEnterprise stops
                // returning a disabled enterprise because it requires Enabled, and then falls back
                // to the automatic choice.
                _androidEngine.DisableEnterprise(Transaction, enterpriseId);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST /EnableEnterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("EnableEnterprise"), HttpPost]
        public ActionResult EnableEnterprise(Guid enterpriseId)
        {
            return Do(() =>
            {
                // Same shape as disable: one engine call by enterprise id inside Do, and 200 on
                // success.
                _androidEngine.EnableEnterprise(Transaction, enterpriseId);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST /GenerateEnterpriseUpgradeUrl.
        /// </summary>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAndroidAdministrate), ActionName("GenerateEnterpriseUpgradeUrl"), HttpPost]
        public ActionResult GenerateEnterpriseUpgradeUrl(Guid enterpriseId)
        {
            return Do(() =>
            {
                // The URL is wrapped as { url }, so the JSON property is named url.
                var url = _androidEngine.GenerateEnterpriseUpgradeUrl(Transaction, enterpriseId);
                return new JsonNetResult(new { url });
            });
        }

        /// <summary>
        /// POST /CreateEnrollmentToken.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("CreateEnrollmentToken"), HttpPost]
        public ActionResult CreateEnrollmentToken(int policyId, bool allowPersonalUsage, bool oneTimeOnly, long? duration = null)
        {
            return Do(() =>
            {
                // duration is optional and forwarded unchanged; the new token is returned with 201
                // Created instead of the 200 used by the other create-like actions.
                var token = _androidEngine.CreateEnrollmentToken(Transaction, policyId, allowPersonalUsage, oneTimeOnly, duration);
                return new JsonNetResult(HttpStatusCode.Created, token);
            });
        }

        /// <summary>
        /// POST /DeleteEnrollmentToken.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("DeleteEnrollmentToken"), HttpPost]
        public ActionResult DeleteEnrollmentToken(int enrollmentTokenId)
        {
            return Do(() =>
            {
                // One engine call by token id; the mapping in Do decides the status on failure,
                // and success answers 200.
                _androidEngine.DeleteEnrollmentToken(Transaction, enrollmentTokenId);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST /DeletePolicy.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("DeletePolicy"), HttpPost]
        public ActionResult DeletePolicy(int policyId)
        {
            return Do(() =>
            {
                // One engine call by policy id; any refusal from the engine surfaces through Do's
                // exception mapping.
                _androidEngine.DeletePolicy(Transaction, policyId);
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST /DeployPolicy.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("DeployPolicy"), HttpPost]
        public ActionResult DeployPolicy(int policyId, Guid? agentIdentifier)
        {
            return Do(() =>
            {
                // The command carries names, not the policy id: the policy Name, its enterprise's
                // display name and the policy DisplayName.
                var policy = _androidEngine.GetPolicy(Transaction, policyId);
                var command = new DeployPolicyCommand
                {
                    Model = new DeployPolicyModel()
                    {
                        PolicyName = policy.Name,
                        EnterpriseName = policy.AndroidEnterprise.DisplayName,
                        DisplayName = policy.DisplayName,
                    },
                };

                // With an agent, the command is published to that single device at once. Without
                // one, it is queued through AddCommand, the same path the DeployPolicyModule form
                // posts to.
                if (agentIdentifier.HasValue)
                {
                    PublishCommand(command, new[] { agentIdentifier.Value });
                }
                else
                {
                    AddCommand(command, true, false);
                }
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// GET /CreatePolicy.
        /// Gets data for creating a new policy for an Enterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("CreatePolicy"), HttpGet]
        public ActionResult GetPolicyFormForCreatePolicy()
        {
            // A current enterprise is required; without one the form is refused with 500 before
            // the transaction is made read-only.
            if (!DataSession.AndroidEnterprise.HasValue)
            {
                return new JsonNetResult(HttpStatusCode.InternalServerError, null);
            }

            Transaction.IsReadOnly = true;

            return Do(() =>
            {
                var enterprise = _androidEngine.GetEnterpriseForUi(Transaction, DataSession.AndroidEnterprise.Value);

                // The group name is exposed for a non-root group, or as null when the group id no
                // longer resolves; a root group, or an enterprise with no group, leaves the key
                // unset.
                if (enterprise.GroupId.HasValue)
                {
                    var group = daoFactory.CreateDaoGroupManual(Transaction).Get(enterprise.GroupId.Value);
                    if (group == null || !group.IsRootGroup)
                    {
                        ViewData["Enterprise_GroupName"] = group?.Name;
                    }
                }

                // Identifier, display name and resource name are always set, so the form can show
                // and post them whatever the group state.
                ViewData["Enterprise_Identifier"] = enterprise.Identifier;
                ViewData["Enterprise_DisplayName"] = enterprise.DisplayName;
                ViewData["Enterprise_Name"] = enterprise.Name;

                // A fresh policy name is built under the enterprise's resource name. For example,
                // Name E gives E/policies/ followed by a new GUID, so every opened form proposes a
                // distinct name.
                var policy = new Policy
                {
                    Name = $"{enterprise.Name}/policies/{Guid.NewGuid()}",
                };
                return PartialView("PolicyForm", policy);
            });
        }

        /// <summary>
        /// POST /CreatePolicy.
        /// Save a new policy for an Enterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("CreatePolicy"), HttpPost]
        public ActionResult CreatePolicy(PolicyFormContent data)
        {
            return Do(() =>
            {
                // The enterprise comes from the posted form, not from the session; success answers
                // 204 through the Action overload of Do.
                _androidEngine.CreatePolicy(Transaction, data.EnterpriseId, data.DisplayName, data.Description, data.Policy);
                return;
            });
        }

        /// <summary>
        /// GET /EditPolicy.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("EditPolicy"), HttpGet]
        public ActionResult EditPolicy(int id)
        {
            return Do(() =>
            {
                // Fills the same PolicyForm view as the create form, but from the stored policy:
                // ViewData carries the ids and enterprise names, and the raw policy becomes the
                // model.
                var policy = _androidEngine.GetPolicy(Transaction, id);

                ViewData["PolicyId"] = policy.Id;
                ViewData["PolicyName"] = policy.DisplayName;
                ViewData["PolicyDescription"] = policy.Description;
                ViewData["Enterprise_Identifier"] = policy.AndroidEnterprise.Identifier;
                ViewData["Enterprise_DisplayName"] = policy.AndroidEnterprise.DisplayName;
                ViewData["Enterprise_Name"] = policy.AndroidEnterprise.Name;

                // A root-group enterprise gets no group name, which matches the create form.
                if (!policy.AndroidEnterprise.Group.IsRootGroup)
                {
                    ViewData["Enterprise_GroupName"] = policy.AndroidEnterprise.Group.Name;
                }

                // Points the shared form at the EditPolicy POST; the create path leaves this key
                // unset.
                ViewData["SubmitUrl"] = "/AndroidDevicesManagement/EditPolicy";
                return PartialView("PolicyForm", policy.RawPolicy);
            });
        }

        /// <summary>
        /// POST /EditPolicy.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("EditPolicy"), HttpPost]
        public ActionResult EditPolicy(PolicyFormContent data)
        {
            return Do(() =>
            {
                // No enterprise id is passed; the engine receives only the names and the policy
                // content, and success answers 204.
                _androidEngine.UpdatePolicy(Transaction, data.DisplayName, data.Description, data.Policy);
                return;
            });
        }

        /// <summary>
        /// POST /DeleteAdvancedConfiguration.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("DeleteAdvancedConfiguration"), HttpPost]
        public ActionResult DeleteAdvancedConfiguration(int policyId, string packageName)
        {
            // Validated before Do, so an empty package name answers 400 with a text description
            // and never reaches the engine.
            if (string.IsNullOrEmpty(packageName))
            {
                return new HttpStatusCodeResult((int)HttpStatusCode.BadRequest, "Package name is required.");
            }

            return Do(() =>
            {
                _androidEngine.DeleteApplicationAdvancedConfiguration(Transaction, packageName, policyId);
                return;
            });
        }

        /// <summary>
        /// GET /GetApplicationsDetails.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetApplicationsDetails"), HttpGet]
        public ActionResult GetApplicationsDetails(Guid enterpriseIdentifier, string packageNames, int? policyId = null)
        {
            Transaction.IsReadOnly = true;

            // The transaction is already read-only at this point, so even the 400 path leaves it
            // marked read-only.
            if (string.IsNullOrEmpty(packageNames))
            {
                return new HttpStatusCodeResult((int)HttpStatusCode.BadRequest, "Package names are required.");
            }

            return Do(() =>
            {
                var enterprise = _androidEngine.GetEnterprise(Transaction, enterpriseIdentifier);
                // packageNames is a JSON array string: ["a.b","c.d"] gives two engine lookups, in
                // that order. Malformed JSON throws inside Do and ends as a logged 500.
                var values = JsonConvert.DeserializeObject<string[]>(packageNames);

                // Each lookup gets the optional policyId and the browser's two-letter language,
                // such as de for a German culture. ToList forces every lookup to run here inside
                // Do's try block instead of later, when the JSON result is written.
                var appDetails = values.Select(packageName => _androidEngine.GetApplicationDetails(Transaction, enterprise, packageName, policyId, BrowserCulture.TwoLetterISOLanguageName)).ToList();

                return new JsonNetResult(appDetails);
            });
        }

        /// <summary>
        /// GET /Index.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), HttpGet]
        public ActionResult Index()
        {
            return PartialView("Index");
        }

        /// <summary>
        /// GET /ApplicationPermissions.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("ApplicationPermissions"), HttpGet]
        public ActionResult GetApplicationPermissions(string packageName)
        {
            // As in the advanced-configuration action, the session check comes first and answers
            // 500 with a null body before the package name is validated.
            if (!DataSession.AndroidEnterprise.HasValue)
            {
                return new JsonNetResult(HttpStatusCode.InternalServerError, null);
            }

            Transaction.IsReadOnly = true;

            if (string.IsNullOrEmpty(packageName))
            {
                return new HttpStatusCodeResult((int)HttpStatusCode.BadRequest, "Package name is required.");
            }

            return Do(() =>
            {
                ViewData["PackageName"] = packageName;
                var enterprise = _androidEngine.GetEnterprise(Transaction, DataSession.AndroidEnterprise.Value);
                // The engine returns the permission groups as the view model and reports the
                // application's display name through the out parameter, which is placed in
                // ViewData next to the package name.
                var groups = _androidEngine.GetApplicationPermissions(enterprise, packageName, BrowserCulture.TwoLetterISOLanguageName, out string appName);
                ViewData["AppName"] = appName;
                return PartialView("AndroidDevicesManagement/ApplicationPermissionsModal", groups);
            });
        }

        /// <summary>
        /// POST /PushNotification
        /// Notification API.
        /// </summary>
        [Miletia.Controllers.Web.Common.AllowAnonymousAttribute, HttpPost, ActionName("PushNotification")]
        public HttpStatusCodeResult PushNotification()
        {
            // Anonymous endpoint for push messages. The raw request body is parsed as JSON, the
            // subscription and message properties are read, and the engine processes them in this
            // request's transaction.
            try
            {
                // Disposing the reader at the end of the using block also disposes the request
                // input stream it wraps.
                using (var reader = new System.IO.StreamReader(HttpContext.Request.InputStream))
                {
                    JObject message = JObject.Parse(reader.ReadToEnd());
                    // The null-conditional operators leave subscription or data null when the
                    // property is missing, and these values go to ProcessNotification unchecked.
                    string subscription = message["subscription"]?.Value<string>();
                    PubSubMessage data = message["message"]?.ToObject<PubSubMessage>();

                    _androidEngine.ProcessNotification(Transaction, subscription, data);
                }

                // 200 is sent only when parsing and processing both finish without an exception.
                return new HttpStatusCodeResult((int)HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the whole exception as in Do, and
                // every failure, including invalid JSON, answers 500.
                _logger.Error(ex.Message);
                return new HttpStatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// GET android/GetApplicablePolicies.
        /// Gets applicables policy for a device.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetApplicablePolicies"), HttpGet]
        public ActionResult GetApplicablePolicies(Guid agentIdentifier, string search, int offset, int limit, string sort = null, string order = "asc")
        {
            return Do(() =>
            {
                // The enterprise is not taken from the session; the engine resolves the applicable
                // policies from the agent identifier alone.
                _ = Localization.TryGet("AndroidDevicesManagement_Policies_DefaultPolicy", out string defaultPolicy);
                var gridQuery = new GridQuery(search, offset, limit, sort, order);
                var policies = _androidEngine.GetApplicablePolicies(Transaction, agentIdentifier, gridQuery, defaultPolicy);

                return new JsonNetResult(policies);
            });
        }

        /// <summary>
        /// GET /GetEnterprisePolicies.
        /// Get available policy for enterprise.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("GetEnterprisePolicies"), HttpGet]
        public ActionResult GetEnterprisePolicies(Guid enterpriseId, string search, int offset, int limit, string sort = null, string order = "asc")
        {
            return Do(() =>
            {
                // Same as GetPoliciesTableData, but for an explicit enterprise id passed to a
                // different GetPolicies overload, and wrapped in Do.
                _ = Localization.TryGet("AndroidDevicesManagement_Policies_DefaultPolicy", out string defaultPolicy);
                var gridQuery = new GridQuery(search, offset, limit, sort, order);
                var policies = _androidEngine.GetPolicies(Transaction, enterpriseId, gridQuery, defaultPolicy);

                return new JsonNetResult(policies);
            });
        }

        /// <summary>
        /// GET AndroidDevicesManagement/DeployPolicyModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult DeployPolicyModule()
        {
            // Each command module uses four actions. GET renders a blank command for the form,
            // POST queues it through AddCommand and re-renders it, View re-renders a stored
            // command, and Edit passes it to EditCommand before re-rendering. All use the route
            // that GetView returns for the command type.
            return PartialView("Modules/DeployPolicyModule", new DeployPolicyCommand { Model = new DeployPolicyModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/DeployPolicyModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult DeployPolicyModule(DeployPolicyCommand command)
        {
            // The posted model is kept, so the policy fields from the form travel with the queued
            // command.
            AddCommand(command, true, false);
            return PartialView("Modules/DeployPolicyModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/DeployPolicyModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeployPolicyModuleView(DeployPolicyCommand command)
        {
            // Renders the posted command unchanged; nothing is queued or edited.
            return PartialView("Modules/DeployPolicyModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/DeployPolicyModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeployPolicyModuleEdit(DeployPolicyCommand command)
        {
            // EditCommand receives the posted command before the form is re-rendered with the same
            // values.
            EditCommand(command);
            return PartialView("Modules/DeployPolicyModule", command);
        }

        /// <summary>
        /// POST android/LockDevice.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("LockDevice"), HttpPost]
        public ActionResult LockDevice(Guid agentIdentifier)
        {
            return Do(() =>
            {
                // A new empty LockAndroidModel is sent, and the command is published straight to
                // one agent instead of being queued.
                var command = new LockAndroidCommand
                {
                    Model = new LockAndroidModel(),
                };

                PublishCommand(command, new[] { agentIdentifier });
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST android/RebootDevice.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("RebootDevice"), HttpPost]
        public ActionResult RebootDevice(Guid agentIdentifier)
        {
            return Do(() =>
            {
                // Same immediate path as LockDevice, with a new RebootAndroidModel.
                var command = new RebootAndroidCommand
                {
                    Model = new RebootAndroidModel(),
                };

                PublishCommand(command, new[] { agentIdentifier });
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST android/RetrievedDevice.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("RetrievedDevice"), HttpPost]
        public ActionResult RetrievedDevice(Guid agentIdentifier)
        {
            return Do(() =>
            {
                // RetrievedDevice sends the stop-lost-mode command, the same type that
                // StopLostModeModule queues.
                var command = new StopLostModeAndroidCommand
                {
                    Model = new StopLostModeAndroidModel(),
                };

                PublishCommand(command, new[] { agentIdentifier });
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// POST android/RelinquishDevice.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), ActionName("RelinquishDevice"), HttpPost]
        public ActionResult RelinquishDevice(Guid agentIdentifier)
        {
            return Do(() =>
            {
                // Same immediate path, with a new RelinquishOwnershipAndroidModel for one agent.
                var command = new RelinquishOwnershipAndroidCommand
                {
                    Model = new RelinquishOwnershipAndroidModel(),
                };

                PublishCommand(command, new[] { agentIdentifier });
                return new HttpStatusCodeResult(200);
            });
        }

        /// <summary>
        /// GET AndroidDevicesManagement/LockDeviceModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult LockDeviceModule()
        {
            return PartialView("Modules/LockDeviceModule", new LockAndroidCommand { Model = new LockAndroidModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/LockDeviceModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult LockDeviceModule(LockAndroidCommand command)
        {
            // Any model values from the form are replaced by a new LockAndroidModel before
            // queueing, so the queued command always carries a default model.
            command.Model = new LockAndroidModel();
            AddCommand(command, true, false);
            return PartialView("Modules/LockDeviceModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/LockDeviceModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult LockDeviceModuleView(LockAndroidCommand command)
        {
            // Renders the stored command as posted; no model reset happens on this path.
            return PartialView("Modules/LockDeviceModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/LockDeviceModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult LockDeviceModuleEdit(LockAndroidCommand command)
        {
            // Unlike the POST module action, the posted model is not replaced before EditCommand.
            EditCommand(command);
            return PartialView("Modules/LockDeviceModule", command);
        }

        /// <summary>
        /// GET AndroidDevicesManagement/ResetPasswordModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult ResetPasswordModule()
        {
            // The blank reset form starts with AskCredentialOnBoot set to true.
            return PartialView("Modules/ResetPasswordModule", new ResetPasswordAndroidCommand
            {
                Model = new ResetPasswordAndroidModel
                {
                    AskCredentialOnBoot = true,
                },
            });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/ResetPasswordModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult ResetPasswordModule(ResetPasswordAndroidCommand command)
        {
            // Unlike lock and reboot, the posted model is queued as sent, so the form's values
            // travel with the command.
            AddCommand(command, true, false);
            return PartialView("Modules/ResetPasswordModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/ResetPasswordModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult ResetPasswordModuleView(ResetPasswordAndroidCommand command)
        {
            return PartialView("Modules/ResetPasswordModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/ResetPasswordModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult ResetPasswordModuleEdit(ResetPasswordAndroidCommand command)
        {
            // EditCommand receives the command with its posted model, then the form is
            // re-rendered.
            EditCommand(command);
            return PartialView("Modules/ResetPasswordModule", command);
        }

        /// <summary>
        /// GET AndroidDevicesManagement/RebootDeviceModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult RebootDeviceModule()
        {
            return PartialView("Modules/RebootDeviceModule", new RebootAndroidCommand { Model = new RebootAndroidModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/RebootDeviceModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult RebootDeviceModule(RebootAndroidCommand command)
        {
            // As with lock, the posted model is replaced by a new RebootAndroidModel before
            // queueing.
            command.Model = new RebootAndroidModel();
            AddCommand(command, true, false);
            return PartialView("Modules/RebootDeviceModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/RebootDeviceModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult RebootDeviceModuleView(RebootAndroidCommand command)
        {
            return PartialView("Modules/RebootDeviceModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/RebootDeviceModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult RebootDeviceModuleEdit(RebootAndroidCommand command)
        {
            // Edits go through EditCommand with the model as posted.
            EditCommand(command);
            return PartialView("Modules/RebootDeviceModule", command);
        }

        /// <summary>
        /// GET AndroidDevicesManagement/RelinquishOwnershipModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult RelinquishOwnershipModule()
        {
            return PartialView("Modules/RelinquishOwnershipModule", new RelinquishOwnershipAndroidCommand { Model = new RelinquishOwnershipAndroidModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/RelinquishOwnershipModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult RelinquishOwnershipModule(RelinquishOwnershipAndroidCommand command)
        {
            // The posted model is replaced by a new RelinquishOwnershipAndroidModel before
            // queueing.
            command.Model = new RelinquishOwnershipAndroidModel();
            AddCommand(command, true, false);
            return PartialView("Modules/RelinquishOwnershipModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/RelinquishOwnershipModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult RelinquishOwnershipModuleView(RelinquishOwnershipAndroidCommand command)
        {
            return PartialView("Modules/RelinquishOwnershipModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/RelinquishOwnershipModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult RelinquishOwnershipModuleEdit(RelinquishOwnershipAndroidCommand command)
        {
            EditCommand(command);
            return PartialView("Modules/RelinquishOwnershipModule", command);
        }

        /// <summary>
        /// GET AndroidDevicesManagement/ClearAppsDataModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult ClearAppsDataModule()
        {
            return PartialView("Modules/ClearAppsDataModule", new ClearAppsDataAndroidCommand { Model = new ClearAppsDataAndroidModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/ClearAppsDataModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult ClearAppsDataModule(ClearAppsDataAndroidCommand command)
        {
            // The posted model is queued unchanged.
            AddCommand(command, true, false);
            return PartialView("Modules/ClearAppsDataModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/ClearAppsDataModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult ClearAppsDataModuleView(ClearAppsDataAndroidCommand command)
        {
            // Sets ViewData IsView to true before rendering; the View actions of the other modules
            // set nothing.
            ViewData["IsView"] = true;
            return PartialView("Modules/ClearAppsDataModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/ClearAppsDataModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult ClearAppsDataModuleEdit(ClearAppsDataAndroidCommand command)
        {
            EditCommand(command);
            return PartialView("Modules/ClearAppsDataModule", command);
        }

        /// <summary>
        /// GET AndroidDevicesManagement/StartLostModeModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult StartLostModeModule()
        {
            return PartialView("Modules/StartLostModeModule", new StartLostModeAndroidCommand { Model = new StartLostModeAndroidModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/StartLostModeModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult StartLostModeModule(StartLostModeAndroidCommand command)
        {
            // The posted model is queued unchanged.
            AddCommand(command, true, false);
            return PartialView("Modules/StartLostModeModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/StartLostModeModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult StartLostModeModuleView(StartLostModeAndroidCommand command)
        {
            return PartialView("Modules/StartLostModeModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/StartLostModeModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult StartLostModeModuleEdit(StartLostModeAndroidCommand command)
        {
            EditCommand(command);
            return PartialView("Modules/StartLostModeModule", command);
        }

        /// <summary>
        /// GET AndroidDevicesManagement/StopLostModeModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "android_manage"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult StopLostModeModule()
        {
            return PartialView("Modules/StopLostModeModule", new StopLostModeAndroidCommand { Model = new StopLostModeAndroidModel() });
        }

        /// <summary>
        /// POST AndroidDevicesManagement/StopLostModeModule.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult StopLostModeModule(StopLostModeAndroidCommand command)
        {
            // The posted model is replaced by a new StopLostModeAndroidModel before queueing, as
            // for lock, reboot and relinquish.
            command.Model = new StopLostModeAndroidModel();
            AddCommand(command, true, false);
            return PartialView("Modules/StopLostModeModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/StopLostModeModuleView.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult StopLostModeModuleView(StopLostModeAndroidCommand command)
        {
            return PartialView("Modules/StopLostModeModule", command);
        }

        /// <summary>
        /// POST AndroidDevicesManagement/StopLostModeModuleEdit.
        /// </summary>
        [AuthorizeAttribute(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post)]
        public ActionResult StopLostModeModuleEdit(StopLostModeAndroidCommand command)
        {
            // EditCommand receives the command with its model as posted.
            EditCommand(command);
            return PartialView("Modules/StopLostModeModule", command);
        }

        /// <summary>
        /// NonAction keeps this public interface member from being routed as an MVC action.
        /// </summary>
        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
        {
        }

        /// <summary>
        /// Maps a command to the route of its module form. The is checks also match derived types,
        /// so the first matching branch wins, and any other command type gets null.
        /// </summary>
        public string GetView(ICommand command)
        {
            if (command is LockAndroidCommand)
            {
                return "/AndroidDevicesManagement/LockDeviceModule";
            }
            else if (command is ResetPasswordAndroidCommand)
            {
                return "/AndroidDevicesManagement/ResetPasswordModule";
            }
            else if (command is RebootAndroidCommand)
            {
                return "/AndroidDevicesManagement/RebootDeviceModule";
            }
            else if (command is RelinquishOwnershipAndroidCommand)
            {
                return "/AndroidDevicesManagement/RelinquishOwnershipModule";
            }
            else if (command is ClearAppsDataAndroidCommand)
            {
                return "/AndroidDevicesManagement/ClearAppsDataModule";
            }
            else if (command is StartLostModeAndroidCommand)
            {
                return "/AndroidDevicesManagement/StartLostModeModule";
            }
            else if (command is StopLostModeAndroidCommand)
            {
                return "/AndroidDevicesManagement/StopLostModeModule";
            }
            else if (command is DeployPolicyCommand)
            {
                return "/AndroidDevicesManagement/DeployPolicyModule";
            }
            else
            {
                return null;
            }
        }
    }
}

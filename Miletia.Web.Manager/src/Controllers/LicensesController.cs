/*
 * Backs the device enrollment and license pages: it renders panels, stores enrollment settings
 * through a configuration wrapper, and discovers, enrolls, cancels, removes, replaces and
 * unenrolls agents. Many actions act on the session's DevicesOverviewSelection, a set of agent
 * identifiers that the grid endpoints prune and mark and the selection endpoints edit. Removal and
 * unenrollment take two requests: one stores the targets under a TokenManager token, and a
 * Continue action redeems that token together with a confirmation password. Writes mostly go
 * through a DaoContext on the request transaction, with overview, device list, group and license
 * refreshes queued for after commit or request end; bulk unenrollment runs on its own thread in
 * batches of 50.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Authentication;
using System.Threading;
using System.Web.Mvc;
using NHibernate.Criterion;
using Miletia.AccountEngine;
using Miletia.AndroidDevicesManagement;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.Dao.Repository;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Manager.Authentication;
using Miletia.Common.Manager.Token;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Grids;
using Miletia.Dao.Models;
using Miletia.Dao.Models.Licenses;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Identity;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Utils;
using Miletia.Dao.Wrapper;
using Miletia.LicenseEngine;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Models.Identity;
using Miletia.Manager.Engine;
using Miletia.MonitoringEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Groups;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using Miletia.SchedulingEngine;
using Miletia.VncSecureEngine;
using Miletia.Web.Manager.Engine;
using Miletia.Web.Manager.Models.Licenses;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Licensing controller
    /// </summary>
    public class LicensesController : WebController
    {
        /// <summary>
        /// Store for the "enroll_auto" and "enroll_port" keys. SetConfig only changes the value
        /// held by the wrapper; the actions below call SaveConfiguration with the request
        /// transaction to persist it.
        /// </summary>
        private IWrapperDaoManagerConfiguration managerConfiguration;

        /// <summary>
        /// Constructor
        /// </summary>
        public LicensesController() : base(null)
        {
            // Each controller instance starts with its own default wrapper, which
            // SetDaoManagerConfiguration can later replace.
            this.managerConfiguration = new WrapperDaoManagerConfiguration();
        }

        /// <summary>
        /// Sets the daoManagerConfiguration
        /// </summary>
        /// <param name="daoManagerConfiguration">a daoManagerConfiguration</param>
        [NonAction]
        public void SetDaoManagerConfiguration(IWrapperDaoManagerConfiguration daoManagerConfiguration)
        {
            // Marked NonAction so MVC never routes a request here; the wrapper given replaces the
            // store used by every later action on this instance.
            this.managerConfiguration = daoManagerConfiguration;
        }

        /// <summary>
        /// The panel for Manager / Licenses menu, tab Licenses
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage,discover_manage")]
        public ActionResult PanelLicenses()
        {
            // InitInfo fills the ViewData entries that the partial view reads: device count,
            // licensed count, the auto-enroll flag and the enroll port.
            this.InitInfo();
            return this.PartialView();
        }

        /// <summary>
        /// The devices overview panel of the Licenses page
        /// </summary>
        /// <param name="androidEnterpriseId">The Android enterprise filter</param>
        /// <param name="androidPolicyId">The Android enrollment policy filter</param>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public ActionResult DevicesOverview(int? androidEnterpriseId = null, int? androidPolicyId = null)
        {
            // The context wraps the request transaction and is disposed when the using block ends,
            // after the view data is filled.
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                var daoAgent = daoContext.Create<DaoAgent>();
                // DaoAgent.HavingLegacy is handed to the view unchanged under the key
                // "LegacyAvailable".
                this.ViewData["LegacyAvailable"] = daoAgent.HavingLegacy;

                // A missing, empty or non-boolean value makes TryParse fail, so AutoEnrollment is
                // false; "True" or "true" gives true because bool.TryParse ignores case.
                string autoEnrollementString = this.managerConfiguration.GetConfig("enroll_auto");
                bool autoEnrollement;
                this.ViewData["AutoEnrollment"] = bool.TryParse(autoEnrollementString, out autoEnrollement) && autoEnrollement;

                // Holds one localized caption per filter that was supplied; it stays empty when
                // neither id is given, and the view receives the empty list.
                List<string> androidEnrollmentFilters = new List<string>();
                if (androidPolicyId != null)
                {
                    // Looks up the policy by id; the caption below copes with a null result.
                    AndroidPolicyPoco policy = this._androidEngine.GetPolicy(this.Transaction, androidPolicyId.Value);
                    // The caption is picked in this order: a policy whose display name is exactly
                    // "default" gets the localized default-policy label, any other found policy
                    // keeps its own name, and an unknown id shows the id itself, e.g. 42 becomes
                    // "42".
                    string policyName = policy?.DisplayName == "default"
                        ? Localization.Instance["AndroidDevicesManagement_Policies_DefaultPolicy"]
                        : policy?.DisplayName ?? androidPolicyId.Value.ToString(CultureInfo.InvariantCulture);
                    // Only a found policy gets its enterprise appended, e.g. "Kiosk (Sales)"; an
                    // unknown id stays the bare number.
                    if (policy != null)
                    {
                        policyName += " (" + policy.AndroidEnterprise.DisplayName + ")";
                    }
                    // The localized template receives the policy caption as its single format
                    // argument.
                    androidEnrollmentFilters.Add(string.Format(Localization.Instance["AndroidDevicesManagement_EnrollmentPolicyFilter"], policyName));
                }
                if (androidEnterpriseId != null)
                {
                    // The enterprise is looked up on its own DAO; an unknown id falls back to the
                    // id as an invariant-culture string, the same way the policy caption does.
                    DaoAndroidEnterprise daoAndroidEnterprise = new DaoAndroidEnterprise(this.Transaction);
                    string enterpriseName = daoAndroidEnterprise.Get(androidEnterpriseId.Value)?.DisplayName ?? androidEnterpriseId.Value.ToString(CultureInfo.InvariantCulture);
                    androidEnrollmentFilters.Add(string.Format(Localization.Instance["AndroidDevicesManagement_EnrollmentEnterpriseFilter"], enterpriseName));
                }
                // When both ids are given the list holds two captions, policy first and enterprise
                // second.
                this.ViewData["AndroidEnrollmentFilters"] = androidEnrollmentFilters;
            }

            return this.PartialView();
        }

        /// <summary>
        /// Discover tab of the Licenses page
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "discover_manage")]
        public ActionResult Discover()
        {
            // Fills the same ViewData as PanelLicenses, so the Discover tab and the Licenses tab
            // show the same counts and settings.
            this.InitInfo();
            return this.PartialView();
        }

        /// <summary>
        /// Gets web devices statititics, used in discover page
        /// </summary>
        /// <returns>A statistics model with number of web devices</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "licenser_manage")]
        public JsonResult GetDevicesStatistics()
        {
            // The usage is scoped by the logged-in user and the ExcludeAndroidAgents flag and is
            // serialized as-is into the JSON response.
            LicenseUsage usage = LicenseUtils.GetLicenseUsage(this.LoggedUser, this.ExcludeAndroidAgents, this.daoFactory, this.Transaction);
            return this.Json(usage, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets the LicenseUsage partial view for update
        /// whithout updating all information
        /// </summary>
        /// <returns>A json response with license usage</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult GetLicenseUsage()
        {
            // This action carries no Authorize attribute, so the role check is done here: holding
            // either of the two roles is enough, and anyone else gets a bare 403.
            if (!AccountManager.IsInRole(this.User, "licenser_manage") && !AccountManager.IsInRole(this.User, "enroller_manage"))
            {
                return new HttpStatusCodeResult(403);
            }

            // The registration info follows the same user and Android-exclusion arguments as
            // GetDevicesStatistics and is rendered through the shared "LicenseUsage" partial.
            var registration = this._licenseManager.GetRegistrationInfo(this.Transaction, this.LoggedUser, this.ExcludeAndroidAgents);
            return this.PartialView("LicenseUsage", registration);
        }

        /// <summary>
        /// Initializes the session data
        /// </summary>
        private void InitInfo()
        {
            // Parses the auto-enroll setting like DevicesOverview does; when parsing fails the out
            // value is left false, so the ignored TryParse result gives the same outcome.
            var autoenrollementString = this.managerConfiguration.GetConfig("enroll_auto");

            bool autoenrollement;
            bool.TryParse(autoenrollementString, out autoenrollement);
            // Uses the overload that takes only the factory and transaction; TotalDevices and
            // LicensedDevices become the view's device_count and license_use.
            var availableLicenses = LicenseUtils.GetLicenseUsage(this.daoFactory, this.Transaction);
            this.ViewData["device_count"] = availableLicenses.TotalDevices;
            this.ViewData["license_use"] = availableLicenses.LicensedDevices;

            this.ViewData["auto_enroll"] = autoenrollement;
            // The port is handed to the view as the raw stored string, without parsing.
            this.ViewData["setting_enrollport"] = this.managerConfiguration.GetConfig("enroll_port");
        }

        /// <summary>
        /// Sets the enrollment port setting
        /// </summary>
        /// <param name="enrollPort">the new enrollport setting</param>
        /// <returns>a json result with the save status</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "discover_manage")]
        public JsonResult SetSetting(string enrollPort)
        {
            // The result is built as a success up front; nothing below changes it.
            var result = new KeyValuePair<bool, string>(true, Localization.Instance["LicensesController_saved_success"]);
            if (!string.IsNullOrEmpty(enrollPort))
            {
                // When parsing fails port stays 0 and the range check rejects it, so "8080" is
                // stored while "0", "70000" and "abc" leave the stored port as it was.
                int port;
                int.TryParse(enrollPort, out port);
                if (port >= 1 && port <= 65535)
                {
                    // The caller's original string is stored, not the parsed integer.
                    this.managerConfiguration.SetConfig("enroll_port", enrollPort);
                }
            }

            // Runs whether or not a new port was set, so an empty enrollPort still saves the
            // configuration and still reports success.
            this.managerConfiguration.SaveConfiguration(this.Transaction);
            return this.Json(result);
        }

        /// <summary>
        /// Enables automatic enrollment
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void EnableAutoEnrollment()
        {
            // Invariant formatting stores "True", which bool.TryParse in DevicesOverview and
            // InitInfo reads back as true.
            this.managerConfiguration.SetConfig("enroll_auto", true.ToString(CultureInfo.InvariantCulture));
            this.managerConfiguration.SaveConfiguration(this.Transaction);
        }

        /// <summary>
        /// Disables automatic enrollment
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void DisableAutoEnrollment()
        {
            // Stores "False", which the readers parse back as false and so turn auto-enroll off.
            this.managerConfiguration.SetConfig("enroll_auto", false.ToString(CultureInfo.InvariantCulture));
            this.managerConfiguration.SaveConfiguration(this.Transaction);
        }

        /// <summary>
        /// Discover computers
        /// </summary>
        /// <param name="net_host">the host to discover</param>
        /// <param name="net_from">the first address of the range to discover</param>
        /// <param name="net_to">the last address of the range to discover</param>
        /// <param name="type">the discovery type (broadcast, network or host)</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "discover_manage")]
        public ActionResult Discover(string net_host, string net_from, string net_to, string type)
        {
            // A new EnlistmentManager is built over the global instance for each request; none is
            // kept between calls.
            EnlistmentManager enlistmentManager = new EnlistmentManager(Global.Instance);

            // "broadcast" needs no address, "network" needs both range ends, and "host" needs one
            // host. Any other type, or a missing address, starts nothing, and the action still
            // redirects.
            switch (type)
            {
                case "broadcast":
                    enlistmentManager.Discover();
                    break;

                case "network":
                    if (!string.IsNullOrEmpty(net_from) && !string.IsNullOrEmpty(net_to))
                    {
                        enlistmentManager.Discover(net_from, net_to);
                    }

                    break;

                case "host":
                    if (!string.IsNullOrEmpty(net_host))
                    {
                        enlistmentManager.Discover(net_host);
                    }

                    break;
            }

            // Every branch ends in the same redirect to the DevicesOverview action.
            return this.RedirectToAction("DevicesOverview", "Licenses");
        }

        /// <summary>
        /// Add devices to Devices Overview selection
        /// </summary>
        /// <param name="agentIdentifiers">JSON array of agent identifiers</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void AddToSelection(string agentIdentifiers)
        {
            // Expects a JSON array of GUID strings. Invalid JSON makes DeserializeObject throw,
            // and the Contains check keeps the session selection free of duplicates when an id is
            // posted twice.
            foreach (Guid agentIdentifier in Newtonsoft.Json.JsonConvert.DeserializeObject<Guid[]>(agentIdentifiers))
            {
                if (!this.DataSession.DevicesOverviewSelection.Contains(agentIdentifier))
                {
                    this.DataSession.DevicesOverviewSelection.Add(agentIdentifier);
                }
            }
        }

        /// <summary>
        /// Remove devices from Devices Overview selection
        /// </summary>
        /// <param name="agentIdentifiers">JSON array of agent identifiers</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void RemoveFromSelection(string agentIdentifiers)
        {
            // The same JSON format as AddToSelection; ids that are not in the selection are
            // skipped.
            foreach (Guid agentIdentifier in Newtonsoft.Json.JsonConvert.DeserializeObject<Guid[]>(agentIdentifiers))
            {
                if (this.DataSession.DevicesOverviewSelection.Contains(agentIdentifier))
                {
                    this.DataSession.DevicesOverviewSelection.Remove(agentIdentifier);
                }
            }
        }

        /// <summary>
        /// Add events after commit, like removing sesion variables or launch engines
        /// </summary>
        private void AddEventsAfterCommit()
        {
            // Subscribes to OnRequestFinalized rather than to a transaction event. Each call adds
            // one more handler, so calling it twice in a request queues the two refreshes twice.
            this.OnRequestFinalized += () =>
                                        {
                                            this._asyncEngine.RefreshDevicesOverview();
                                            this._asyncEngine.UpdateLicenses();
                                        };
        }

        /// <summary>
        /// Remove devices from Devices Overview selection
        /// </summary>
        /// <param name="token">The previously-created token for deletion</param>
        /// <param name="confirmationPassword">The delete confirmation password</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void ContinueRemoveSelectedDevices(Guid token, string confirmationPassword)
        {
            try
            {
                // GetTokenData redeems the token with the password; an AuthenticationException
                // from it is turned into the localized message in the outer catch. The items are
                // then split into legacy and non-legacy id sets, each deduplicated, because
                // RemoveSelectedDevices can store the same id twice.
                var agentsToRemove = this.GetTokenData<global::System.Collections.Generic.ICollection<RemoveAgentItem>>(token, confirmationPassword).ToArray();
                // Remove legacy Remote Agent
                var uuidsLegacyToRemove = agentsToRemove.Where(x => x.IsLegacy).Select(x => x.AgentIdentifier).Distinct().ToArray();
                // Remove V3 Remote Agent
                var uuidsV3ToRemove = agentsToRemove.Where(x => !x.IsLegacy).Select(x => x.AgentIdentifier).Distinct().ToArray();

                // The inner try hands any failure from the removals to
                // daoContext.ExceptionHandled, so removal errors never reach the
                // AuthenticationException handler.
                using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
                {
                    try
                    {
                        // Legacy agents are handled first and non-legacy ones second, both in the
                        // same context and transaction.
                        if (uuidsLegacyToRemove.Length > 0)
                        {
                            this.RemoveLegacyDevices(daoContext, uuidsLegacyToRemove);
                        }

                        if (uuidsV3ToRemove.Length > 0)
                        {
                            this.RemoveDevices(daoContext, uuidsV3ToRemove);
                        }

                        // These refreshes hang on the context's TransactionCommitted event, unlike
                        // AddEventsAfterCommit, which uses OnRequestFinalized.
                        daoContext.TransactionCommitted += () =>
                                                           {
                                                               this._asyncEngine.RefreshDevicesOverview();
                                                               this._asyncEngine.UpdateLicenses();
                                                           };
                    }
                    catch (Exception exception)
                    {
                        daoContext.ExceptionHandled(exception);
                    }
                }
            }
            catch (AuthenticationException)
            {
                throw new LocalizedException("DevicesOverview_DeleteDevices_BadAuthentication");
            }
        }

        /// <summary>
        /// Removes agentIdentities using a DAO
        /// </summary>
        /// <param name="daoContext">a DAO Context</param>
        /// <param name="agentIdentifiers">the Agent Identifiers to remove</param>
        private void RemoveDevices(DaoContext daoContext, Guid[] agentIdentifiers)
        {
            // For each identity found, an existing agent is soft-deleted (identity and agent
            // flagged Removed, agent set Unenrolled) and an agent-less identity is deleted
            // outright through DeleteAgentIdentity. Ids with no identity row are skipped.
            var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
            var daoComputer = daoContext.Create<DaoAgent>();
            foreach (var agentIdentity in daoAgentIdentity.Get(agentIdentifiers))
            {
                var agent = daoComputer.Get(agentIdentity.AgentIdentifier);
                if (agent != null)
                {
                    // Android agents must first go through the Android engine; without that engine
                    // the exception stops the loop, and later ids in the array are not processed.
                    if (agent.OSFamily == OSFamily.Android)
                    {
                        if (this._androidEngine != null)
                        {
                            this._androidEngine.RemoveDevice(daoContext.Transaction, agent);
                        }
                        else
                        {
                            throw new AndroidDevicesManagementException("The Android feature is not available");
                        }
                    }
                    // Soft delete: the rows stay in the database with the Removed flag set, and
                    // the agent is marked Unenrolled as well.
                    agentIdentity.Removed = true;
                    daoAgentIdentity.Update(agentIdentity);

                    agent.EnrollementState = EnrollementState.Unenrolled;
                    agent.Removed = true;
                    daoComputer.Update(agent);
                }
                else
                {
                    Logger.GetLogger(this).Debug(string.Format("Agent [{0}] does not exist, delete agent identity !", agentIdentity.AgentIdentifier));
                    // No agent row exists, so the identity is removed for good after other
                    // identities' match lists are cleaned.
                    this.DeleteAgentIdentity(daoAgentIdentity, agentIdentity);
                }

                // The session selection is updated right away, whether or not the transaction
                // later commits.
                this.DataSession.DevicesOverviewSelection.Remove(agentIdentity.AgentIdentifier);
            }
        }

        /// <summary>
        /// Removes agents using a DAO
        /// </summary>
        /// <param name="daoContext">a DAO Context</param>
        /// <param name="agentIdentifiers">the Agent Identifiers to remove</param>
        private void RemoveLegacyDevices(DaoContext daoContext, Guid[] agentIdentifiers)
        {
            // Legacy removal touches only agent rows: identities are left alone and Android
            // handling does not apply.
            var daoComputer = daoContext.Create<DaoAgent>();
            foreach (var agent in daoComputer.Get(agentIdentifiers))
            {
                agent.EnrollementState = EnrollementState.Unenrolled;
                agent.Removed = true;
                daoComputer.Update(agent);
                this.DataSession.DevicesOverviewSelection.Remove(agent.AgentIdentifier);
            }
        }

        /// <summary>
        /// Remove devices from Devices Overview selection
        /// </summary>
        /// <returns>a token response</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult RemoveSelectedDevices()
        {
            // Snapshots the selection so the queries below see a fixed array.
            Guid[] agentIdentifiers = this.DataSession.DevicesOverviewSelection.ToArray();
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                ICollection<RemoveAgentItem> removables = new List<RemoveAgentItem>();
                // Read-only because this step only gathers the removal targets; the writes happen
                // in ContinueRemoveSelectedDevices.
                daoContext.ReadOnly = true;
                var daoAgent = daoContext.Create<DaoAgent>();
                // Removable agents carry their IsLegacy flag; removable identities below are
                // always added as non-legacy, so a non-legacy agent that also has an identity
                // appears twice, and the Continue step deduplicates that.
                foreach (AgentPoco agent in daoAgent.GetRemovable(agentIdentifiers))
                {
                    var item = new RemoveAgentItem(agent.AgentIdentifier, agent.IsLegacy);
                    removables.Add(item);
                }

                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                foreach (var identity in daoAgentIdentity.GetRemovable(agentIdentifiers))
                {
                    var item = new RemoveAgentItem(identity.AgentIdentifier, false);
                    removables.Add(item);
                }

                // An empty selection, or one with nothing removable, ends with a localized error
                // and no token.
                if (!removables.Any())
                {
                    throw new LocalizedException("DevicesOverview_RemoveNoDevice");
                }

                // The token stores the RemoveAgentItem array for the logged-in user; the client
                // posts the token back to ContinueUrl with a password.
                GetTokenResponse response = new GetTokenResponse
                                                {
                                                    TokenId =
                                                        TokenManager.CreateToken(this.LoggedUser, removables.ToArray()),
                                                    ContinueUrl = this.Url.Action("ContinueRemoveSelectedDevices")
                                                };

                // Return the new token response
                return new JsonNetResult(response, Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// Remove devices from Devices Overview selection
        /// </summary>
        /// <param name="token">The previously-created token for deletion</param>
        /// <param name="password">The delete confirmation password</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void ContinueRemoveDevice(Guid token, string password)
        {
            // The credentials pair the logged-in user's login with the password supplied for this
            // request, both trimmed.
            var authUser = new AuthenticationUser
            {
                Username = this.LoggedUser.Login.Trim(),
                Password = password.Trim()
            };

            // Authentication runs before the token is read, but the result is checked only after
            // the identity is loaded, so the error message can name its hostname.
            authUser = Authenticator.Authenticate(authUser);

            // RemoveDevice stores a single Guid in the token, so the data is read back as Guid.
            Guid agentIdentifier = TokenManager.GetData<Guid>(token, this.LoggedUser);
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                AgentIdentityPoco agentIdentityPoco = daoAgentIdentity.Get(agentIdentifier);

                if (!authUser.IsAuthenticated)
                {
                    throw new LocalizedException("DevicesOverview_DeleteDevice_BadAuthentication", agentIdentityPoco.Hostname);
                }
                
                Logger.GetLogger(this).Debug(string.Format("User {0} is authenticated, continue remove device {1}", authUser.Username, agentIdentityPoco.AgentIdentifier));
                
                var daoComputer = daoContext.Create<DaoAgent>();
                var agentPoco = daoComputer.Get(agentIdentityPoco.AgentIdentifier);
                // The same two branches as RemoveDevices: soft-delete when an agent row exists,
                // hard delete of the identity otherwise. Unlike RemoveDevices, Android agents get
                // no engine call here.
                if (agentPoco != null)
                {
                    Logger.GetLogger(this).Debug(string.Format("Agent [{0}] exist, delete it !", agentIdentityPoco.AgentIdentifier));

                    agentIdentityPoco.Removed = true;
                    daoAgentIdentity.Update(agentIdentityPoco);

                    agentPoco.EnrollementState = EnrollementState.Unenrolled;
                    agentPoco.Removed = true;
                    daoComputer.Update(agentPoco);
                }
                else
                {
                    Logger.GetLogger(this).Debug(string.Format("Agent [{0}] does not exist, delete agent identity it !", agentIdentityPoco.AgentIdentifier));
                    this.DeleteAgentIdentity(daoAgentIdentity, agentIdentityPoco);
                }
                
                this.DataSession.DevicesOverviewSelection.Remove(agentIdentityPoco.AgentIdentifier);
            }

            // Queues the overview and license refresh for the end of the request.
            this.AddEventsAfterCommit();
        }

        /// <summary>
        /// Before deleting an identity, cleans the Matches lists of other identities that point at
        /// it. When a replacement is given (from ReplaceDevice), each such identity is compared
        /// with it: a conflict adds the replacement to its matches, and no conflict flags it
        /// Removed. The identity itself is deleted last, so no row still lists it.
        /// </summary>
        private void DeleteAgentIdentity(DaoAgentIdentity daoAgentIdentity, AgentIdentityPoco agentIdentity, AgentIdentityPoco replacement = null)
        {
            // Returns the identifiers of identities that list agentIdentity among their matches;
            // each one is loaded again below.
            var agentIdentityHavingMatch = daoAgentIdentity.GetHavingMatch(agentIdentity);
            if (agentIdentityHavingMatch.Count > 0)
            {
                Logger.GetLogger(this).Debug("Agent identity to remove is matching with others agent identities");

                foreach (var agentId in agentIdentityHavingMatch)
                {
                    var agentIdentityToUpdate = daoAgentIdentity.Get(agentId);
                    // The Contains guard keeps Remove from running against lists that no longer
                    // hold the identity.
                    if (agentIdentityToUpdate.Matches.Contains(agentIdentity))
                    {
                        Logger.GetLogger(this).Debug(string.Format("Remove it from {0}", agentIdentityToUpdate.AgentIdentifier));
                        agentIdentityToUpdate.Matches.Remove(agentIdentity);
                    }

                    if (replacement != null)
                    {
                        var agentIdentityUpdated = agentIdentityToUpdate.ExtractAgentIdentity();
                        var replacementAgentIdentity = replacement.ExtractAgentIdentity();
                        // Both sides are turned into extracted identities so that
                        // CheckConflictsWith compares them.
                        var conflictModel = agentIdentityUpdated.CheckConflictsWith(replacementAgentIdentity);
                        Logger.GetLogger(this).Debug(string.Format("Check conflicts with updated agent identity : {0}", conflictModel.Type));

                        if (conflictModel.Type != IdentityConflictType.None)
                        {// If there is a conflict, add the agent identity to update to the agent identity to delete, if it doesnt already exist
                            // The replacement is added at most once and never to its own match
                            // list.
                            if (!agentIdentityToUpdate.Matches.Contains(replacement) && agentIdentityToUpdate != replacement) 
                            { 
                                Logger.GetLogger(this).Debug("Have conflicts and not in match list : add it");
                                agentIdentityToUpdate.Matches.Add(replacement);
                            }
                        }
                        else
                        {// If no conflict is detected, the agent to remove is not matching anymore, because an agent identity is the same corresponding with it
                            Logger.GetLogger(this).Debug("Delete the agent identity having match, because an the agent identity to update exactly corresponding with it !");
                            // With no conflict, the matching identity is flagged Removed; it is
                            // still saved by the Update below, not deleted.
                            agentIdentityToUpdate.Removed = true;
                        }
                    }

                    // Each identity that was looked at is saved, whether or not anything changed.
                    daoAgentIdentity.Update(agentIdentityToUpdate);
                }
            }

            // Deleted only after every referencing list has been cleaned.
            daoAgentIdentity.Delete(agentIdentity);
        }

        /// <summary>
        /// Remove a device from the database
        /// </summary>
        /// <param name="agentIdentifier">the agent identifier to remove</param>
        /// <returns>a token response</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult RemoveDevice(string agentIdentifier)
        {
            Guid agentIdentifierGuid;
            // A string that does not parse as a Guid fails before any database work.
            if (!Guid.TryParse(agentIdentifier, out agentIdentifierGuid))
            {
                throw new ArgumentException("The agent identifier is not a valid Guid", "agentIdentifier");
            }

            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                // Read-only: this step only checks that the device can be removed and issues a
                // token.
                daoContext.ReadOnly = true;
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                // SingleOrDefault yields null when the identity is not removable, and throws if
                // the DAO returns more than one row for the single id.
                var removableAgent = daoAgentIdentity.GetRemovable(new[] { agentIdentifierGuid }).SingleOrDefault();
                if (removableAgent == null)
                {
                    throw new LocalizedException("DevicesOverview_RemoveNoDevice");
                }

                // The token carries only the Guid, which ContinueRemoveDevice reads back with
                // TokenManager.GetData<Guid>.
                var response = new GetTokenResponse
                                   {
                                       TokenId = TokenManager.CreateToken(this.LoggedUser, removableAgent.AgentIdentifier),
                                       ContinueUrl = this.Url.Action("ContinueRemoveDevice")
                                   };

                return this.Json(response, JsonRequestBehavior.AllowGet);
            }
        }
        
        /// <summary>
        /// Sets the device as a "new" device after remove it from the Devices Overview list
        /// </summary>
        /// <param name="agentIdentifier">the agent identifier of the device to set</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void SetAsNewDevice(string agentIdentifier)
        {
            Guid agentIdentifierGuid;
            if (!Guid.TryParse(agentIdentifier, out agentIdentifierGuid))
            {
                throw new ArgumentException("The agent identifier is not a valid Guid", "agentIdentifier");
            }

            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                // Only an existing identity can be reset; unknown ids raise the localized
                // not-found error.
                var agentToReplace = daoAgentIdentity.Get(agentIdentifierGuid);
                if (agentToReplace == null)
                {
                    throw new LocalizedException("DevicesOverview_DeviceNotFoundError");
                }

                // Clears the failure, removed and unenrolled flags and empties Matches, so the
                // identity no longer points at any other identity.
                agentToReplace.Failure = false;
                agentToReplace.Removed = false;
                agentToReplace.Unenrolled = false;
                agentToReplace.Matches.Clear();
                daoAgentIdentity.Update(agentToReplace);
            }

            // Queues the overview and license refresh for the end of the request.
            this.AddEventsAfterCommit();
        }

        /// <summary>
        /// Remove a device from the database
        /// </summary>
        /// <param name="agentIdentifier">the agent identifier</param>
        /// <param name="target">the agent identifier target</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void ReplaceDevice(string agentIdentifier, string target)
        {
            // agentIdentifier names the identity that is merged and removed; target names the
            // identity that survives and takes over its data.
            Logger.GetLogger(this).Debug("Replace device " + target + " with device " + agentIdentifier);
            Guid agentIdentifierGuid;
            if (!Guid.TryParse(agentIdentifier, out agentIdentifierGuid))
            {
                throw new ArgumentException("The agent identifier is not a valid Guid", "agentIdentifier");
            }

            Guid agentIdentifierTarget;
            if (!Guid.TryParse(target, out agentIdentifierTarget))
            {
                throw new ArgumentException("The agent identifier is not a valid Guid", "target");
            }

            // Errors inside the try go to daoContext.ExceptionHandled; the refresh after the catch
            // is queued either way.
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                try
                {
                    var daoComputer = daoContext.Create<DaoAgent>();
                    var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                    var agentId1 = daoAgentIdentity.Get(agentIdentifierGuid);
                    var agentId2 = daoAgentIdentity.Get(agentIdentifierTarget);

                    // Both identities must exist; if either is missing nothing is changed.
                    if (agentId2 == null || agentId1 == null)
                    {
                        throw new LocalizedException("DevicesOverview_DeviceNotFoundError");
                    }
                    Logger.GetLogger(this).Debug(string.Format("Agent identity to remove : {0} ({1})", agentId1.AgentIdentifier, agentId1.IpAddress));
                    Logger.GetLogger(this).Debug(string.Format("Agent identity to update : {0} ({1})", agentId2.AgentIdentifier, agentId2.IpAddress));
                    // The target is updated from the source's extracted identity, reactivated, and
                    // given the source's FirstViewDateTime, so the merged record keeps the
                    // source's first-seen date.
                    var agent1 = agentId1.ExtractAgentIdentity();
                    agentId2.UpdateWith(agent1);
                    agentId2.Removed = false;
                    agentId2.Unenrolled = false;
                    agentId2.FirstViewDateTime = agentId1.FirstViewDateTime;
                    daoAgentIdentity.Update(agentId2);

                    // The source's agent row, if there is one, is only flagged Removed; its
                    // enrollment state is not touched here.
                    var agentIdToRemove = daoComputer.Get(agentId1.AgentIdentifier);
                    if (agentIdToRemove != null)
                    {
                        Logger.GetLogger(this).Debug("Retrieve agent to remove found from agent identifier");
                        agentIdToRemove.Removed = true;
                        daoComputer.Update(agentIdToRemove);
                    }
                    else
                    {
                        Logger.GetLogger(this).Debug("Retrieve agent to remove was not found from agent identifier");
                    }

                    // Passing the target as replacement makes DeleteAgentIdentity re-point or
                    // retire the identities that matched the source before the source row is
                    // deleted.
                    this.DeleteAgentIdentity(daoAgentIdentity, agentId1, agentId2);
                }
                catch (Exception exception)
                {
                    daoContext.ExceptionHandled(exception);
                }

                // Registered inside the using block but after the catch, so it is queued even when
                // an exception was handled.
                this.AddEventsAfterCommit();
            }
        }

        #region Discover

        /// <summary>
        /// Discover selected devices
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "discover_manage")]
        public void DiscoverSelectedDevices()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                // GetDiscoverable narrows the selection to identities that can be discovered; each
                // one's IP address is probed through a new EnlistmentManager.
                var agentIds = daoContext.Create<DaoAgentIdentity>().GetDiscoverable(this.DataSession.DevicesOverviewSelection.ToArray());
                if (agentIds.Count > 0)
                {
                    EnlistmentManager enlistmentManager = new EnlistmentManager(Global.Instance);
                    foreach (var agentId in agentIds)
                    {
                        enlistmentManager.Discover(agentId.IpAddress);
                    }

                    // Refreshes are queued only when at least one device was sent for discovery.
                    this.AddEventsAfterCommit();
                }
            }
        }

        /// <summary>
        /// Discover selected legacy remote agents
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "discover_manage")]
        public void DiscoverSelectedLegacyDevices()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                // The legacy counterpart reads DaoAgent rows instead of identities and probes each
                // agent's IP address the same way.
                var agents = daoContext.Create<DaoAgent>().GetDiscoverable(this.DataSession.DevicesOverviewSelection.ToArray());
                if (agents.Count > 0)
                {
                    EnlistmentManager enlistmentManager = new EnlistmentManager(Global.Instance);
                    foreach (var agent in agents)
                    {
                        enlistmentManager.Discover(agent.IpAddress);
                    }

                    this.AddEventsAfterCommit();
                }
            }
        }

        #endregion

        #region Cancel enrollment

        /// <summary>
        /// Cancel enrollment of selected devices
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "discover_manage")]
        public void CancelEnrollmentSelectedDevices()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                // Identities in the selection that are waiting for enrollment; with none, the
                // action returns without queuing any refresh.
                var agentIds = daoContext.Create<DaoAgentIdentity>().GetWaitingEnrollment(this.DataSession.DevicesOverviewSelection.ToArray());
                if (!agentIds.Any())
                {
                    return;
                }

                var daoComputer = daoContext.Create<DaoAgent>();
                // Each matching agent goes back to Unenrolled and is dropped from the static
                // AgentAvailableForEnrollement list, which EnrollSelectedDevices fills; the null
                // check allows that list to be absent.
                foreach (var agent in daoComputer.GetAll(agentIds.Select(x => x.AgentIdentifier).ToList()))
                {
                    agent.EnrollementState = EnrollementState.Unenrolled;
                    if (EnlistmentManager.AgentAvailableForEnrollement != null)
                    {
                        EnlistmentManager.AgentAvailableForEnrollement.RemoveAll(x => x.AgentIdentifier == agent.AgentIdentifier);
                    }

                    daoComputer.Update(agent);
                }

                this.AddEventsAfterCommit();
            }
        }

        /// <summary>
        /// Cancel enrollment of selected legacy remote agents
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "discover_manage")]
        public void CancelEnrollmentSelectedLegacyDevices()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                var daoComputer = daoContext.Create<DaoAgent>();
                // The legacy version takes the waiting agents straight from DaoAgent, then reloads
                // them by identifier for the update.
                var agents = daoComputer.GetWaitingEnrollment(this.DataSession.DevicesOverviewSelection.ToArray());
                if (!agents.Any())
                {
                    return;
                }

                foreach (var agent in daoComputer.GetAll(agents.Select(x => x.AgentIdentifier).ToList()))
                {
                    agent.EnrollementState = EnrollementState.Unenrolled;
                    if (EnlistmentManager.AgentAvailableForEnrollement != null)
                    {
                        EnlistmentManager.AgentAvailableForEnrollement.RemoveAll(x => x.AgentIdentifier == agent.AgentIdentifier);
                    }

                    daoComputer.Update(agent);
                }

                this.AddEventsAfterCommit();
            }
        }

        #endregion

        #region Enroll

        /// <summary>
        /// Enroll selected devices
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void EnrollSelectedDevices()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                // Only selected identities that are not enrolled are counted against the free
                // seats.
                var agentIds = daoContext.Create<DaoAgentIdentity>().GetNotEnrolled(this.DataSession.DevicesOverviewSelection.ToArray());
                if (!agentIds.Any())
                {
                    return;
                }

                // The checks below are all-or-nothing: if the free seats can't cover every
                // requested device, nothing is enrolled.
                var availableLicenses = this._licenseManager.GetAvailableSeatsQuantity(this.Transaction);

                // With 0 free seats, one device gets the singular message and, for example, 3
                // devices get the plural one with the count 3.
                if (availableLicenses == 0)
                {
                    if (agentIds.Count == 1)
                    {
                        throw new LocalizedException("DevicesOverview_EnrollDeviceError_NoSeatLimitReached");
                    }
                    throw new LocalizedException("DevicesOverview_EnrollDevicesError_NoSeatLimitReached", agentIds.Count);
                }

                // One free seat with several requested devices has its own message, e.g. 1 seat
                // for 3 devices.
                if (availableLicenses == 1 && agentIds.Count > 1)
                {
                    throw new LocalizedException("DevicesOverview_EnrollDevicesError_SeatLimitReached", agentIds.Count);
                }

                // The general shortage case, e.g. 2 seats for 5 devices gives a message with 5 and
                // 2; 5 seats for 3 devices passes on to enrollment.
                if (availableLicenses < agentIds.Count)
                {
                    throw new LocalizedException("DevicesOverview_EnrollDevicesError_SeatsLimitReached", agentIds.Count, availableLicenses);
                }

                var wantedIds = agentIds.Select(x => x.AgentIdentifier).ToList();
                if (wantedIds.Count == 0)
                {
                    return;
                }

                var daoAgent = daoContext.Create<DaoAgent>();
                foreach (var agent in daoAgent.GetAll(wantedIds))
                {
                    // Android agents are enrolled through the Android engine and throw if it is
                    // absent. Other agents move to PendingEnrollementByUser and, unless their
                    // write filter type is "EWF", join the static enrollment list.
                    if (agent.OSFamily == OSFamily.Android)
                    {
                        if (this._androidEngine != null)
                        {
                            this._androidEngine.EnrollDevice(daoContext.Transaction, agent);
                        }
                        else
                        {
                            throw new AndroidDevicesManagementException("The Android feature is not available");
                        }
                    }
                    else
                    {
                        agent.EnrollementState = EnrollementState.PendingEnrollementByUser;
                        daoAgent.Update(agent);

                        if (agent.WriteFilterType != "EWF")
                        {
                            // If no item already exist in list, we can add item
                            if (EnlistmentManager.AgentAvailableForEnrollement.All(a => a.AgentIdentifier != agent.AgentIdentifier))
                            {
                                // The All check above keeps one entry per agent identifier in the
                                // shared static list.
                                EnlistmentManager.AgentAvailableForEnrollement.Add(agent);
                            }
                        }
                    }
                }

                // After commit, groups, device list, overview and licenses are refreshed, as
                // UnenrollDevices also does.
                daoContext.TransactionCommitted += () =>
                {
                    // Don't forget to refresh fonctions tree view with computer changes
                    // This will remove group not availables after put in pending state
                    this._asyncEngine.RefreshGroups();
                    this._asyncEngine.RefreshDevicesList();
                    this._asyncEngine.RefreshDevicesOverview();
                    this._asyncEngine.UpdateLicenses();
                };
            }
        }

        #endregion

        #region Selection

        /// <summary>
        /// Gets total selection info
        /// </summary>
        /// <returns>a json result</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult GetSelectionInfo()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                var discoverableCount = daoAgentIdentity
                    .CountDiscoverable(this.DataSession.DevicesOverviewSelection.ToArray());
                var notEnrolledCount = daoAgentIdentity
                    .CountNotEnrolled(this.DataSession.DevicesOverviewSelection.ToArray());
                var waitingEnrollmentCount = daoAgentIdentity
                    .CountWaitingEnrollment(this.DataSession.DevicesOverviewSelection.ToArray());
                var removableCount = daoAgentIdentity
                    .CountRemovable(this.DataSession.DevicesOverviewSelection.ToArray());
                // Four counts are scoped to the current selection, but CountFailures takes no
                // argument, so failureCount is a total over all identities.
                var failureCount = daoAgentIdentity.CountFailures();

                // model = { discoverable, not enrolled, waiting enrollment, failures, removable }
                var model = new
                {
                    discoverableCount,
                    notEnrolledCount,
                    waitingEnrollmentCount,
                    failureCount,
                    removableCount
                };
                // The anonymous object is serialized with these five property names, in the order
                // given.
                return this.Json(model, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets total selection info for legacy devices
        /// </summary>
        /// <returns>a json result</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult GetLegacySelectionInfo()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                var daoAgent = daoContext.Create<DaoAgent>();
                var discoverableCount = daoAgent.CountDiscoverable(this.DataSession.DevicesOverviewSelection.ToArray());
                var notEnrolledCount = daoAgent.CountNotEnrolled(this.DataSession.DevicesOverviewSelection.ToArray());
                var waitingEnrollmentCount = daoAgent.CountWaitingEnrollment(this.DataSession.DevicesOverviewSelection.ToArray());
                // Counts come from DaoAgent rows instead of identities; there is no failure count
                // for legacy agents.
                var removableCount = daoAgent.CountRemovable(this.DataSession.DevicesOverviewSelection.ToArray());

                // model = { discoverable, not enrolled, waiting enrollment, failures, removable }
                var model = new
                                {
                                    discoverableCount,
                                    notEnrolledCount,
                                    waitingEnrollmentCount,
                                    failureCount = 0,
                                    removableCount
                                };

                // failureCount is fixed at 0 so the JSON has the same five properties as
                // GetSelectionInfo.
                return this.Json(model, JsonRequestBehavior.AllowGet);
            }
        }

        #endregion

        #region Diagnose

        /// <summary>
        /// Gets if any device has errors
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult HasDevicesWithErrors()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                // Uses the same count as GetSelectionInfo; the response is a bare true or false.
                var failureCount = daoAgentIdentity.CountFailures();
                var hasFailures = failureCount > 0;
                return this.Json(hasFailures, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets the device that has errors
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult GetDevicesToDiagnose()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                // Each failed identity is projected for display: EnrollmentState is always
                // Unenrolled and Unenrolled always false, whatever is stored, and the computer
                // fields stay null when no computer is linked.
                IList<AgentEnrollInfo> devicesWithErrors = daoAgentIdentity.GetFailures().Select(x => new AgentEnrollInfo
                {
                    AgentIdentifier = x.AgentIdentifier,
                    EnrollmentState = EnrollementState.Unenrolled,
                    MacAddress = x.MacAddress,
                    Id = x.Id,
                    Version = x.AgentVersion,
                    IpAddress = x.IpAddress,
                    Failure = x.Failure,
                    Hostname = x.Hostname,
                    Model = x.Computer?.Model,
                    Unenrolled = false,
                    OperatingSystem = x.Computer?.OperatingSystem,
                    Manufacturer = x.Computer?.Manufacturer,
                    LastView = x.LastViewDateTime,
                    FirstView = x.FirstViewDateTime
                }).ToList();

                return this.Json(devicesWithErrors, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets the device for resolve by agent Identifier
        /// </summary>
        /// <param name="agentIdentifier">the agent Identifier</param>
        /// <returns>a json result</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult GetDevicesForResolve(string agentIdentifier)
        {
            // Stays null, and so is sent as JSON null, when the id does not parse or no candidate
            // matches remain.
            IList<AgentEnrollInfo> potentialDuplicates = null;

            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                Guid agentIdentifierGuid;
                if (Guid.TryParse(agentIdentifier, out agentIdentifierGuid))
                {
                    var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                    // The identity's match list supplies the candidate duplicates.
                    var agentIdentityPoco = daoAgentIdentity.Get(agentIdentifierGuid);

                    // we don't want to send back default old identity
                    var identitiesToGet = agentIdentityPoco.Matches.Where(x => x.Matches == null || x.Matches.Count == 0).Select(x => x.AgentIdentifier).ToArray();
                    // Only matches that have no matches of their own are kept, as the comment
                    // above says; if none remain, no lookup is made.
                    if (identitiesToGet.Any())
                    {
                        potentialDuplicates = daoAgentIdentity.GetMatches(identitiesToGet);

                        var daoAgent = daoContext.Create<DaoAgent>();
                        foreach (var item in potentialDuplicates)
                        {
                            // Each candidate's groups are filled from DaoAgent, one query per
                            // candidate.
                            item.Groups = daoAgent.GetGroups(item.AgentIdentifier);
                        }
                    }
                }

                return this.Json(potentialDuplicates?.ToArray(), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Launches the automatic diagnostic of the agent identities
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public void LaunchAutoDiagnostic()
        {
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                // The search engine runs on the request's context, and any writes it makes follow
                // that transaction.
                var searchEngine = new AgentIdentifierSearchEngine(daoContext);
                searchEngine.RunAutoDiagnostic();
            }
        }
        #endregion

        #region Get Devices

        /// <summary>
        /// Invoked when the devices grid needs to refresh
        /// </summary>
        /// <param name="page">wanted page number</param>
        /// <param name="rows">number of row per page wanted</param>
        /// <param name="sidx">sorted field</param>
        /// <param name="sord">sort order</param>
        /// <param name="filters">filters to apply on list</param>
        /// <param name="seeHiddenDevices">this parameter indicates if we need to see hidden devices or not</param>
        /// <param name="androidFilter">Additional Android enrollment filter</param>
        /// <returns>a JSON result serialization of IQuery</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult GetDevices(int page, int rows, string sidx, string sord, string filters, bool seeHiddenDevices = false, [Bind(Prefix = "")] AndroidEnrollmentFilterModel androidFilter = null)
        {
            // Marks the whole request transaction read-only, not just a context.
            this.Transaction.IsReadOnly = true;
            int? androidEnterpriseId = androidFilter?.AndroidEnterpriseId;
            int? androidPolicyId = androidFilter?.AndroidPolicyId;
            var filtersArray = this.GetGridFilters(filters);

            // Converts a 1-based page to a row offset: page 3 with 20 rows gives an offset of 40.
            var queryOffset = rows * (page - 1);
            var gridParameters = new GridParameters
            { 
                Offset = queryOffset,
                Size = rows,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new[] { filtersArray }
            };
            int nbTotal;
            var daoAgent = this.daoFactory.Create<DaoAgentEnrollmentView>(this.Transaction);
            DetachedCriteria criteria = null;
            // With an enterprise or policy filter, a detached subquery joins Android device-agent
            // links to their devices and agents and projects AgentIdentifier. It is passed to
            // GetEnrollmentView as an extra criteria; without filters, criteria stays null.
            if (androidEnterpriseId.HasValue || androidPolicyId.HasValue)
            {
                // These null locals serve only as NHibernate alias targets inside the lambda
                // expressions; they are never dereferenced at run time.
                AndroidDeviceAgentPoco deviceAgent = null;
                AndroidDevicePoco device = null;
                AgentPoco agent = null;
                
                criteria = QueryUtils.CreateCriteria<AgentPoco>(
                        QueryUtils.CreateCriteria<AndroidDevicePoco>(
                            QueryUtils.CreateQuery<AndroidDeviceAgentPoco>(() => deviceAgent),
                            () => deviceAgent.AndroidDevice,
                            () => device),
                        () => deviceAgent.Agent,
                        () => agent)
                    .SetProjection(
                    Projections.Property(() =>
                        agent.AgentIdentifier));
                if (androidEnterpriseId.HasValue)
                {
                    // Each supplied id adds an equality restriction, so giving both ids requires
                    // both to match.
                    criteria.Add(Restrictions.Eq(Projections.Property(() => device.AndroidEnterprise.Id),
                        androidEnterpriseId.Value));
                }
                if (androidPolicyId.HasValue)
                {
                    criteria.Add(Restrictions.Eq(Projections.Property(() => device.AndroidPolicy.Id),
                        androidPolicyId.Value));
                }
            }
            var devices = daoAgent.GetEnrollmentView(gridParameters, out nbTotal, seeHiddenDevices, this.ExcludeAndroidAgents, criteria);
            // Selection entries missing from the returned page are dropped, so ids selected on one
            // page are removed from the selection when another page loads.
            var agentIdentifiers = devices.Select(x => x.AgentIdentifier);
            // clean selection from deleted items
            foreach (var id in
                this.DataSession.DevicesOverviewSelection.Where(x => !agentIdentifiers.Contains(x)).ToArray())
            {
                // The prune list is built with ToArray first, so the selection is not changed
                // while it is being enumerated.
                this.DataSession.DevicesOverviewSelection.Remove(id);
            }

            foreach (var item in devices)
            {
                // SpecifyKind labels the stored times as UTC without shifting them, so the JSON
                // serializer emits them as UTC.
                item.FirstView = DateTime.SpecifyKind(item.FirstView, DateTimeKind.Utc);
                item.LastView = item.LastView.HasValue ? DateTime.SpecifyKind(item.LastView.Value, DateTimeKind.Utc) : item.LastView;
                // Marks each row whose id is still in the selection, for the grid.
                item.Selected = this.DataSession.DevicesOverviewSelection.Contains(item.AgentIdentifier);
            }

            // rows 0 gives 0 pages, no records gives 1 page, and 45 records at 20 rows give
            // ceil(2.25) = 3 pages.
            var totalPages = rows > 0 ? (nbTotal == 0 ? 1 : (int)Math.Ceiling(nbTotal / (float)rows)) : 0;
            var model = new JsonGridWithUserData
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = nbTotal.ToString(CultureInfo.InvariantCulture),
                total = totalPages,
                rows = devices,
                userdata = new
                {
                    SeeHiddenDevices = seeHiddenDevices
                }
            };

            return this.Json(model, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get legacy systems devices
        /// </summary>
        /// <param name="page">wanted page number</param>
        /// <param name="rows">number of row per page wanted</param>
        /// <param name="sidx">sorted field</param>
        /// <param name="sord">sort order</param>
        /// <param name="filters">filters to apply on list</param>
        /// <returns>a JSON result serialization of IQuery</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult GetPendingOldDevices(int page, int rows, string sidx, string sord, object filters)
        {
            // Grid endpoint for legacy agents; the filter comes in as a raw object and is turned
            // into a JsonFilter.
            JsonFilter jsonFilter = JsonFilter.GetJsonFilter(filters);
            var model = new JsonGridWithUserData
            {
                page = page.ToString(CultureInfo.InvariantCulture)
            };
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                var daoAgent = daoContext.Create<DaoAgent>();
                int nbTotal;
                var agents = daoAgent.GetEnrollmentView(out nbTotal, rows, page, sidx, sord, jsonFilter);
                var agentIdentifiers = agents.Select(x => x.AgentIdentifier);
                // clean selection from deleted items
                foreach (var id in
                    this.DataSession.DevicesOverviewSelection.Where(x => !agentIdentifiers.Contains(x)).ToArray())
                {
                    // Prunes the shared selection exactly as GetDevices does, this time against
                    // the legacy page.
                    this.DataSession.DevicesOverviewSelection.Remove(id);
                }

                foreach (var item in agents)
                {
                    // Marks times as UTC and flags selected rows the same way as GetDevices.
                    item.FirstView = DateTime.SpecifyKind(item.FirstView, DateTimeKind.Utc);
                    item.LastView = item.LastView.HasValue ? DateTime.SpecifyKind(item.LastView.Value, DateTimeKind.Utc) : item.LastView;
                    item.Selected = this.DataSession.DevicesOverviewSelection.Contains(item.AgentIdentifier);
                }
                
                model.records = nbTotal.ToString(CultureInfo.InvariantCulture);
                model.rows = agents;
                // Unlike GetDevices, zero records give 0 pages here: 0 / 20 rounds up to 0, while
                // 45 / 20 gives 3.
                model.total = rows == 0 ? 0 : (int)Math.Ceiling(nbTotal / (float)rows);
                // userdata carries DaoAgent.HavingLegacy instead of the hidden-devices flag.
                model.userdata = daoAgent.HavingLegacy;
            }

            return this.Json(model, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Unenroll Single
        /// <summary>
        /// Uninstall remote agent from selected Device
        /// </summary>
        /// <param name="agentIdentifier">the agent Identifier</param>
        /// <returns>Response result code 200 with alert to confirm </returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult UnenrollDevice(string agentIdentifier)
        {
            // A blank id throws ArgumentNullException; a non-GUID string throws ArgumentException
            // below.
            if (string.IsNullOrWhiteSpace(agentIdentifier))
            {
                throw new ArgumentNullException("agentIdentifier");
            }

            Guid agentId;
            if (!Guid.TryParse(agentIdentifier, out agentId))
            {
                throw new ArgumentException("The agent identifier is not a valid Guid", "agentIdentifier");
            }

            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                // Check is selected Device has agent
                var daoAgent = daoContext.Create<DaoAgent>();
                AgentPoco agentPoco = daoAgent.Get(agentId);

                // Only an existing agent row can be unenrolled; an unknown id raises the localized
                // unknown-device error.
                if (agentPoco == null)
                {
                    throw new LocalizedException("DevicesOverview_UnenrollUnknownDevice");
                }
                // Get string for alert
                ICollection<Guid> agentIds = new Guid[] { agentPoco.AgentIdentifier };

                // Android agents get their own warning text, and either text is formatted with the
                // machine name.
                var key = agentPoco.IsAndroid ? "DevicesOverview_UnenrollAndroidDeviceRisks" : "DevicesOverview_UnenrollDeviceRisks";
                var response = new GetTokenResponse();
                response.TokenId = TokenManager.CreateToken(this.LoggedUser, agentIds);
                response.ContinueUrl = this.Url.Action("ContinueUnenrollDevices");
                response.AlertText = Localization.Format(key, agentPoco.MachineName);
                return new JsonNetResult(response, Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// Process uninstall remote agent on Device(s)
        /// </summary>
        /// <param name="token">The previously-created token for uninstall</param>
        /// <param name="confirmationPassword">The confirmation delete password</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public void ContinueUnenrollDevices(Guid token, string confirmationPassword)
        {
            try
            {
                // The token holds an ICollection<Guid>; ids are deduplicated before the work is
                // handed off.
                Guid[] agentIdentifiers = this.GetTokenData<ICollection<Guid>>(token, confirmationPassword).Distinct().ToArray();

                // Get method and mappings we need and we want
                var parameterizedStart = new ParameterizedThreadStart(this.UnenrollDevices);
                // The unenrollment runs on a new thread and the request returns without waiting
                // for it. The ids are then dropped from GlobalDataSession's selected agents, which
                // is a different set from DevicesOverviewSelection.
                var thread = new Thread(parameterizedStart);
                thread.Start(agentIdentifiers);

                // Remove agents selected
                foreach (var item in agentIdentifiers)
                {
                    ((GlobalDataSession)this.DataSession).RemoveSelectedAgent(item);
                }
            }
            catch (AuthenticationException)
            {
                throw new LocalizedException("DevicesOverview_UnenrollDevices_BadAuthentication");
            }
        }

        /// <summary>
        /// Uninstall agents
        /// </summary>
        /// <param name="threadArgs">thread params for launch uninstall</param>
        private void UnenrollDevices(object threadArgs)
        {
            // An argument that is not a Guid array does nothing.
            Guid[] splitAgentIds = threadArgs as Guid[];
            if (splitAgentIds != null)
            {
                // Work is split into batches of 50: 120 ids give batches of 50, 50 and 20, logging
                // 70, 20 and 0 remaining. An empty array makes one call with no ids and the loop
                // stops.
                const int UnenrollSplitCount = 50;
                var agentIds = splitAgentIds;
                do
                {
                    var count = Math.Min(UnenrollSplitCount, agentIds.Length);
                    var agentsToUninstall = agentIds.Take(count).ToArray();
                    agentIds = agentIds.Skip(count).ToArray();
                    Logger.GetLogger(this).Info(string.Format("Unenroll {0} devices - {1} remaining !", agentsToUninstall.Length, agentIds.Length));
                    this.UnenrollDevices(agentsToUninstall);
                } while (agentIds.Length != 0);
            }
        }

        /// <summary>
        /// Uninstall agents
        /// </summary>
        /// <param name="agentIds">a list of agentIds</param>
        private void UnenrollDevices(IList<Guid> agentIds)
        {
            // Opens its own context with DaoContext.Create(false) rather than this.Transaction,
            // and each batch gets its own context.
            using (var daoContext = DaoContext.Create(false))
            {
                var daoAgent = daoContext.Create<DaoAgent>();
                var daoAgentIdentity = daoContext.Create<DaoAgentIdentity>();
                var daoMonitoringRuleAssigned = daoContext.Create<DaoMonitoringRuleAssigned>();
                // Agents that are not Enrolled, or whose write filter type is "EWF", are skipped
                // without a log entry.
                var agentsToUninstall = daoAgent.GetAll(agentIds);
                IList<AgentPoco> uinstalledAgents = new List<AgentPoco>();
                bool hasUnenrolled = false;
                foreach (var agent in agentsToUninstall)
                {
                    // Uninstall and update state agent
                    if
                        (agent.EnrollementState == EnrollementState.Enrolled &&
                         agent.WriteFilterType != "EWF")
                    {
                        // Failures are caught per agent and only logged, so one bad agent does not
                        // stop the batch; changes made to that agent before the failure stay in
                        // the context.
                        try
                        {
                            // Android agents are removed at once: the engine removes the device,
                            // the identity is flagged Removed, and the agent becomes Unenrolled
                            // and Removed. They never enter uinstalledAgents, so no command is
                            // sent to them.
                            if (agent.OSFamily == OSFamily.Android)
                            {
                                if (this._androidEngine == null)
                                {
                                    throw new AndroidDevicesManagementException("The Android feature is not available");
                                }
                                this._androidEngine.RemoveDevice(daoContext.Transaction, agent);
                                // This assumes the Android agent has an identity row with the same
                                // identifier.
                                AgentIdentityPoco agentIdentityToRemove = daoAgentIdentity.Get(agent.AgentIdentifier);
                                agentIdentityToRemove.Removed = true;
                                daoAgentIdentity.Update(agentIdentityToRemove);
                                agent.EnrollementState = EnrollementState.Unenrolled;
                                agent.Removed = true;
                                daoAgent.Update(agent);
                            }
                            else
                            {
                                // Other agents are only put into PendingUneslistment here; the
                                // state change and the command published below do the rest.
                                agent.IsLocalServer = true;
                                agent.EnrollementState = EnrollementState.PendingUneslistment;

                                // Reset groups if the RemoveGroupAtEnroll setting is set to true
                                bool removeGroupAtEnroll;
                                // A missing or non-boolean RemoveGroupAtEnroll app setting parses
                                // as false, so the groups are kept.
                                if (bool.TryParse(ConfigurationManager.AppSettings["RemoveGroupAtEnroll"], out removeGroupAtEnroll)
                                    && removeGroupAtEnroll)
                                {
                                    agent.Group = null;
                                    agent.GroupLevel1 = null;
                                    agent.GroupLevel2 = null;
                                    agent.GroupLevel3 = null;
                                    agent.GroupLevel4 = null;
                                    agent.GroupLevel5 = null;
                                    agent.GroupLevel6 = null;
                                    agent.GroupLevel7 = null;
                                }

                                // Forcibly deactivate VNC connection if the related agent is unenrolled
                                VncSecureEngine.VncSecureEngine.Instance.StopConnection((IDaoContext)daoContext, agent);
                                // The agent is saved after its state change, group reset and
                                // connection stop, before the rule and incident cleanup.
                                daoAgent.Update(agent);

                                // delete assignments bound to the agent
                                daoMonitoringRuleAssigned.DeleteAllForAgent(agent);

                                // Delete monitoring fail incidents bound to the agent
                                if (!OnlineOfflineMonitoringEngine.Instance.DeleteIncidentsForAgent(agent))
                                {
                                    // A false result from the incident cleanup becomes an
                                    // exception; the catch logs it, and this agent is neither
                                    // counted nor sent the command.
                                    throw new LocalizedException(
                                        "Monitoring_OnOff_UnenrollAgentError",
                                        agent.AgentIdentifier);
                                }

                                uinstalledAgents.Add(agent);
                            }

                            // Set for Android and non-Android agents that finished without error;
                            // it alone decides whether the refreshes are queued.
                            hasUnenrolled = true;
                        }
                        catch (Exception exception)
                        {
                            this._logger.Error(exception);
                        }
                    }
                }

                if (hasUnenrolled)
                {
                    // The four refreshes run only after this context's transaction commits.
                    daoContext.TransactionCommitted += () =>
                                                       {
                                                           // Don't forget to refresh fonctions tree view with computer changes
                                                           // This will remove group not availables after put in pending state
                                                           this._asyncEngine.RefreshGroups();
                                                           this._asyncEngine.RefreshDevicesList();
                                                           this._asyncEngine.RefreshDevicesOverview();
                                                           this._asyncEngine.UpdateLicenses();
                                                       };
                }

                // send unslistment command to agent
                if (uinstalledAgents.Count > 0)
                {
                    // uses default key
                    var unlistmentCommand = new UnlistmentCommand { WebGuid = Guid.NewGuid() };
                    // One hidden task wraps a single UnlistmentCommand, and the command's new
                    // WebGuid doubles as the CommandPoco Guid.
                    var task = new TaskPoco(
                        new CommandPoco
                            {
                                BinaryCommand = unlistmentCommand,
                                Guid = unlistmentCommand.WebGuid,
                                CommandType = typeof(UnlistmentCommand).ToString()
                            }) { Hidden = true };
                    using (var publisher = new Publisher((IDaoContext)daoContext))
                    {
                        publisher.PublisherId = 0;

                        // 0 will be inserted when Publisher_insert autoload (see SCHEDULING.Publisher.hbm.xml)
                        publisher.PublisherType = PublisherType.Uninstall;
                        // The task is published once, to all agents that finished in this batch,
                        // as an Uninstall-type publisher.
                        publisher.PublishTask(task, uinstalledAgents);
                    }
                }
            }
        }

        #endregion

        #region unenroll Multi

        /// <summary>
        /// Uninstall selected devices
        /// </summary>
        /// <param name="groupId">group id, can be a special group or null for "non-classe" group</param>
        /// <param name="filters">additional filters to apply</param>
        /// <returns>a token to uninstall all computers</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "enroller_manage")]
        public JsonResult UnenrollDevices(string groupId, string filters = null)
        {
            // A numeric groupId selects a group query; the string ids tvOtherAgents,
            // tvSelectedAgents and tvAllAgents have their own lookups. Any other string leaves
            // agentIds null and ends in the no-device error.
            if (string.IsNullOrWhiteSpace(groupId))
            {
                throw new ArgumentNullException("groupId");
            }

            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                ICollection<Guid> agentIds = null;
                var daoComputer = daoContext.Create<DaoAgent>();

                // set data filters and get users
                int groupIntId;
                if (int.TryParse(groupId, out groupIntId))
                {
                    var daoGroup = daoContext.Create<DaoGroup>();
                    // The query builder projects only AgentIdentifier and is limited by hidden
                    // filters: EnrollementState equal to Enrolled, Licence equal to "0" and
                    // Removed false.
                    var sessions = new QueryBuilderAgent(this.Transaction.Session);
                    sessions.SetProperties(new[] { new QueryProperty("AgentIdentifier", false) });
                    var query = new QueryFilterAnd
                    {
                        Left = new QueryValueFilter { Property = "EnrollementState", Value = $"{(int)EnrollementState.Enrolled}", Hidden = true },
                        Right =
                            new QueryFilterAnd
                                {
                                    Left =
                                        new QueryValueFilter
                                            {
                                                Property = "Licence",
                                                Value = "0",
                                                Hidden = true
                                            },
                                    Right =
                                        new QueryValueFilter
                                            {
                                                Property = "Removed",
                                                Value = false,
                                                Hidden = true
                                            }
                                }
                    };
                    // The state, licence and removed filters are added before the user-scope limit
                    // and the group filters.
                    sessions.AddFilter(query);

                    // add user scope
                    this.LimitQueryToUserScope(sessions, this.LoggedUser, groupIntId == -3);

                    // add filter from the group selected to the final query
                    var group = daoGroup.Get(groupIntId);
                    // When groupIntId is -3, LimitQueryToUserScope receives true as its third
                    // argument.
                    var groupAdapter = new GroupAdapter();

                    // Both branches call ExtractGroupFilter(group, true), except when no group
                    // exists for id 0, which uses the no-group filter instead.
                    if (group is GroupAuto && ((GroupDynamic)(group as GroupAuto)).Parent == null)
                    {// Get data for auto group at root level
                        var groupFilter = groupAdapter.ExtractGroupFilter(group, true);
                        sessions.AddFilter(groupFilter);
                    }
                    else
                    {
                        var groupFilter = group == null && groupIntId == 0
                                              ? groupAdapter.ExtractNoGroupFilter()
                                              : groupAdapter.ExtractGroupFilter(group, true);
                        sessions.AddFilter(groupFilter);
                    }

                    // add filter from column header filters
                    var normalFilters = Newtonsoft.Json.JsonConvert.DeserializeObject<Miletia.ReportingEngine.Groups.GroupFilter[]>(filters ?? "[]").Where(x => x.GroupId != 0 && x.Property != null).ToArray();
                    // The column filters come from JSON (null becomes "[]"), keeping entries with
                    // a non-zero GroupId and a property; they are added only when some remain.
                    if (normalFilters.Length > 0)
                    {
                        var queryF = groupAdapter.ExtractQueryFilter(daoGroup, normalFilters);
                        sessions.AddFilter(queryF);
                    }

                    // Runs the built query and returns the matching agent identifiers.
                    agentIds = sessions.GetData<Guid>();
                }
                else
                {
                    // tvOtherAgents takes the logged-in user's enrolled agents that have no group.
                    if (groupId == "tvOtherAgents")
                    {
                        agentIds =
                            daoComputer.GetUnassignedEnrolledAgentIdentifiers(this.LoggedUser);
                    }
                    else if (groupId == "tvSelectedAgents")
                    {
                        // tvSelectedAgents reads GlobalDataSession.SelectedAgents, the set
                        // ContinueUnenrollDevices later clears, not DevicesOverviewSelection.
                        agentIds = daoComputer.GetAllAgentidentifiers(((GlobalDataSession)this.DataSession).SelectedAgents.ToArray());
                    }
                    else if (groupId == "tvAllAgents")
                    {
                        // tvAllAgents first gets the user's manual-group scope, then the enrolled
                        // agents inside it.
                        var groupIds =
                            daoContext.Create<DaoGroupManual>().GetUserScope(this.LoggedUser, false);
                        agentIds =
                            daoComputer.GetAllEnrolledAgentIdentifiers(
                                this.LoggedUser,
                                groupIds);
                    }
                }

                // Covers both an unknown string id (null) and a query with no matches (empty).
                if (agentIds == null || agentIds.Count == 0)
                {
                    throw new LocalizedException("DevicesOverview_UnenrollNoDevice");
                }

                // Return the new token response
                return new JsonNetResult(
                    new GetTokenResponse
                        {
                            TokenId = TokenManager.CreateToken(this.LoggedUser, agentIds),
                            ContinueUrl =
                                this.Url.Action("ContinueUnenrollDevices"),
                            AlertText = Localization.Format("DevicesOverview_UnenrollDevicesRisks")
                        },
                    Newtonsoft.Json.Formatting.None);
            }
        }
        #endregion
    }
}

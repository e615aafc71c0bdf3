/*
 * Serves the patch-management panel of a web manager: MVC actions that render partial views,
 * select devices by dashboard status, and queue Windows updates for installation on agents. Data
 * access goes through a DAO created on the request transaction in InitializeDaoObjects, so
 * _daoPatchManagement must be set before the DAO-using actions run. Group-scoped actions pass a
 * GroupActionHandler lambda to the inherited ProcessWithGroup, which supplies the group set and an
 * include-unassigned flag to the DAO query. Installation actions share one pattern: fetch
 * agent-update rows for a device, a device list or a group, mark eligible rows as waiting through
 * AllowUpdateInstallation, then register a TransactionCommitted handler. That handler publishes an
 * MQTT install notice and asks the async engine to refresh each agent. InstallUpdates routes the
 * client to the EULA and installation-choice dialogs by throwing RedirectException carrying the
 * data each dialog action expects.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Models.PatchManagement.WindowsUpdate;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Utils;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.ManagerMqtt;
using Miletia.Web.Manager.Models.PatchManagement;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Every public action carries the same attribute set: OutputCache with NoStore and zero
    /// duration so each response is rebuilt and not stored, an HTTP verb filter, and Authorize
    /// limited to the patch_management_right role. POST actions also carry
    /// ValidateAntiForgeryToken, so callers must send the anti-forgery token with them.
    /// </summary>
    public class PatchManagementController : WebController
    {
        #region Constructor

        public PatchManagementController() : base(null)
        {
        }

        #endregion Constructor

        #region Private fields

        #region Dao

        /// <summary>
        /// Patch-management DAO bound to the current request transaction; it is null until
        /// InitializeDaoObjects runs, and the installation, EULA and device-info actions all depend
        /// on it.
        /// </summary>
        DaoPatchManagement _daoPatchManagement;

        #endregion Dao

        #endregion Private fields

        #region Protected methods

        protected override void InitializeDaoObjects(DaoTransaction daoTransaction)
        {
            // The base initialization runs first, then this DAO is created from daoFactory on the
            // same transaction object, so its writes belong to the same transaction as the other
            // DAOs of the request.
            base.InitializeDaoObjects(daoTransaction);
            _daoPatchManagement = daoFactory.Create<DaoPatchManagement>(daoTransaction);
        }

        #endregion Protected methods

        #region Public methods

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult PanelPatchManagement()
        {
            return PartialView();
        }

        /// <summary>
        /// Group id 0 skips the existence lookup and goes straight to the view; any other id must
        /// resolve through the group DAO or a 404 carrying the id in its message is returned. The
        /// id reaches the Groups partial through ViewData.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetGroupView(int groupId)
        {
            // Checking if the group exists
            if (groupId != 0 && daoFactory.CreateDaoGroupManual(Transaction).Get(groupId) == null)
            {
                return new HttpNotFoundResult(string.Format("Unable to find the group with id {0}", groupId));
            }

            // Getting HTML content
            ViewData["GroupId"] = groupId;
            return PartialView("Groups");
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetDeviceView(Guid deviceId)
        {
            // Unknown agents give a plain 404. Non-Windows agents get the Devices view with only
            // OperatingSystemCompatible set to false, so the view must not rely on AgentVersion or
            // MqttAvailable in that case; Windows agents get both.
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(deviceId);
            if (agent == null)
            {
                return HttpNotFound();
            }

            ViewBag.OperatingSystemCompatible = agent.OSFamily == OSFamily.Windows;
            if (!ViewBag.OperatingSystemCompatible)
            {
                return PartialView("Devices", deviceId);
            }

            ViewBag.AgentVersion = agent.DeviceAgentVersion;

            #region Checking Mqtt

            // MQTT availability is probed by calling GetMqttInfo and treating
            // MqttNotAvailableException as unavailable; the returned info is discarded and any
            // other exception type propagates out of the action.
            try
            {
                MqttEngine.GetMqttInfo();
                ViewBag.MqttAvailable = true;
            }
            catch (MqttNotAvailableException)
            {
                ViewBag.MqttAvailable = false;
            }

            #endregion

            return PartialView("Devices", deviceId);
        }

        /// <summary>
        /// Pass-through for the history details dialog; the date string reaches the view as given,
        /// without parsing or checking.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetHistoryDetailsDialog(int groupId, string date)
        {
            ViewData["GroupId"] = groupId;
            ViewData["DetailsDate"] = date;
            return PartialView("HistoryDetailsDialog");
        }

        /// <summary>
        /// Replaces the session's selected agents with the devices of a group that fall in one
        /// dashboard status bucket, then returns the group id as JSON. The status argument is
        /// compared against fixed resource-key strings, so an unmatched value clears the selection
        /// and selects nothing.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult SelectDevicesFromStatus(int groupId, string status)
        {
            // Getting update agent
            var daoAgent = daoFactory.CreateDaoAgent(Transaction);
            // The lambda defers the device-status query to ProcessWithGroup, which supplies the
            // groups and include-unassigned flag; the inherited ExcludeAndroidAgents value is
            // forwarded to the query. A null result ends the request with an empty response before
            // the session selection is cleared.
            var handler = new GroupActionHandler<IList<DeviceStatus>>((groups, includeUnassigned) => { return daoAgent.GetDevicesStatus(groups, includeUnassigned, ExcludeAndroidAgents); });
            IList<DeviceStatus> devices = ProcessWithGroup(groupId, handler);
            if (devices == null)
            {
                return new EmptyResult();
            }

            // Select wanted agents
            DataSession.ClearSelectedAgents();
            // Each device lands in exactly one bucket: the checks run in a fixed order and every
            // branch ends with continue, so the first matching condition decides. For example, a
            // Windows device with a parseable version at or above PatchManagementMinimalVersion,
            // the update service not disabled, a successful last search, zero standard updates and
            // three optional updates falls into OptionalUpdatesAvailable only. Reordering the
            // checks would move devices between buckets.
            foreach (var deviceStatus in devices)
            {
                // Non-Windows agents are classed as not compatible before any version or inventory
                // field is read, so missing Windows data on those agents never affects their
                // bucket.
                if (deviceStatus.OSFamily != OSFamily.Windows)
                {
                    if (status == "PatchManagement_Dashboard_Status_NotCompatibleAgent")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking compatible agent
                if (!Version.TryParse(deviceStatus.AgentVersion, out var agentVersion) || agentVersion < GlobalManagerData.PatchManagementMinimalVersion)
                {
                    // Reached when the version string does not parse or is below
                    // GlobalManagerData.PatchManagementMinimalVersion; an unparseable string, such
                    // as an empty one, counts as an outdated agent.
                    if (status == "PatchManagement_Dashboard_Status_OutdatedAgent")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking Wuauserv
                if (!deviceStatus.WindowsUpdateServiceDisabled.HasValue)
                {
                    if (status == "PatchManagement_Dashboard_Status_OutdatedInventory")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // A null WindowsUpdateServiceDisabled was already classed above as outdated
                // inventory, so reading Value cannot throw here; true means the service is
                // disabled.
                if (deviceStatus.WindowsUpdateServiceDisabled.Value)
                {
                    if (status == "PatchManagement_Dashboard_Status_WindowsUpdateServiceDisabled")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking if update search was done
                if (!deviceStatus.LastSearchSucceeded.HasValue)
                {
                    if (status == "PatchManagement_Dashboard_Status_SearchNotYetRan")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking if update search failed
                if (deviceStatus.LastSearchSucceeded.Value != UpdatesCheckStatus.Success)
                {
                    if (status == "PatchManagement_Dashboard_Status_SearchFailed")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking if there are available standard updates
                if (deviceStatus.UpdatesAvailable.HasValue && deviceStatus.UpdatesAvailable.Value > 0)
                {
                    if (status == "PatchManagement_Dashboard_Status_UpdatesAvailable")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking if there are available optional updates
                if (deviceStatus.OptionalUpdatesAvailable.HasValue && deviceStatus.OptionalUpdatesAvailable.Value > 0)
                {
                    if (status == "PatchManagement_Dashboard_Status_OptionalUpdatesAvailable")
                    {
                        DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                    }

                    continue;
                }

                // Checking if there are no update available
                if (status == "PatchManagement_Dashboard_Status_NoUpdateAvailable")
                {
                    // Only Windows devices that passed every earlier check, with standard and
                    // optional update counts both null or zero, reach this final bucket.
                    DataSession.AddSelectedAgent(deviceStatus.AgentIdentifier);
                }
            }

            // Only the group id comes back; the selection itself is kept in DataSession for later
            // requests.
            return Json(groupId, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Exactly one target is accepted: a parseable device GUID with no group id, or a blank
        /// device id with a group id. Any other combination, including a device id that is not a
        /// GUID or both values given, ends in ArgumentNullException.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult InstallAll(string deviceId = null, int? groupId = null)
        {
            // Checking device id
            if (!string.IsNullOrWhiteSpace(deviceId) && Guid.TryParse(deviceId, out var deviceIdentifier) && !groupId.HasValue)
            {
                // Got device
                var agent = daoFactory.CreateDaoAgent(Transaction).Get(deviceIdentifier);
                if (agent == null)
                {
                    return HttpNotFound();
                }

                return InstallAllForDevice(agent);
            }

            // Checking group id
            if (string.IsNullOrWhiteSpace(deviceId) && groupId.HasValue)
            {
                // Got group
                return InstallAllForGroup(groupId.Value);
            }

            throw new ArgumentNullException();
        }

        /// <summary>
        /// Same target rules as InstallAll, but routes to the critical-only DAO queries.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult InstallAllCritical(string deviceId = null, int? groupId = null)
        {
            // Checking device id
            if (!string.IsNullOrWhiteSpace(deviceId) && Guid.TryParse(deviceId, out var deviceIdentifier) && !groupId.HasValue)
            {
                // Got device
                var agent = daoFactory.CreateDaoAgent(Transaction).Get(deviceIdentifier);
                if (agent == null)
                {
                    return HttpNotFound();
                }

                return InstallAllCriticalForDevice(agent);
            }

            // Checking group id
            if (string.IsNullOrWhiteSpace(deviceId) && groupId.HasValue)
            {
                // Got group
                return InstallAllCriticalForGroup(groupId.Value);
            }

            throw new ArgumentNullException();
        }

        /// <summary>
        /// Every critical agent-update row for the group goes through AllowUpdateInstallation and
        /// its agent is collected once, then agent notifications are deferred to commit. No
        /// matching rows at all raises the localized NoAgents error, whereas the device variant
        /// returns an empty result even when the agent has no rows.
        /// </summary>
        private ActionResult InstallAllCriticalForGroup(int groupId)
        {
            // Getting update agent
            var handler = new GroupActionHandler<IList<AgentUpdatePoco>>((groups, includeUnassigned) =>
            {
                return _daoPatchManagement.GetCriticalUpdates(groups, includeUnassigned);
            });
            // A non-null ActionResult from ProcessWithGroup means the response is already decided
            // and is returned unchanged; otherwise updateAgents holds the query result.
            var result = ProcessWithGroup(groupId, handler, out var updateAgents);
            if (result != null)
            {
                return result;
            }

            // Preparing installation
            IList<AgentPoco> agents = new List<AgentPoco>();
            // triggerInstall becomes true as soon as any row is switched to waiting and stays
            // true, and it then applies to every collected agent. Example: agent A's only row is
            // taken and agent B's row is not, so the flag is true and both A and B receive
            // PublishNextUpdateToInstall.
            bool triggerInstall = false;
            foreach (var updateAgent in updateAgents)
            {
                triggerInstall |= AllowUpdateInstallation(updateAgent);
                // Several rows can share one agent, so agents are deduplicated with List.Contains
                // under AgentPoco's equality and each distinct agent is published and refreshed
                // once.
                if (!agents.Contains(updateAgent.Agent))
                {
                    agents.Add(updateAgent.Agent);
                }
            }

            if (agents.Count == 0)
            {
                throw new LocalizedException("PatchManagement_InstallUpdate_NoAgents");
            }

            // Updating agents after commit
            Transaction.TransactionCommitted += () =>
            {
                // Runs only when TransactionCommitted fires, so the rows marked waiting above are
                // committed before agents are told to fetch their next update; the list and flag
                // are captured by the closure.
                foreach (var agent in agents)
                {
                    if (triggerInstall)
                    {
                        _mqttEngine.PublishNextUpdateToInstall(agent.AgentIdentifier);
                    }

                    _asyncEngine.RefreshPatchManagement(agent);
                }
            };

            return new EmptyResult();
        }

        /// <summary>
        /// The caller has already resolved the agent, so no empty check is made; with no critical
        /// rows triggerInstall stays false and only the refresh is scheduled for commit.
        /// </summary>
        private ActionResult InstallAllCriticalForDevice(AgentPoco agent)
        {
            // Getting update agent
            var updateAgent = _daoPatchManagement.GetCriticalUpdates(agent);
            bool triggerInstall = false;
            foreach (var update in updateAgent)
            {
                triggerInstall |= AllowUpdateInstallation(update);
            }

            // Updating agents after commit
            Transaction.TransactionCommitted += () =>
            {
                if (triggerInstall)
                {
                    _mqttEngine.PublishNextUpdateToInstall(agent.AgentIdentifier);
                }

                _asyncEngine.RefreshPatchManagement(agent);
            };

            return new EmptyResult();
        }

        /// <summary>
        /// Same flow as InstallAllCriticalForGroup, but over all pending rows from GetUpdates
        /// rather than only critical ones.
        /// </summary>
        private ActionResult InstallAllForGroup(int groupId)
        {
            // Getting update agent
            var handler = new GroupActionHandler<IList<AgentUpdatePoco>>((groups, includeUnassigned) =>
            {
                return _daoPatchManagement.GetUpdates(groups, includeUnassigned);
            });
            var result = ProcessWithGroup(groupId, handler, out var updateAgents);
            if (result != null)
            {
                return result;
            }

            // Preparing installation
            IList<AgentPoco> agents = new List<AgentPoco>();
            bool triggerInstall = false;
            foreach (var updateAgent in updateAgents)
            {
                triggerInstall |= AllowUpdateInstallation(updateAgent);
                if (!agents.Contains(updateAgent.Agent))
                {
                    agents.Add(updateAgent.Agent);
                }
            }

            if (agents.Count == 0)
            {
                throw new LocalizedException("PatchManagement_InstallUpdate_NoAgents");
            }

            // Updating agents after commit
            Transaction.TransactionCommitted += () =>
            {
                foreach (var agent in agents)
                {
                    if (triggerInstall)
                    {
                        _mqttEngine.PublishNextUpdateToInstall(agent.AgentIdentifier);
                    }

                    _asyncEngine.RefreshPatchManagement(agent);
                }
            };

            return new EmptyResult();
        }

        /// <summary>
        /// Same flow as InstallAllCriticalForDevice, but over all rows returned by GetUpdates for
        /// the agent.
        /// </summary>
        private ActionResult InstallAllForDevice(AgentPoco agent)
        {
            // Getting update agent
            var updateAgent = _daoPatchManagement.GetUpdates(agent);
            bool triggerInstall = false;
            foreach (var update in updateAgent)
            {
                triggerInstall |= AllowUpdateInstallation(update);
            }

            // Updating agents after commit
            Transaction.TransactionCommitted += () =>
            {
                if (triggerInstall)
                {
                    _mqttEngine.PublishNextUpdateToInstall(agent.AgentIdentifier);
                }
                _asyncEngine.RefreshPatchManagement(agent);
            };

            return new EmptyResult();
        }

        /// <summary>
        /// Check update status to be sure it could receive installation command.
        /// If true, update status is updated to "will be installed".
        /// </summary>
        /// <returns>True if update status is ready to be installed, false otherwise.</returns>
        private bool AllowUpdateInstallation(AgentUpdatePoco update)
        {
            // Nothing to do
            if (update == null || update.Taken)
            {
                return false;
            }

            // Patch to WaitingForInstall
            update.AllowInstallation = true;
            // The row is written back through the DAO inside the current transaction; nothing
            // reaches the agent until the caller's commit handler publishes.
            update.Status = AgentUpdateStatus.Waiting;
            update.Taken = false;
            _daoPatchManagement.Update(update);

            return true;
        }


        /// <summary>
        /// Takes a JSON array of update GUIDs and exactly one target kind, checks EULAs, resolves
        /// agent-update rows, marks them waiting and commits. For a group target without installAll
        /// it stops before any change and redirects to the installation-choice dialog with counts,
        /// so installing for a group takes a second call with installAll set.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult InstallUpdates(string updateIds, Guid? deviceId = null, int? groupId = null, string devices = null, bool installAll = false)
        {
            // Checking updateIds
            if (string.IsNullOrWhiteSpace(updateIds))
            {
                throw new ArgumentNullException(nameof(updateIds));
            }

            // Got update ids
            Guid[] idUpdates = JsonConvert.DeserializeObject<Guid[]>(updateIds);
            // A JSON array that parses to zero ids gets a 400; malformed JSON throws from
            // JsonConvert instead.
            if (idUpdates.Length == 0)
            {
                return new HttpStatusCodeResult(400, "No update id provided");
            }

            // Checking EULA
            IList<UpdatePoco> noEulaAccepted = _daoPatchManagement.CheckEula(idUpdates);
            // If any requested update still needs EULA acceptance, nothing is changed, a count is
            // logged as a warning, and the client is redirected to the EULA dialog for the first
            // such update only.
            if (noEulaAccepted.Count > 0)
            {
                Logger.GetLogger(this, null).Warn($"Updates that need EULA acceptance: {noEulaAccepted.Count}");
                throw new RedirectException()
                {
                    Target = "/PatchManagement/GetAcceptEulaDialog",
                    TargetData = new AcceptEulaDialogData()
                    {
                        UpdateId = noEulaAccepted.First().Identifier
                    }
                };
            }

            // Checking targets
            Guid[] idDevices = null;
            bool checkDevices = deviceId.HasValue;
            // The assignment inside the condition fills idDevices only when devices is non-blank;
            // a JSON array holding at least one GUID enables the device-list target.
            bool useDevices = !string.IsNullOrWhiteSpace(devices) && (idDevices = JsonConvert.DeserializeObject<Guid[]>(devices)) != null && idDevices.Length > 0;
            // A device list outranks a group: when both are sent, groupId is ignored rather than
            // rejected.
            bool useGroup = groupId.HasValue && !useDevices;
            // Target examples: deviceId alone uses that device; devices plus groupId uses the
            // list; deviceId together with groupId or a non-empty list gives 400 Too much target
            // provided; nothing usable gives 400 No target provided.
            if (!checkDevices && !useGroup && !useDevices)
            {
                return new HttpStatusCodeResult(400, "No target provided");
            }
            else if (checkDevices && useGroup || checkDevices && useDevices)
            {
                return new HttpStatusCodeResult(400, "Too much target provided");
            }

            // Got update target
            IList<AgentUpdatePoco> updateAgents;
            UpdatePoco[] updates;

            if (useGroup)
            {
                // Using a group
                var handler = new GroupActionHandler<IList<AgentUpdatePoco>>(
                    (groups, includeUnassigned) =>
                    {
                        return _daoPatchManagement.GetAgentsUpdates(idUpdates, groups, includeUnassigned);
                    }
                );

                // Any exception from ProcessWithGroup or the query is replaced by a localized
                // message whose key depends on whether one or several updates were requested; the
                // original exception detail is not passed on.
                try
                {
                    var result = ProcessWithGroup(groupId.Value, handler, out updateAgents);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch
                {
                    throw new LocalizedException(idUpdates.Length > 1 ? "PatchManagement_ErrorWhileGettingSelectedUpdatesForDevices" : "PatchManagement_ErrorWhileGettingSelectedUpdateForDevices");
                }

                if (updateAgents.Count == 0)
                {
                    return new HttpStatusCodeResult(400, "No update found to continue processing");
                }

                // Distinct relies on the equality of UpdatePoco and AgentPoco; these counts are
                // what the installation-choice dialog shows.
                updates = updateAgents.Select(x => x.Update).Distinct().ToArray();
                var agents = updateAgents.Select(x => x.Agent).Distinct().ToArray();

                // Case install/display choice
                if (!installAll)
                {
                    // Thrown before any row is changed, so a group request without installAll only
                    // reports counts.
                    throw new RedirectException()
                    {
                        Target = "/PatchManagement/GetInstallationChoiceDialog",
                        TargetData = new InstallationChoiceDialogData()
                        {
                            SelectedUpdates = updates.Length,
                            DevicesTargeted = agents.Length
                        }
                    };
                }
            }
            else
            {
                // Using devices
                var checkedDevices = checkDevices ? new[] { deviceId.Value } : idDevices;
                // A single deviceId is wrapped in a one-element array so both device paths share
                // the same DAO call.
                try
                {
                    updateAgents = _daoPatchManagement.GetAgentsUpdates(idUpdates, checkedDevices);
                }
                catch
                {
                    // The key picks singular or plural for both the updates and the devices, based
                    // on the update count and on whether a single deviceId was sent.
                    var message = checkDevices ?
                        (idUpdates.Length > 1 ? "PatchManagement_ErrorWhileGettingSelectedUpdatesForDevice" : "PatchManagement_ErrorWhileGettingSelectedUpdateForDevice") :
                        (idUpdates.Length > 1 ? "PatchManagement_ErrorWhileGettingSelectedUpdatesForDevices" : "PatchManagement_ErrorWhileGettingSelectedUpdateForDevices");
                    throw new LocalizedException(message);
                }

                if (updateAgents.Count == 0)
                {
                    return new HttpStatusCodeResult(400, "No update found to continue processing");
                }

                updates = updateAgents.Select(x => x.Update).Distinct().ToArray();
            }

            // Calculating really distinct agents (first filter, for the same derivation of the installation command)
            var distinctAgents = updateAgents.Select(x => x.Agent).Distinct().ToArray();

            // A second emptiness check after deduplication; it returns the same 400 if either
            // distinct set is empty.
            if (updates.Length == 0 || distinctAgents.Length == 0)
            {
                return new HttpStatusCodeResult(400, "No update found to continue processing");
            }

            #region Prepare update installation after commit

            // Checking updates status and allow installation id needed
            bool triggerInstall = false;
            // Every resolved row goes through AllowUpdateInstallation; the single flag then
            // decides the install notice for all distinct agents, as in the install-all paths.
            foreach (var agentUpdate in updateAgents)
            {
                triggerInstall |= AllowUpdateInstallation(agentUpdate);
            }

            // Updating agents after commit
            Transaction.TransactionCommitted += () =>
            {
                foreach (var agent in distinctAgents)
                {
                    if (triggerInstall)
                    {
                        _mqttEngine.PublishNextUpdateToInstall(agent.AgentIdentifier);
                    }

                    _asyncEngine.RefreshPatchManagement(agent);
                }
            };

            #endregion

            // The commit persists the rows marked waiting, and the handler registered above is
            // bound to that commit; the 200 is returned after it.
            Transaction.Commit();
            return new HttpStatusCodeResult(200);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetAcceptEulaDialog(Guid updateId)
        {
            if (updateId == Guid.Empty)
            {
                throw new ArgumentException("No update id provided", nameof(updateId));
            }

            var update = _daoPatchManagement.GetWindowsUpdate(updateId);
            if (update.EulaAccepted)
            {
                return new HttpStatusCodeResult(400, "EULA already accepted");
            }

            // The localization lookup uses the update identifier and the full BrowserCulture,
            // whereas GetTargetsDialog passes only the two-letter language name.
            var localization = _daoPatchManagement.GetLocalization(update.Identifier, BrowserCulture);

            ViewData["Title"] = localization.Title;
            ViewData["EULA"] = localization.Eula;
            ViewData["Identifier"] = update.Identifier;

            return PartialView("AcceptEulaDialog");
        }

        /// <summary>
        /// Lists the chosen updates per agent within a group for the targets dialog, with view
        /// switching it to read-only through ViewData. Negative group ids are rejected up front,
        /// while group 0 passes through to ProcessWithGroup.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetTargetsDialog(int groupId, string updateIds, bool view = false)
        {
            // Checking groupId
            if (groupId < 0)
            {
                throw new ArgumentException("Unable to process a negative group id", nameof(groupId));
            }

            // Checking updateIds
            if (string.IsNullOrWhiteSpace(updateIds))
            {
                throw new ArgumentNullException(nameof(updateIds));
            }

            // Got update ids
            Guid[] idUpdates = JsonConvert.DeserializeObject<Guid[]>(updateIds);
            if (idUpdates.Length == 0)
            {
                return new HttpStatusCodeResult(400, "No update id provided");
            }

            // Regional cultures collapse to their language here; a browser culture of fr-CA passes
            // fr to the query.
            string culture = BrowserCulture.TwoLetterISOLanguageName;

            // Getting update agent
            var handler = new GroupActionHandler<IList<AgentUpdateModel>>((groups, includeUnassigned) =>
            {
                return _daoPatchManagement.GetUpdates(idUpdates, culture, groups, includeUnassigned);
            });
            var result = ProcessWithGroup(groupId, handler, out var updateAgents);
            if (result != null)
            {
                return result;
            }

            if (updateAgents.Count == 0)
            {
                return new HttpStatusCodeResult(400, "No update found to continue processing");
            }

            ViewData["view-only"] = view;
            return PartialView("TargetsDialog", updateAgents);
        }

        /// <summary>
        /// Accepts a JSON object mapping a GUID key to a list of GUIDs, fetches the matching
        /// agent-update rows for every entry, marks them waiting and commits with the same
        /// after-commit notification as InstallUpdates.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult InstallChosenUpdates(string updates)
        {
            // Checking updates
            if (string.IsNullOrWhiteSpace(updates))
            {
                throw new ArgumentNullException(nameof(updates));
            }

            // Got updates
            var updateAgentIds = JsonConvert.DeserializeObject<Dictionary<Guid, IList<Guid>>>(updates);

            AgentUpdatePoco[] updateAgent;
            try
            {
                // Each dictionary entry becomes one DAO lookup and the results are flattened; for
                // example two keys holding two ids and one id run two lookups joined into one
                // array. ToArray forces the lazy SelectMany to run inside the try, so lookup
                // failures become the localized error here.
                updateAgent = updateAgentIds.SelectMany(x => _daoPatchManagement.Get(x.Key, x.Value.ToArray())).ToArray();
            }
            catch
            {
                throw new LocalizedException("PatchManagement_ErrorWhileGettingSelectedUpdatesForDevices");
            }

            // Calculating that real following of updates
            var updatePoco = updateAgent.Select(x => x.Update).Distinct().ToArray();
            // Rows are deduplicated by update and by agent under their equality; the agent set
            // drives the notifications after commit.
            var agentPoco = updateAgent.Select(x => x.Agent).Distinct().ToArray();

            if (updatePoco.Length == 0 || agentPoco.Length == 0)
            {
                return new HttpStatusCodeResult(400, "No update found to continue processing");
            }

            #region Prepare update installation after commit

            // Checking updates status and allow installation id needed
            bool triggerInstall = false;
            foreach (var agentUpdate in updateAgent)
            {
                triggerInstall |= AllowUpdateInstallation(agentUpdate);
            }

            // Updating agents after commit
            Transaction.TransactionCommitted += () =>
            {
                foreach (var agent in agentPoco)
                {
                    if (triggerInstall)
                    {
                        _mqttEngine.PublishNextUpdateToInstall(agent.AgentIdentifier);
                    }

                    _asyncEngine.RefreshPatchManagement(agent);
                }
            };

            #endregion

            // The commit persists the waiting rows, and the handler registered above is bound to
            // it before the 200 is returned.
            Transaction.Commit();
            return new HttpStatusCodeResult(200);
        }

        /// <summary>
        /// The parameter names match the InstallationChoiceDialogData fields that InstallUpdates
        /// sets when it redirects to this path.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetInstallationChoiceDialog(int selectedUpdates, int devicesTargeted)
        {
            ViewData["SelectedUpdates"] = selectedUpdates;
            ViewData["DevicesTargeted"] = devicesTargeted;

            return PartialView("InstallationChoiceDialog");
        }

        /// <summary>
        /// Marks an update's EULA as accepted and resets each agent-update row returned as needing
        /// that EULA to New, then commits and refreshes the affected agents after commit. A repeat
        /// call for an already accepted update changes nothing and still returns 200.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult AcceptEula(Guid updateId)
        {
            if (updateId == Guid.Empty)
            {
                throw new ArgumentException("No update id provided", nameof(updateId));
            }

            var update = _daoPatchManagement.GetWindowsUpdate(updateId);
            if (!update.EulaAccepted)
            {
                update.EulaAccepted = true;
                _daoPatchManagement.Update(update);

                IList<AgentPoco> agents = new List<AgentPoco>();
                var updatedAgents = _daoPatchManagement.GetAgentsUpdatesNeedEula(updateId);
                foreach (var updatedAgent in updatedAgents)
                {
                    updatedAgent.Status = AgentUpdateStatus.New;
                    _daoPatchManagement.Update(updatedAgent);

                    if (!agents.Contains(updatedAgent.Agent))
                    {
                        agents.Add(updatedAgent.Agent);
                    }
                }

                Transaction.TransactionCommitted += () =>
                {
                    foreach (var agent in agents)
                    {
                        _asyncEngine.RefreshPatchManagement(agent);
                    }
                };

                // Commit happens only inside this branch; when the EULA was already accepted, this
                // action makes no commit and registers no handler.
                Transaction.Commit();
            }

            return new HttpStatusCodeResult(200);
        }

        /// <summary>
        /// Builds the device information panel from the patch-management record plus live state:
        /// online flag, MQTT connectivity and installed write filter types. An empty GUID throws,
        /// an unknown device gives 404 with its id, and a device not in the Enrolled state is
        /// redirected to the group view with a fixed group id of 1.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult GetDeviceInfo(Guid deviceId)
        {
            if (deviceId == Guid.Empty)
            {
                throw new ArgumentException("Unable to get view for device with empty guid");
            }

            var device = daoFactory.CreateDaoAgent(Transaction).Get(deviceId);
            if (device == null)
            {
                return new HttpNotFoundResult(string.Format("Unable to find the device with identifier {0}", deviceId));
            }

            if (device.EnrollementState != EnrollementState.Enrolled)
            {
                return RedirectToAction("GetGroupView", new { groupId = 1 });
            }

            var deviceInfo = _daoPatchManagement.GetDeviceInformation(device);
            var lastPulse = daoFactory.CreateDaoLastPulse(Transaction).Get(device);

            bool mqttAvailable;
            try
            {
                MqttEngine.GetMqttInfo();
                mqttAvailable = true;
            }
            catch (MqttNotAvailableException)
            {
                mqttAvailable = false;
            }

            deviceInfo.IsOnline = device.IsOnline;
            // MqttConnected needs both the server-side MQTT probe to succeed and the device's last
            // pulse to report a connection; a missing pulse record counts as not connected.
            deviceInfo.MqttConnected = mqttAvailable && lastPulse != null && lastPulse.MqttConnected;
            // Only installed write filters count, and each type is listed once even when several
            // filters share it.
            deviceInfo.WriteFilterTypes = device.WriteFilters.Where(x => x.Installed).Select(x => x.Type).Distinct().ToArray();

            // DateTime.MinValue is treated like a missing search date and cleared to null; a real
            // value keeps its clock reading but is tagged UTC by SpecifyKind, without conversion,
            // so later conversions treat it as UTC.
            if (deviceInfo.LastSearchDate.HasValue && deviceInfo.LastSearchDate != DateTime.MinValue)
            {
                deviceInfo.LastSearchDate = DateTime.SpecifyKind(deviceInfo.LastSearchDate.Value, DateTimeKind.Utc);
            }
            else
            {
                deviceInfo.LastSearchDate = null;
            }

            return PartialView("DeviceInfo", deviceInfo);
        }

        /// <summary>
        /// Asks one device to run an update search over MQTT. Only the device's last pulse is
        /// checked, not the server-side MQTT probe: a missing or disconnected pulse gives 500
        /// MqttNotConnected, and a false return from Publish gives 500 PublishFailed. Nothing is
        /// written, so no commit is made.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = "patch_management_right")]
        public ActionResult CheckUpdates(Guid deviceId)
        {
            if (deviceId == Guid.Empty)
            {
                throw new ArgumentException("No device id provided", nameof(deviceId));
            }

            // Getting device
            var device = daoFactory.CreateDaoAgent(Transaction).Get(deviceId);
            if (device == null)
            {
                return new HttpNotFoundResult(string.Format("Unable to find the device with identifier {0}", deviceId));
            }

            var lastPulse = daoFactory.CreateDaoLastPulse(Transaction).Get(device);
            if (lastPulse == null || !lastPulse.MqttConnected)
            {
                return new HttpStatusCodeResult(500, "MqttNotConnected");
            }

            // The distinct short status descriptions let the client tell a device that is not
            // connected apart from a failed publish.
            if (!_mqttEngine.Publish(device, "/patch-management/action/checkUpdates", false))
            {
                return new HttpStatusCodeResult(500, "PublishFailed");
            }

            return new HttpStatusCodeResult(200);
        }

        #endregion
    }
}

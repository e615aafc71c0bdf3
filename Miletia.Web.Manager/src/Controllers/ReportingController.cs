/*
 * Serves the reporting area: views and JSON lookups for editing saved requests, jqGrid pages of
 * those requests and of installed applications, and downloadable exports. A request with criteria
 * is a filter and one without is a layout. Most data actions scope their query by the session
 * breadcrumb: a selected device takes precedence over a selected group, and the root group counts
 * as no group. The quick report actions build rows and localized headers from DAO queries and hand
 * them to FinalizeExport as CSV, named after the scope. Ad hoc exports take two calls:
 * GetExportFileName builds the file and stores it under a generated key in a static, lock-guarded
 * map, and GetFile returns that file once and removes it.
 */
namespace Miletia.Web.Manager.Controllers
{
    using Miletia.Manager.Common.Grid;
    using Miletia.Manager.Common.Models.WebService;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Groups;
    using Miletia.Manager.Common.Domain.WebManager;
    using Miletia.Manager.Common.Domain.WebService;
    using Miletia.Manager.Common.Utils;
    using Miletia.Dao.Adapter.WebService;
    using Miletia.Dao.Grids;
    using Miletia.Dao.Repository;
    using Miletia.Dao.Repository.Common;
    using Miletia.Dao.Repository.Groups;
    using Miletia.Dao.Repository.Inventory;
    using Miletia.Dao.Repository.PatchManagement;
    using Miletia.Dao.Repository.PatchManagement.Models;
    using Miletia.Dao.Repository.Tasks;
    using Miletia.Dao.Repository.WebService;
    using Miletia.Dao.Utils;
    using Miletia.ReportingEngine;
    using Miletia.ReportingEngine.Query;
    using NHibernate.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Script.Serialization;
    using System.Web.Security;
    using Miletia.Controllers.Web.Common;
    using System.Globalization;
    using Miletia.ReportingEngine.Old;
    using System.Diagnostics.CodeAnalysis;
    using Miletia.BaseConfiguration;
    using Old = Miletia.ReportingEngine.Old;
    using ExportType = Miletia.ReportingEngine.ExportType;
    using GridParameters = Miletia.Dao.Grids.GridParameters;

    public partial class ReportingController : WebController
    {
        /// <summary>
        /// Holds exports prepared by GetExportFileName, keyed by the generated file name, which is
        /// also the value returned to the client. The map is created on first use. An entry is
        /// replaced when a new export produces the same name, and GetFile removes an entry when it
        /// hands it out, so each key is served at most once. Each value wraps an in-memory stream
        /// holding the whole file.
        /// </summary>
        private static IDictionary<string, FileStreamResult> ReadyExports;
        /// <summary>
        /// Every read and write of ReadyExports happens inside a lock on this object, including its
        /// lazy creation. Concurrent requests on different threads share the static map, and
        /// Dictionary does not support concurrent writers.
        /// </summary>
        private static readonly object ReadyExportsLock = new object();

        public ReportingController() : base((string)null)
        {
        }

        /// <summary>
        /// Opens the reporting panel with only the reporting right. The request editor actions
        /// below require the superadmin-only role, while the Generate report actions and the
        /// application inventory actions use the reporting right.
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public ActionResult PanelReporting()
        {
            return PartialView();
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult Filters()
        {
            return PartialView();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult AddFilter()
        {
            // TokenData tells the shared AddOrEdit view whether it works on a filter or a layout.
            // No model is passed, so nothing is prefilled and no RequestId is set.
            ViewData["TokenData"] = "Filter";
            return PartialView("AddOrEdit");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult DuplicateFilter(int id, string name = "")
        {
            ViewData["TokenData"] = "Filter";
            ViewData["RequestId"] = id;
            // The clone is shown with a copy suffix; the id is passed along separately in
            // RequestId.
            RequestModel copy = GetRequest(id).Clone();
            // Example: duplicating a filter named "Servers" shows "Servers - " followed by the
            // localized copy label.
            copy.Name = string.Format("{0} - {1}", copy.Name, Localization.Instance["Reporting_Copy"]);
            return PartialView("AddOrEdit", copy);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult EditFilter(int id = 0, string filter = "")
        {
            ViewData["TokenData"] = "Filter";
            ViewData["RequestId"] = id;
            RequestModel requestToReturn = null;
            // An id takes precedence over a name; with neither, the form opens empty.
            if (id != 0)
            {
                requestToReturn = GetRequest(id);
            }
            else if (!string.IsNullOrEmpty(filter))
            {
                requestToReturn = GetRequest(filter);
            }            
            // When neither an id nor a name is supplied, requestToReturn stays null and the view
            // receives no model, as with AddFilter, except that RequestId is set to 0.
            return PartialView("AddOrEdit", requestToReturn);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult Layouts()
        {
            return PartialView();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult AddLayout()
        {
            // Uses the same shared AddOrEdit view as AddFilter, switched to layout mode by
            // TokenData.
            ViewData["TokenData"] = "Layout";
            return PartialView("AddOrEdit");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult EditLayout(int id)
        {
            // A layout can be opened only by id; there is no lookup by name as in EditFilter.
            ViewData["TokenData"] = "Layout";
            ViewData["RequestId"] = id;
            var requestToEdit = GetRequest(id);
            return PartialView("AddOrEdit", requestToEdit);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult DuplicateLayout(int id, string name = "")
        {
            ViewData["TokenData"] = "Layout";
            ViewData["RequestId"] = id;
            // Uses the same copy rule as DuplicateFilter: the clone is renamed with the localized
            // copy suffix and RequestId still carries the source id.
            var request = GetRequest(id).Clone();
            request.Name = string.Format("{0} - {1}", request.Name, Localization.Instance["Reporting_Copy"]);
            return PartialView("AddOrEdit", request);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult Export()
        {
            return PartialView();
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult QuickReports()
        {
            // Only the labels for the current breadcrumb scope are computed here; no report data
            // is queried by this action.
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var rootGroup = daoGroup.GetRootGroup();

            string deviceName = null;
            string groupName = null;
            if (DataSession.BreadcrumbAgent != null)
            {
                var agentIdentifier = DataSession.BreadcrumbAgent.Value;

                var daoAgent = daoFactory.Create<DaoAgent>(Transaction);

                // A device breadcrumb wins, and the group breadcrumb is not consulted at all.
                deviceName = daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                // Selecting the root group shows no group name, matching the unscoped reports
                // below.
                if (gId != DataSession.BreadcrumbGroup)
                {
                    var breadcrumbGroup = DataSession.BreadcrumbGroup.Value;
                    // An id that no longer resolves to a group still shows a label, the localized
                    // unassigned text.
                    groupName = daoGroup.Get(breadcrumbGroup)?.Name ?? Localization.Instance["GroupsController_Unassigned"];
                }
            }
            ViewData["DeviceName"] = deviceName;
            ViewData["GroupName"] = groupName;


            return PartialView();
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GetUsers()
        {
            // The action only reads, so the transaction is marked read-only before any DAO is
            // created.
            Transaction.IsReadOnly = true;
            var groupDao = daoFactory.Create<DaoGroupManual>(Transaction);
            var rootGroup = groupDao.GetRootGroup();
            // All users are loaded first and then filtered in memory through CanAccessToGroup,
            // with one check per user.
            IList<UserPoco> toSend = _daoUser.GetAll();
            if (DataSession.BreadcrumbAgent != null)
            {
                var agentIdentifier = DataSession.BreadcrumbAgent.Value;

                var daoAgent = daoFactory.Create<DaoAgent>(Transaction);
                var agent = daoAgent.Get(agentIdentifier);

                // Only users allowed to access the breadcrumb device's group are listed.
                toSend = toSend.Where(x => ManagerCommon.CanAccessToGroup(x, agent.Group)).ToList();
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                // At root or with no breadcrumb, every user is returned unfiltered.
                if (rootGroup?.Id != DataSession.BreadcrumbGroup)
                {
                    // Users are kept when CanAccessToGroup allows the breadcrumb group. An id that
                    // no longer resolves passes a null group to that check.
                    var group = groupDao.Get(DataSession.BreadcrumbGroup.Value);
                    toSend = toSend.Where(x => ManagerCommon.CanAccessToGroup(x, group)).ToList();                    
                }
            }
            // Only Id, Fullname and Login leave the server. The list is serialized with Json.NET
            // without indentation.
            return new JsonNetResult(toSend.Select(x => new { x.Id, x.Fullname, x.Login }).ToList(), Newtonsoft.Json.Formatting.None);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GenerateLocalAdministratorsAccountsReport()
        {
            // Read-only like the other quick reports. The method builds rows and headers and hands
            // both to FinalizeExport.
            Transaction.IsReadOnly = true;
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var daoInventoryMulti = daoFactory.Create<DaoInventoryMulti>(Transaction);
            var rootGroup = daoGroup.GetRootGroup();

            // This is the base file name, and the scope suffix is appended below. Example: with a
            // device named PC01 selected the name becomes Local_Administrators_Accounts_PC01, and
            // with a group named Sales selected it ends in _Sales.
            string fileName = "Local_Administrators_Accounts";

            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            IList<Object> rows;
            List<QueryProperty> columns;

            // Scope rule shared by the quick reports: a selected device wins over a selected
            // group. A group equal to the root group counts as no group filter, leaving groupId
            // null and the agent Guid.Empty so the query covers everything.
            if (DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = DataSession.BreadcrumbAgent.Value;

                var daoAgent = daoFactory.Create<DaoAgent>(Transaction);

                fileName = fileName + "_" + daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                if (gId != DataSession.BreadcrumbGroup)
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    var group = daoGroup.Get(groupId.Value);

                    // A group id that no longer resolves still gets a file name suffix, using the
                    // localized "unassigned" label.
                    fileName = fileName + "_" + (group?.Name ?? Localization.Instance["GroupsController_Unassigned"]);
                }
            }

            // The DAO receives the group id, the agent identifier and the ExcludeAndroidAgents
            // setting, and returns the rows in the form they are written.
            rows = daoInventoryMulti.GetDevicesLocalAdministratorsAccounts(groupId, agentIdentifier, ExcludeAndroidAgents);

            // Eight localized headers, each built with false as its second argument, as in the
            // other quick reports.
            columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_Hostname"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_GroupName"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_GroupHierarchy"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_UserName"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_UserMembership"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_FullName"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_UserDescription"], false),
                new QueryProperty(Localization.Instance["QuickReports_LocalAdministratorsAccounts_UserStatus"], false)
            };

            // Quick reports are always written as CSV, under the scoped file name.
            return FinalizeExport(rows, columns, "csv", fileName);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GenerateUsbPermissionsReport()
        {
            Transaction.IsReadOnly = true;
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var daoInventoryMulti = daoFactory.Create<DaoInventoryMulti>(Transaction);
            var rootGroup = daoGroup.GetRootGroup();

            // Uses the same scope and naming scheme as the local administrators report, with
            // USB_Permissions as the base name.
            string fileName = "USB_Permissions";

            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            IList<Object> rows;
            List<QueryProperty> columns;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = DataSession.BreadcrumbAgent.Value;

                var daoAgent = daoFactory.Create<DaoAgent>(Transaction);

                fileName = fileName + "_" + daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                if (gId != DataSession.BreadcrumbGroup)
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    var group = daoGroup.Get(groupId.Value);

                    fileName = fileName + "_" + (group?.Name ?? Localization.Instance["GroupsController_Unassigned"]);
                }
            }

            // Rows come from the USB permissions query of the multi-device inventory DAO, with the
            // same scope arguments.
            rows = daoInventoryMulti.GetDevicesUsbPermissions(groupId, agentIdentifier, ExcludeAndroidAgents);

            // Seven headers: MAC address, IP address, host name, group name, group hierarchy, and
            // the mass storage and write protect states.
            columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_MacAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_IpAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_Hostname"], false),
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_GroupName"], false),
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_GroupHierarchy"], false),
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_MassStorageState"], false),
                new QueryProperty(Localization.Instance["QuickReports_USBPermissions_WriteProtectState"], false)
            };

            return FinalizeExport(rows, columns, "csv", fileName);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GenerateOnlineOfflineDevicesReport()
        {
            Transaction.IsReadOnly = true;
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            // The agent DAO is created up front because it serves both the file name lookup and
            // the report query.
            var daoAgent = daoFactory.Create<DaoAgent>(Transaction);

            var rootGroup = daoGroup.GetRootGroup();

            // The base name is Online_Offline_Devices, followed by the device or group suffix when
            // a scope is set.
            string fileName = "Online_Offline_Devices";

            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            IList<Object> rows;
            List<QueryProperty> columns;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = DataSession.BreadcrumbAgent.Value;
                fileName = fileName + "_" + daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                if (gId != DataSession.BreadcrumbGroup)
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    var group = daoGroup.Get(groupId.Value);

                    fileName = fileName + "_" + (group?.Name ?? Localization.Instance["GroupsController_Unassigned"]);
                }
            }

            // Unlike the inventory reports, these rows come from the agent DAO.
            rows = daoAgent.GetOnlineOfflineDevices(groupId, agentIdentifier, ExcludeAndroidAgents);

            // Six headers, ending with the device status column.
            columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickReports_OnlineOfflineDevices_MacAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_OnlineOfflineDevices_IpAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_OnlineOfflineDevices_Hostname"], false),
                new QueryProperty(Localization.Instance["QuickReports_OnlineOfflineDevices_GroupName"], false),
                new QueryProperty(Localization.Instance["QuickReports_OnlineOfflineDevices_GroupHierarchy"], false),
                new QueryProperty(Localization.Instance["QuickReports_OnlineOfflineDevices_DeviceStatus"], false)
            };                       

            return FinalizeExport(rows, columns, "csv", fileName);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GenerateRemoteControlReport(int? userId = null, string startDate = null, string endDate = null)
        {
            Transaction.IsReadOnly = true;
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var daoAgent = daoFactory.Create<DaoAgent>(Transaction);
            var daoTask = daoFactory.Create<DaoTask>(Transaction);

            var rootGroup = daoGroup.GetRootGroup();

            // fileName is always assigned by the user branch below before the scope suffix is
            // added.
            string fileName;

            UserPoco user;
            // An unknown user id falls back to the all-users report, both in the file name and in
            // the query, instead of failing.
            if (userId != null)
            {
                user = _daoUser.Get(userId.Value);
                if (user != null)
                {
                    fileName = "Remote_Control_For_User_" + user.Login;
                }
                else
                {
                    fileName = "Remote_Control_For_All_Users";
                    user = null;
                }
            }
            else
            {
                fileName = "Remote_Control_For_All_Users";
                user = null;
            }            

            // Guid.Empty and a null groupId mean the query is not limited to a device or a group.
            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            DateTime? startDateTime;
            DateTime? endDateTimePlusOne;
            IList<Object> rows;
            List<QueryProperty> columns;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = DataSession.BreadcrumbAgent.Value;                

                fileName = fileName + "_" + daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                if (gId != DataSession.BreadcrumbGroup)
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    var group = daoGroup.Get(groupId.Value);

                    fileName = fileName + "_" + (group?.Name ?? Localization.Instance["GroupsController_Unassigned"]);
                }
            }

            // An empty or whitespace date means the range is open on that side; the DAO receives
            // null.
            startDateTime = !String.IsNullOrWhiteSpace(startDate) ? DateTime.ParseExact(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateTime?) null;
            // The end date is inclusive. "2024-03-10" becomes 2024-03-10 23:59:59.999 (the next
            // midnight minus one millisecond), so the whole last day is covered. ParseExact throws
            // on any other format, and that exception is not caught here.
            endDateTimePlusOne = !String.IsNullOrWhiteSpace(endDate) ? DateTime.ParseExact(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).AddMilliseconds(-1) : (DateTime?) null;
                        
            // The query gets the user (or null for all users), the two optional date bounds and
            // the scope.
            rows = daoTask.GetRemoteControl(user, startDateTime, endDateTimePlusOne, groupId, agentIdentifier, ExcludeAndroidAgents);

            // Eight headers, from the scheduled date to the task status.
            columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_ScheduledDate"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_EndDate"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_Username"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_IpAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_Hostname"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_GroupName"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_GroupHierarchy"], false),
                new QueryProperty(Localization.Instance["QuickReports_RemoteControlForUsers_TaskStatus"], false),
            };

            return FinalizeExport(rows, columns, "csv", fileName);                        
        }

        /// <summary>
        /// Génère un rapport pour la liste des tâches de la console, filtré potentiellement
        /// par utilisateur, par machine ou par groupe machine.
        /// </summary>
        /// <param name="userId">Optionnel, utilisateur pour filtrer les résultats</param>
        /// <param name="startDate">Optionnel, date de début pour filtré les résultats</param>
        /// <param name="endDate">Optionnel, date de fin pour filtré les résultats</param>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GenerateTasksReport(int? userId = null, string startDate = null, string endDate = null)
        {
            // Read-only, like the other report generators.
            Transaction.IsReadOnly = true;
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var daoAgent = daoFactory.Create<DaoAgent>(Transaction);
            var daoTask = daoFactory.Create<DaoTask>(Transaction);

            var rootGroup = daoGroup.GetRootGroup();

            // Example: for a user with login admin and a group named Sales selected, the name
            // becomes Tasks_For_User_admin_Sales.
            string fileName;

            UserPoco user;
            // An unknown user id falls back to the all-users report, both in the file name and in
            // the query.
            if (userId != null)
            {
                user = _daoUser.Get(userId.Value);
                if (user != null)
                {
                    fileName = "Tasks_For_User_" + user.Login;
                }
                else
                {
                    fileName = "Tasks_For_All_Users";
                    user = null;
                }
            }
            else
            {
                fileName = "Tasks_For_All_Users";
                user = null;
            }

            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            DateTime? startDateTime;
            DateTime? endDateTimePlusOne;
            IList<Object> rows;
            List<QueryProperty> columns;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = DataSession.BreadcrumbAgent.Value;

                fileName = fileName + "_" + daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                if (gId != DataSession.BreadcrumbGroup)
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    var group = daoGroup.Get(groupId.Value);

                    fileName = fileName + "_" + (group?.Name ?? Localization.Instance["GroupsController_Unassigned"]);
                }
            }
            

            // A start date given as yyyy-MM-dd is taken as midnight at the start of that day. Any
            // other format makes ParseExact throw.
            startDateTime = !String.IsNullOrWhiteSpace(startDate) ? DateTime.ParseExact(startDate, "yyyy-MM-dd", 
                CultureInfo.InvariantCulture) : (DateTime?)null;
            // The same inclusive end-of-day rule as the remote control report: the parsed day plus
            // one day, minus one millisecond.
            endDateTimePlusOne = !String.IsNullOrWhiteSpace(endDate) ? DateTime.ParseExact(endDate, "yyyy-MM-dd", 
                CultureInfo.InvariantCulture).AddDays(1).AddMilliseconds(-1) : (DateTime?)null;

            // Tasks DTO
            rows = daoTask.GetTasks(user, startDateTime, endDateTimePlusOne, groupId, agentIdentifier, ExcludeAndroidAgents)
                .Select(x => (object) new object[]
                {
                    DateTime.SpecifyKind(x.DateScheduled, DateTimeKind.Utc),
                    DateTime.SpecifyKind(x.DateEnd, DateTimeKind.Utc),
                    x.ScheduledConfigurationType,
                    LocalizeTaskName(daoTask, x.Name, x.LocalizedName, null),
                    FormatPublisher(x.PublisherId),
                    x.DevicesCount,
                    x.State,
                    x.DevicesRunning,
                    x.DevicesEnded,
                    x.DevicesWaiting,
                    x.DevicesError,
                    x.Acknowledgement
                }).ToList();

            // Twelve headers, matched by position to the twelve values built into each row above;
            // the Remaining header sits over DevicesWaiting. The two dates are tagged as UTC with
            // SpecifyKind, which changes only the kind and not the stored clock value.
            columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickReports_Tasks_DateScheduled"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_DateEnd"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Publication"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Name"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Publisher"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_DevicesCount"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_State"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Running"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Ended"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Remaining"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Error"], false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Acknowledged"], false),
            };

            // Each row also makes one user lookup through FormatPublisher and one name
            // localization through LocalizeTaskName before the rows reach the CSV export.
            return FinalizeExport(rows, columns, "csv", fileName);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult GenerateWindowsUpdatesHistoryReport(string startDate = null, string endDate = null)
        {
            // Read-only report over the patch management history.
            Transaction.IsReadOnly = true;
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var daoAgent = daoFactory.Create<DaoAgent>(Transaction);
            var daoPatch = daoFactory.Create<DaoPatchManagement>(Transaction);

            var rootGroup = daoGroup.GetRootGroup();

            // The base name is Windows_Updates_History, with the same device or group suffix as
            // the other quick reports.
            var fileName = "Windows_Updates_History";

            var agentIdentifier = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = DataSession.BreadcrumbAgent.Value;

                fileName = fileName + "_" + daoAgent.Get(agentIdentifier).MachineName;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                var gId = rootGroup?.Id;
                if (gId != DataSession.BreadcrumbGroup)
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    var group = daoGroup.Get(groupId.Value);

                    fileName = fileName + "_" + (group?.Name ?? Localization.Instance["GroupsController_Unassigned"]);
                }
            }

            DateTime? startDateTime = !String.IsNullOrWhiteSpace(startDate) ? DateTime.ParseExact(startDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture) : (DateTime?)null;
            // The same inclusive end-of-day rule: the last day is fully included.
            DateTime? endDateTimePlusOne = !String.IsNullOrWhiteSpace(endDate) ? DateTime.ParseExact(endDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture).AddDays(1).AddMilliseconds(-1) : (DateTime?)null;

            // The raw history is grouped by agent. Each group is reduced by KeepOnlyLastUpdate to
            // its latest attempt per KB or title, and the groups are flattened back into rows.
            // Category, operation and result code become localized labels through a resource key
            // built from the value: for an operation value X the key is
            // QuickReports_WindowsUpdatesHistory_Operation_X.
            var rows = daoPatch.GetWindowsUpdatesHistory(startDateTime, endDateTimePlusOne, groupId, agentIdentifier)
                .GroupBy(x => x.AgentId)
                .ToDictionary(x => x.Key, KeepOnlyLastUpdate)
                .SelectMany(x => x.Value)
                .Select(x => (object)new object[]
                {
                    DateTime.SpecifyKind(x.Date, DateTimeKind.Utc),
                    x.MachineName,
                    x.IpAddress,
                    x.MacAddress,
                    x.GroupName,
                    x.GroupHierarchy,
                    x.KBArticle,
                    x.Title,
                    Localization.Instance[$"QuickReports_WindowsUpdatesHistory_Category_{x.Category.StoredName()}"],
                    Localization.Instance[$"QuickReports_WindowsUpdatesHistory_Operation_{x.Operation}"],
                    Localization.Instance[$"QuickReports_WindowsUpdatesHistory_ResultCode_{x.ResultCode}"],
                    x.SupportUrl
                }).ToList();

            // Twelve headers, in the same order as the twelve values of each row above, from the
            // date to the support URL.
            var columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_Date"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_HostName"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_IpAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_MacAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_GroupName"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_GroupHierarchy"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_KBArticle"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_UpdateTitle"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_Category"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_Operation"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_ResultCode"], false),
                new QueryProperty(Localization.Instance["QuickReports_WindowsUpdatesHistory_SupportUrl"], false),
            };

            return FinalizeExport(rows, columns, "csv", fileName);
        }


        /// <summary>
        /// Keep only the last update of each device and title, or if the kb is available, keep device and kb.
        /// This removes the whole history of attempts for each update title
        /// </summary>
        private static IList<WindowsUpdatesHistoryModel> KeepOnlyLastUpdate(IEnumerable<WindowsUpdatesHistoryModel> models)
        {
            // Example for one device: KB1 fails on day 1 and succeeds on day 3, and an update with
            // no KB titled Defs runs on days 2 and 4. Walking newest first keeps Defs from day 4
            // and KB1 from day 3 and drops the rest. Sorting again gives KB1 (day 3) then Defs
            // (day 4). OrderByDescending is stable, so when two rows share a date, the one that
            // came first in the input is kept.
            var keptUpdates = new List<WindowsUpdatesHistoryModel>();
            // Rows are walked newest first, so the first row kept for a given title or KB is the
            // latest attempt and older attempts for the same key are dropped.
            foreach (var model in models.OrderByDescending(x => x.Date))
            {
                // Rows without a KB are deduplicated by title, and only against other KB-less
                // rows. Rows with a KB are deduplicated by KB, and only against other rows with a
                // KB. A titled row and a KB row with the same text never hide each other. The &&
                // operators bind tighter than ||, so each half of the condition is its own case.
                if (model.KBArticle == null && 
                    keptUpdates.Where(x => x.KBArticle == null).All(x => x.Title != model.Title) ||
                    model.KBArticle != null && 
                    keptUpdates.Where(x => x.KBArticle != null).All(x => x.KBArticle != model.KBArticle))
                {
                    keptUpdates.Add(model);
                }
            }

            // The kept rows are returned oldest first, so the export reads chronologically for
            // each device.
            return keptUpdates.OrderBy(x => x.Date).ToList();
        }

        /// <summary>
        /// Called once per task row, so each row makes its own user lookup. A publisher that still
        /// exists shows as "Full Name - login", and a deleted one shows the localized deleted-user
        /// label.
        /// </summary>
        private string FormatPublisher(int publisherId)
        {
            var daoUser = _daoUser.Get(publisherId);
            return daoUser != null ? 
                $"{daoUser.Fullname} - {daoUser.Login}" : Localization.Instance["User_Deleted"];
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetCriterionOperators()
        {
            // Returns the enum member names, the same strings that TreeToList sends back for
            // stored criteria through ToString.
            return Json(Enum.GetNames(typeof(CriterionOperator)), JsonRequestBehavior.AllowGet);
        }
        
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetRequestEntities()
        {
            // Enum.GetValues returns one entry per member, so members that share a value appear
            // twice. Distinct compares the boxed values and keeps one of each before every value
            // is mapped to its stored name.
            return Json(Enum.GetValues(typeof(RequestEntity)).Cast<Enum>().Distinct().Select(x => x.StoredName()).ToArray(), JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetExportFormats()
        {
            // ExportType is the reporting engine's enum, through the alias at the top of the file,
            // and not another type of the same name.
            return Json(Enum.GetNames(typeof(ExportType)), JsonRequestBehavior.AllowGet);
        }
                      
        /// <summary>
        /// Return the culture matching the language of request's sender
        /// </summary>
        private CultureInfo GetCulture()
        {
            CultureInfo culture = null;
            // The first culture that the utility returns from the Accept-Language list is used.
            // Null means no usable language, and callers then use their own default.
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            {
                // The utility turns the raw Accept-Language entries into culture names, and only
                // the first name in its list is used.
                var listOfCultureNames = Miletia.Common.Utils.Utils.GetCultures(Request.UserLanguages);
                if (listOfCultureNames.Count > 0)
                {
                    culture = CultureInfo.GetCultureInfo(listOfCultureNames[0]);
                }
            }
            return culture;
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult CheckCriterionValue(string entity, string field, string value)
        {
            // The value is checked with the browser culture from GetCulture. TreeToList runs the
            // same check with a null culture.
            var checkedValue = ReportingUtils.CheckCriterionValue(daoFactory, Transaction, entity, field, value, GetCulture());
            return Json(checkedValue, JsonRequestBehavior.AllowGet);
        }

        private RequestModel GetRequest(int id)
        {
            // The web-service model starts as null and is filled by the adapter through its ref
            // parameter. The stored entity itself is not returned.
            var daoRequest = daoFactory.CreateDaoRequest(Transaction);

            var request = daoRequest.Get(id);
            var daoRequestAdapter = new WebServiceAdapter();
            RequestModel requestModel = null;

            daoRequestAdapter.ExtractRequest(request, ref requestModel);

            return requestModel;
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetCriteria(int requestId)
        {
            // Returns only the leaves of the stored criteria tree, in left-to-right order. The
            // And/Or operators that join them are not part of the output.
            var rootRequest = daoFactory.CreateDaoRequest(Transaction).Get(requestId);
            var criteriaTreeList = TreeToList(rootRequest.Entity, rootRequest.Criteria);

            return Json(criteriaTreeList, JsonRequestBehavior.AllowGet);
        }

        private List<object> TreeToList(string entity, AbstractCriteriaPoco criteria)
        {
            var list = new List<object>();

            // Walks the criteria tree depth first, left branch before right, and flattens the
            // leaves into a list.
            if (criteria is CriteriaPoco)
            {
                list.AddRange(TreeToList(entity, (criteria as CriteriaPoco).Left));
                list.AddRange(TreeToList(entity, (criteria as CriteriaPoco).Right));
            }
            else if (criteria is CriterionPoco)
            {
                var poco = criteria as CriterionPoco;

                var currentOperator = (CriterionOperator) poco.Operator;
                object currentValue = poco.Value;
                var itIsDateTimeValue = false;
                // IsNull criteria have no value to check and are passed through as they are.
                if (currentOperator != CriterionOperator.IsNull)
                {
                    // The stored value is checked again against the field so the editor receives
                    // it typed, with IsDate telling whether it is a date. A null culture is passed
                    // here.
                    var checkedValue = ReportingUtils.CheckCriterionValue(daoFactory, Transaction, entity, poco.Field, poco.Value, null);
                    currentValue = checkedValue.Value;
                    itIsDateTimeValue = checkedValue.IsDate;
                }

                // These property names are the JSON keys of each leaf in the payload, so renaming
                // one changes what the client receives.
                var criterion = new { field = poco.Field, CriterionOperator = currentOperator.ToString(), value = currentValue, inverse = poco.Inverse, isDate = itIsDateTimeValue };
                list.Add(criterion);
            }            

            return list;
        }

        private RequestModel GetRequest(string requestName)
        {   
            // Same conversion as the id overload, but looked up by name. EditFilter uses it when
            // only a filter name is given.
            var daoRequest = daoFactory.CreateDaoRequest(Transaction);

            var request = daoRequest.Get(requestName);
            var daoRequestAdapter = new WebServiceAdapter();
            RequestModel requestModel = null;

            daoRequestAdapter.ExtractRequest(request, ref requestModel);            

            return requestModel;   
        }

        private RequestPoco ExtractRequest(object propvalues)
        {
            RequestPoco request = null;
            // Only the first string of a string array is read, as a JSON dictionary of query
            // settings; any other input yields null and the grid action returns null.
            if (propvalues != null && propvalues is string[])
            {
                var jsSerializer = new JavaScriptSerializer();

                var arrays = (string[])propvalues;
                var dictionary = jsSerializer.Deserialize<Dictionary<string, string>>(arrays[0]);
                IList<string> messages = new List<string>();
                request = Miletia.ReportingEngine.QueryUtils.ExtractQuery(daoFactory, Transaction, dictionary, ref messages);
                if (request != null)
                {
                    //Forces the request to contains a unique id
                    request.Projections.Insert(0, new ProjectionPoco() {Field = "Id"});
                }
            }

            return request;
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetFilters(object propvalues, int page , int rows , string sidx , string sord, bool _search , object filters )
        {
            // Grid endpoint for saved filters. The settings from propvalues are applied first,
            // then the client column filters, the sort, the has-criteria rule and the plugin
            // exclusions, in that order, and then one page is fetched.
            JsonResult jsonResult = null;

            RequestPoco request = ExtractRequest(propvalues);

            if (request != null)
            {
                // Whatever entity the settings named, the grid always lists stored requests.
                request.Entity = "Request";

                JsonFilter jsonFilter = Old.Reporting.ExtractFilters(filters);

                RequestUtils.InsertFilters(request, jsonFilter);
                // The sort column and direction from the grid are applied after the client's
                // column filters.
                RequestUtils.InsertOrders(request, daoFactory, Transaction, sidx, sord);

                // Filters are the requests that have criteria (Criteria is not null); layouts
                // below are the ones without criteria.
                RequestUtils.AddCriterion(request, new CriterionPoco() { Field = "Criteria", Inverse = true,
                    Operator = (int)CriterionOperator.Equals, Value = null });

                // Requests built on a disabled plugin's entity are dropped from the list.
                FilterEnabledPlugins(request);

                jsonResult = GetData(request, page, rows);
            }

            // A null propvalues, or one that does not yield a request, gives a null JsonResult.
            return jsonResult;
        }

        /// <summary>
        /// Adds a criterion to filter <paramref name="request"/> so that it doesn't
        /// return anything with the same plugin as any disabled plugin
        /// </summary>
        private void FilterEnabledPlugins(RequestPoco request)
        {
            // Example: a disabled plugin named Foo adds the criterion Entity not equal to
            // "Plugin/Foo", the same Plugin/Name form that SaveOrUpdateRequest splits on the
            // slash. One criterion is added per disabled plugin; with none disabled, the request
            // is unchanged.
            var disabledPlugins = daoFactory.CreateDaoPlugin(Transaction).GetAllDisabled();

            foreach (var plugin in disabledPlugins)
            {
                RequestUtils.AddCriterion(request, new CriterionPoco()
                {
                    Field = "Entity",
                    Inverse = true,
                    Operator = (int)CriterionOperator.Equals,
                    Value = string.Format("Plugin/{0}", plugin.PluginName)
                });
            }
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetLayouts(object propvalues, int page, int rows, string sidx, string sord, bool _search, object filters)
        {
            // Same pipeline as GetFilters. Only the criteria rule differs: it selects requests
            // whose Criteria equal null.
            JsonResult jsonResult = null;
            RequestPoco request = ExtractRequest(propvalues);
            if (request != null)
            {
                request.Entity = "Request";

                JsonFilter jsonFilter = Old.Reporting.ExtractFilters(filters);

                RequestUtils.InsertFilters(request, jsonFilter);
                RequestUtils.InsertOrders(request, daoFactory, Transaction, sidx, sord);

                // Layouts are requests with no criteria.
                RequestUtils.AddCriterion(request, new CriterionPoco()
                {
                    Field = "Criteria",
                    Operator = (int)CriterionOperator.Equals,
                    Value = null
                });

                FilterEnabledPlugins(request);

                jsonResult = GetData(request, page, rows);
            }
            return jsonResult;
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetLayoutsByEntity(string entity)
        {
            // A single criterion, Criteria equal to null, selects layouts. GetFiltersByEntity
            // below uses the same criterion inverted.
            IList<Criterion> criterionList = new List<Criterion>()
            {
                new Criterion()
                {
                    Field = "Criteria",
                    Operator = CriterionOperator.Equals,
                    Value = null
                }
            };

            // When the engine answer is not a ValidResponse, the as-cast yields null and null is
            // serialized as the result.
            var result = Old.Reporting.GetRequests(
                daoFactory, Transaction, entity, criterionList, true) as ValidResponse;

            return Json(result?.Data, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetFiltersByEntity(string entity)
        {
            // Inverse on the Equals-null criterion selects requests that do have criteria, that
            // is, the filters.
            IList<Criterion> criterionList = new List<Criterion>() {
                new Criterion()
                {
                    Field = "Criteria",
                    Inverse = true,
                    Operator = CriterionOperator.Equals,
                    Value = null
                }};

            var result = Old.Reporting.GetRequests(
                daoFactory, Transaction, entity, criterionList, true) as ValidResponse;

            return Json(result?.Data, JsonRequestBehavior.AllowGet);
        }

        private AbstractCriteria BuildCriteria(string entity, IList<Criterion> criterionList)
        {
            AbstractCriteria criteria = null;
            // The list is folded from the right into a left-leaning And tree. [a, b, c] becomes
            // And(And(a, b), c). An empty or null list gives null criteria.
            if (criterionList != null && criterionList.Count > 0)
            {
                // The last criterion becomes the rightmost leaf. Example with [a, b]: criteria
                // starts as b, the remaining list is [a], and the result is And(a, b).
                criteria = BuildCriterion(entity, criterionList.Last());
                // Take returns a new list, so the caller's list is not shortened. Each recursion
                // level handles one fewer item, so n criteria take n levels.
                criterionList = criterionList.Take(criterionList.Count - 1).ToList();
                if (criterionList.Count > 0)
                {
                    criteria = new Criteria()
                    {
                        Left = BuildCriteria(entity, criterionList),
                        LogicalOperator = CriteriaOperator.And,
                        Right = criteria
                    };
                }
            }
            return criteria;
        }
        
        private Criterion BuildCriterion(string entity, Criterion criterion)
        {
            // Values recognised as dates are rewritten with the invariant culture, so what is
            // stored does not depend on the browser language used to parse them.
            var checkedValue = ReportingUtils.CheckCriterionValue(daoFactory, Transaction, entity, criterion.Field, criterion.Value, GetCulture());
            if (checkedValue != null && checkedValue.IsValid && checkedValue.Value is DateTime)
            {
                criterion.Value = ((DateTime)checkedValue.Value).ToString(CultureInfo.InvariantCulture);
            }
            // The criterion from the posted list is changed in place and returned. Values that are
            // not valid dates keep the text the client sent.
            return criterion;
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public void SaveOrUpdateRequest(SimpleRequest simpleRequest)
        {
            // Copies the posted form into a web-service model, then lets the adapter write it onto
            // the stored entity.
            var request = new RequestModel();
            request.Locked = simpleRequest.Locked;
            request.Viewable = simpleRequest.Viewable;
            request.Id = simpleRequest.Id;

            // The entity string may carry an extension after a slash, for example "Plugin/Name":
            // the part before the slash must parse as RequestEntity or Enum.Parse throws, and the
            // part after it becomes EntityExtension.
            var entityAndExtension = simpleRequest.Entity.Split('/').Select(x => x.Trim()).ToArray();
            // Example: "X / Y" gives entity X and extension "Y" after trimming, and "X" alone
            // gives an empty extension.
            request.Entity = (RequestEntity)Enum.Parse(typeof(RequestEntity), entityAndExtension.Length > 0 ? entityAndExtension[0] : string.Empty);
            request.EntityExtension = entityAndExtension.Length > 1 ? entityAndExtension[1] : string.Empty;
            request.Name = simpleRequest.Name;
            request.Description = simpleRequest.Description;
            request.Projections = simpleRequest.Projections;
            // BuildCriteria gets the raw entity string, extension included, and uses it to check
            // each value.
            request.Criteria = BuildCriteria(simpleRequest.Entity, simpleRequest.Criteria);

            var daoRequest = daoFactory.CreateDaoRequest(Transaction);
            // With an id that does not exist yet, the adapter receives no stored request and
            // builds a new one, so one action both creates and updates.
            var requestDao = daoRequest.Get(request.Id);
            new WebServiceAdapter().LoadRequest(request, ref requestDao);
            daoRequest.SaveOrUpdateRequest(requestDao, true);
        }

        /// <summary>
        /// Form model bound from the request editor's post. Entity may be "Name" or
        /// "Name/Extension", and Criteria is a flat list that SaveOrUpdateRequest joins with And.
        /// </summary>
        public class SimpleRequest
        {
            public bool Viewable { get; set; }
            public bool Locked { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Entity { get; set; }
            public List<Projection> Projections { get; set; }
            public List<Criterion> Criteria { get; set; }
        }

        private RequestPoco CreateRequest(string entity, string name, string layout, string filter, bool limitEnrolled)
        {
            
            // Reports only read data, so the transaction defaults to read-only.
            Transaction.DefaultReadOnly = true;

            // The engine resolves the layout and filter names into one request. When it yields
            // null, the caller receives null and no name or criterion is added.
            var request = Old.Reporting.InitializeRequestFromLayoutAndFilter(daoFactory, Transaction, layout, filter);
            if (request != null)
            {
                // A supplied name replaces the request name. Otherwise the layout/filter name gets
                // the current short date and time appended, so repeated exports get distinct
                // names.
                if (!string.IsNullOrWhiteSpace(name) && name.Length > 0)
                {
                    request.Name = name;
                }
                else
                {
                    // The short date and time use the server's current culture, so the separators
                    // in the generated name follow that culture.
                    var dateAndTime = DateTime.Now.ToShortDateString() + "_" + DateTime.Now.ToShortTimeString();
                    request.Name = string.Format("{0}-{1}", request.Name, dateAndTime);
                }

                // When limit is set, only agents whose Agent.EnrollementState equals "1" are
                // exported.
                if (limitEnrolled)
                {
                    // The criterion is added after the layout and filter have been combined, and
                    // carries its value as the string "1".
                    RequestUtils.AddCriterion(request, new CriterionPoco()
                    {
                        Field = "Agent.EnrollementState",
                        Value = "1",
                        Operator = (int)CriterionOperator.Equals
                    });
                }
            }

            return request;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult GetExportFileName(string entity, string name, string layout, string filter, string format, bool limit = false)
        {
            // Two-step download: this call builds the file and returns its key, and GetFile
            // returns the file stored under that key.
            ActionResult actionResult = null;
            Transaction.DefaultReadOnly = true;

            // The names are HTML-decoded, so a value sent as "A &amp; B" is looked up as "A & B".
            name = HttpUtility.HtmlDecode(name);
            layout = HttpUtility.HtmlDecode(layout);
            filter = HttpUtility.HtmlDecode(filter);


            var request = CreateRequest(entity, name, layout, filter, limit);
            try
            {
                var type = ExportUtils.GetExportType(format);
                // The request runs with the last two arguments null, unlike GetData, which passes
                // a row limit.
                var result = Old.Reporting.GetDatas(
                    request, Transaction, null, null);

                // The engine returns either a ValidResponse wrapper or a bare payload; the payload
                // is unwrapped before checking for an error list.
                object payload = result as ValidResponse != null ? (result as ValidResponse).Data : result;
                // An error list is sent back as JSON instead of building a file.
                if (!(payload is ListErrorResponse))
                {                    
                    var exportedData = ExportUtils.Export(payload, type);

                    var dateAndTime = DateTime.Now.ToShortDateString() + "_" + DateTime.Now.ToShortTimeString();
                    // Spaces are removed from the request name, and the short date and time are
                    // appended. The result is both the key used by GetFile and the download name,
                    // so two exports with the same name in the same minute overwrite each other's
                    // entry.
                    string exportName = request.Name.Replace(" ", "") + "-" + dateAndTime + "." + format.ToLower();
                    // Example: a request named "My Devices" exported as CSV gets the key
                    // "MyDevices-" followed by the short date, an underscore, the short time and
                    // ".csv".
                    FileStreamResult link = GenerateFile(exportedData, exportName);

                    // The ready-exports map is static, so it is shared by every request and user
                    // of the application and lives until the application restarts or the file is
                    // fetched.
                    lock (ReadyExportsLock)
                    {
                        // The map is created on first use inside the lock, so two first exports at
                        // the same moment cannot each create their own map.
                        if (ReadyExports == null)
                        {
                            ReadyExports = new Dictionary<string, FileStreamResult>();
                        }

                        // An export with the same name replaces the earlier one that was not yet
                        // downloaded.
                        if (ReadyExports.ContainsKey(exportName))
                        {
                            ReadyExports.Remove(exportName);
                        }
                        ReadyExports.Add(exportName, link);
                    }

                    // Only the key is returned; the client fetches the file itself through
                    // GetFile.
                    actionResult = new JsonResult()
                    {
                        Data = exportName,
                        JsonRequestBehavior = JsonRequestBehavior.AllowGet
                    };
                }
                else
                {
                    actionResult = new JsonResult()
                    {
                        Data = payload,
                        JsonRequestBehavior = JsonRequestBehavior.AllowGet
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception while resolving the format, querying or exporting becomes an
                // ErrorResponse that carries only the exception message, and nothing is added to
                // ReadyExports.
                actionResult = new JsonResult()
                {
                    Data = new ErrorResponse() { Message = ex.Message },
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };
            }

            return actionResult;
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult GetFile(string name)
        {            
            ActionResult actionResult = null;
            // Each prepared export can be downloaded only once: it is removed as soon as it is
            // handed out. An unknown or already fetched name returns null.
            lock (ReadyExportsLock)
            {
                if (ReadyExports != null && ReadyExports.ContainsKey(name))
                {
                    actionResult = ReadyExports[name];
                    ReadyExports.Remove(name);
                }
            }            
            // A null result from an MVC action is written as an empty response.
            return actionResult;
        }

        /// <summary>
        /// One grid page of saved requests (layouts or filters): the request runs with a row limit
        /// and the answer carries the page, the page count and the row count the query reported.
        /// An error answer of the engine is sent back as it is.
        /// </summary>
        private JsonResult GetData(RequestPoco request, int page, int rows)
        {
            // Example: page 3 with 20 rows starts at row 40 and takes 20. The engine receives the
            // limit object, and its CountRows is read back after the call as the total match
            // count.
            var limit = new RequestLimit { StartResult = rows * (page - 1), NumberResults = rows };
            var result = Old.Reporting.GetDatas(request, Transaction, limit);
            if (!(result is ValidResponse))
            {
                return Json(result, JsonRequestBehavior.AllowGet);
            }

            // The page count rounds up: 41 matches at 20 per page gives (41 + 19) / 20 = 3 in
            // integer division. A page size of zero or less gives 0 instead of dividing.
            var gridModel = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = limit.CountRows.ToString(CultureInfo.InvariantCulture),
                total = rows > 0 ? (limit.CountRows + rows - 1) / rows : 0,
                rows = (System.Collections.IEnumerable)((ValidResponse)result).Data
            };
            return Json(gridModel, JsonRequestBehavior.AllowGet);
        }

        private FileStreamResult GenerateFile(RequestPoco request, string format)
        {
            // Builds the whole file in one call and returns it directly, without storing it in
            // ReadyExports. QuickExport uses this path.
            var type = ExportUtils.GetExportType(format);

            var result = Old.Reporting.GetDatas(
                request, Transaction, null, null);

            // Unlike GetExportFileName, this path does not send an engine error payload back
            // separately; whatever the engine returns is passed to the exporter.
            var exportedData = ExportUtils.Export((result is ValidResponse) ? (result as ValidResponse).Data : result, type);

            var dateAndTime = DateTime.Now.ToShortDateString() + "_" + DateTime.Now.ToShortTimeString();
            // The download name follows the same pattern as in GetExportFileName: the name without
            // spaces, a dash, the short date and time, and the lower-cased format as extension.
            return GenerateFile(exportedData, request.Name.Replace(" ", "") + "-" + dateAndTime + "." + format.ToLower());
        }

        private FileStreamResult GenerateFile(object rawData, string exportName)
        {
            // Text exports are encoded as UTF-8. Byte-array exports are used as they are.
            byte[] bytes = rawData is string ? Encoding.UTF8.GetBytes(rawData as string) : rawData as byte[];
            // With FileDownloadName set, MVC sends the file as an attachment under that name.
            // FileStreamResult disposes the memory stream once the response is written.
            var result = new FileStreamResult(new MemoryStream(bytes), "application/octet-stream") { FileDownloadName = exportName };

            return result;
        }


        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult QuickExport(int groupid, string layout, string filter, string format, 
            string sidx , string sord, object filters , object propvalues)
        {
            ActionResult actionResult = null;
            Transaction.DefaultReadOnly = true;

            // With no layout given, the export falls back to the layout named "Devices List".
            layout = string.IsNullOrEmpty(layout) ? "Devices List" : layout;

            RequestPoco request = Old.Reporting.InitializeRequestFromLayoutAndFilter(daoFactory, Transaction, layout, filter);

            if (request != null)
            {
                // The quick export is limited to enrolled agents and excludes the agent whose
                // identifier is all f digits. Both criteria are added before PopulateRequest
                // applies the grid's own sort, filters and group.
                RequestUtils.AddCriterion(request, new CriterionPoco()
                {
                    Field = "Agent.EnrollementState",
                    Operator = (int)CriterionOperator.Equals,
                    Value = "1"
                });

                RequestUtils.AddCriterion(request, new CriterionPoco()
                {
                    Field = "Agent.AgentIdentifier",
                    Operator = ((int)CriterionOperator.Equals),
                    Value = "ffffffff-ffff-ffff-ffff-ffffffffffff",
                    Inverse = true
                });

                // PopulateRequest gets the grid's sort column and order, its search filters, the
                // group id and the query settings, after the two fixed criteria are in place.
                Old.Reporting.PopulateRequest(daoFactory, Transaction, request, sidx, sord, filters, groupid, propvalues);

                actionResult = GenerateFile(request, format);
            }

            // An unknown layout or filter leaves request null, so the action returns null and MVC
            // writes an empty response.
            return actionResult;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public void DeleteRequest(int id)
        {
            // Looks the request up by id and passes the entity to the DAO for deletion in this
            // request's transaction.
            var daoRequest = daoFactory.CreateDaoRequest(Transaction);

            var request = daoRequest.Get(id);

            daoRequest.DeleteRequest(request);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult GetProperties(string entity, string fullProperty)
        {
            List<string> properties = new List<string>();
            // The entity name must parse as RequestEntity or Enum.Parse throws. EntityUtils maps
            // the parsed value to its model type, which is where the walk starts.
            var currentType = EntityUtils.GetType((RequestEntity)Enum.Parse(typeof(RequestEntity), entity));

            if (fullProperty != null)
            {
                var propertiesSplit = fullProperty.Split('.');
                // Walks a dotted path such as "Agent.Group" one property at a time. Segments that
                // do not resolve are skipped, and collection types are replaced by their first
                // generic argument.
                for (int index = 0; index < propertiesSplit.Length; index++)
                {
                    PropertyInfo property = currentType.GetProperty(propertiesSplit[index]);
                    if (property != null)
                    {
                        currentType = property.PropertyType;
                    }

                    if (currentType.IsGenericType)
                    {
                        // Any generic type is unwrapped, not only collections: a Nullable<int>
                        // property becomes int. Example: a path ending in a List<Group> property
                        // continues with Group, so the listing shows Group's properties.
                        currentType = currentType.GetGenericArguments()[0];
                    }
                }
            }

            // Property names are listed only for types derived from Entity; scalar end types give
            // an empty list.
            if (currentType.IsSubclassOf(typeof(Entity)))
            {
                // All public properties of the resolved type are listed by name, inherited ones
                // included.
                properties.AddRange(currentType.GetProperties().Select(property => property.Name));
            }

            return Json(properties, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult RequestExists(string name)
        {
            var daoRequest = daoFactory.CreateDaoRequest(Transaction);
            // Answers true or false as JSON for a lookup of a request by name.
            return Json(daoRequest.Get(name) != null, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public ActionResult GetDocumentation(string entity)
        {
            // The engine resolves the entity name to a type. An unknown entity leaves doc null,
            // which is sent as JSON null.
            Type type = Old.Reporting.GetEntityType(daoFactory, Transaction, entity);

            object doc = null;
            if (type != null)
            {
                doc = ReportingDocumentation.GetDocumentation(type);
            }

            return Json(doc, JsonRequestBehavior.AllowGet);
        }
       
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "reporting_right")]
        public ActionResult InventoryMulti()
        {
            // The grid definition is built on the server and rendered with the view. Its rows are
            // requested from GetApplicationsTable, the URL set in the grid options.
            var grid = new Grid();
            this.BuilMultiInventoryApplicationTable(grid);
            return this.PartialView(grid);
        }

        [HttpGet]
        [Authorize(Roles = "reporting_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult GetApplicationsTable(int page, int rows, string sidx, string sord, string filters)
        {
            Transaction.DefaultReadOnly = true;

            // When the grid sends no filter, the listing defaults to hiding applications whose
            // publisher is "Microsoft Store". Any filter sent by the client replaces this default
            // entirely.
            if (filters == null)
            {
                filters = "{\"groupOp\":\"AND\",\"rules\":[{\"field\":\"Publisher\",\"op\":\"ne\",\"data\":\"Microsoft Store\"}]}";
            }

            // The filter string follows the jqGrid search format of groupOp and rules, as in the
            // default above, and becomes one group of grid filters.
            var searchGridFilters = GetGridFilters(filters);
            // Offset and Size form the page window: page 2 with 25 rows skips 25 rows and takes
            // 25.
            GridParameters gridParameters = new GridParameters()
            {
                Offset = rows * (page - 1),
                Size = rows,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new GridFilters[] { searchGridFilters },
            };

            var daoGroup = this.daoFactory.Create<DaoGroupManual>(this.Transaction);
            var inventoryDao = this.daoFactory.Create<DaoInventoryMulti>(this.Transaction);
            var rootGroup = daoGroup.GetRootGroup();
            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            // Same scope rule as the quick reports: a device wins over a group, and the root group
            // means no group filter.
            if (this.DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = this.DataSession.BreadcrumbAgent.Value;
            }
            else if (this.DataSession.BreadcrumbGroup != null)
            {
                if (rootGroup?.Id != this.DataSession.BreadcrumbGroup)
                {                
                    groupId = this.DataSession.BreadcrumbGroup.Value;
                }
            }
            // The logged-in user is passed to the DAO along with the scope, and totalRecords
            // receives the full match count used by the pager below.
            var results = inventoryDao.GetAllApplications(this.LoggedUser, gridParameters, out int totalRecords, groupId, agentIdentifier, this.ExcludeAndroidAgents);

            int total;
            // Checked before the division below; rows comes straight from the query string and may
            // be zero or negative.
            if (rows <= 0)
            {
                total = 0;
            }
            else if (totalRecords == 0)
            {
                // With no records the grid still reports one page, so the pager shows page 1 of 1
                // rather than 1 of 0.
                total = 1;
            }
            else
            {
                // Page count rounds up, e.g. 51 records at 25 rows per page gives ceil(2.04) = 3
                // pages. A non-positive page size yields 0 pages so the division never runs with a
                // zero divisor.
                total = (int)Math.Ceiling((float)totalRecords / rows);
            }

            // page and records are sent as invariant-culture strings in the JSON grid shape, and
            // total is the page count.
            var jsonData = new JsonGrid() { page = page.ToString(CultureInfo.InvariantCulture), records = totalRecords.ToString(CultureInfo.InvariantCulture), total = total, rows = results };
            return this.Json(jsonData, JsonRequestBehavior.AllowGet);
        }


        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public ActionResult GetDevicesFromRow(int appId)
        {
            // Returns the device ids for one application row, within the current breadcrumb scope,
            // with the logged-in user passed to the DAO.
            Transaction.DefaultReadOnly = true;

            var daoGroup = this.daoFactory.Create<DaoGroupManual>(this.Transaction);
            var inventoryDao = this.daoFactory.Create<DaoInventoryMulti>(this.Transaction);
            var rootGroup = daoGroup.GetRootGroup();
            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            if (this.DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = this.DataSession.BreadcrumbAgent.Value;
            }
            else if (this.DataSession.BreadcrumbGroup != null)
            {
                if (rootGroup?.Id != this.DataSession.BreadcrumbGroup)
                {
                    groupId = this.DataSession.BreadcrumbGroup.Value;
                }
            }

            var result = inventoryDao.GetDevicesIdForInstalledApplication(appId, this.LoggedUser, groupId, agentIdentifier, this.ExcludeAndroidAgents);

            return this.Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public ActionResult GetDevicesDetailsFromRow(int appId)
        {
            Transaction.DefaultReadOnly = true;

            var daoGroup = this.daoFactory.Create<DaoGroupManual>(this.Transaction);

            var inventoryDao = this.daoFactory.Create<DaoInventoryMulti>(this.Transaction);
            var rootGroup = daoGroup.GetRootGroup();
            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            if (this.DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = this.DataSession.BreadcrumbAgent.Value;
            }
            else if (this.DataSession.BreadcrumbGroup != null)
            {
                if (rootGroup?.Id != this.DataSession.BreadcrumbGroup)
                {                    
                    groupId = this.DataSession.BreadcrumbGroup.Value;
                }
            }

            var ids = inventoryDao.GetDevicesIdForInstalledApplication(appId, this.LoggedUser, groupId, agentIdentifier, this.ExcludeAndroidAgents);

            // The ids are resolved to agents in one GetAll call and projected to id, host name,
            // identifier, IP and a readable group path. An agent with no group gets an empty path.
            var result = this.daoFactory.Create<DaoAgent>(this.Transaction).GetAll(ids)
                .Select(x => new {Id = x.Id, Hostname = x.MachineName, idkey = x.AgentIdentifier, IP = x.IpAddress, Hierarchy = FormatGroupHierarchy(x.Group?.Hierarchy)}).ToList();

            return this.Json(result, JsonRequestBehavior.AllowGet);

        }

        private string FormatGroupHierarchy(IEnumerable<int> hierarchy)
        {
            // Group ids are resolved to names joined with " > ". Groups that can no longer be
            // resolved are left out rather than shown blank.
            if (hierarchy == null || !hierarchy.Any())
            {
                return string.Empty;
            }

            // Example: hierarchy [1, 4, 9] naming A, B and C gives "A > B > C"; if group 4 no
            // longer exists, the result is "A > C". Each id costs one group lookup.
            var daoGroup = daoFactory.Create<DaoGroupManual>(Transaction);
            var list = hierarchy.Select(id => daoGroup.Get(id)?.Name)
                .Where(name => !string.IsNullOrEmpty(name)).ToList();
            return string.Join(" > ", list);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult ApplicationsQuickExport(string format, string sidx, string sord, string filters)
        {
            Transaction.DefaultReadOnly = true;

            var searchGridFilters = GetGridFilters(filters);
            // Offset and Size are left null, where the grid action sets a page window, so no page
            // slicing is requested.
            GridParameters gridParameters = new GridParameters()
            {
                Offset = null,
                Size = null,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new GridFilters[] { searchGridFilters },
            };

            var daoGroup = this.daoFactory.Create<DaoGroupManual>(this.Transaction);
            var inventoryDao = this.daoFactory.Create<DaoInventoryMulti>(this.Transaction);
            var rootGroup = daoGroup.GetRootGroup();
            const string fileName = "Applications";
            Guid agentIdentifier = Guid.Empty;
            int? groupId = null;

            if (this.DataSession.BreadcrumbAgent != null)
            {
                agentIdentifier = this.DataSession.BreadcrumbAgent.Value;
            }
            else if (this.DataSession.BreadcrumbGroup != null)
            {
                if (rootGroup?.Id != this.DataSession.BreadcrumbGroup)
                {
                    groupId = this.DataSession.BreadcrumbGroup.Value;
                }
            }

            // The total count is not needed for a file and is discarded.
            var applications = inventoryDao.GetAllApplications(this.LoggedUser, gridParameters, out int _, groupId, agentIdentifier, this.ExcludeAndroidAgents);

            // Six values per row, in the order of the six headers below, with the device count
            // last.
            var rows = (from app in applications
                        select new object[]
                        {
                            app.Publisher, 
                            app.Name, 
                            app.Version,
                            app.WingetAvailableVersion,
                            app.WingetAvailableUpdate,
                            app.Count
                        }).ToList<Object>();

            // Unlike the quick reports, each header here is paired with the name of its source
            // property.
            List<QueryProperty> columns = new List<QueryProperty>()
            {
                new QueryProperty(Localization.Instance["QuickExports_Applications_Publisher"], "Publisher"),
                new QueryProperty(Localization.Instance["QuickExports_Applications_Name"], "Name"),
                new QueryProperty(Localization.Instance["QuickExports_Applications_Version"], "Version"),
                new QueryProperty(Localization.Instance["QuickExports_Applications_AvailableVersion"], "AvailableVersion"),
                new QueryProperty(Localization.Instance["QuickExports_Applications_AvailableUpdate"], "AvailableUpdate"),
                new QueryProperty(Localization.Instance["QuickExports_Applications_DevicesCount"], "Count")
            };

            // The format comes from the caller, and FinalizeExport gets a fifth argument, false,
            // that the quick reports do not pass.
            return FinalizeExport(rows, columns, format, fileName, false);
        }

        private void BuilMultiInventoryApplicationTable(Grid grid)
        {
            grid.Accessor = "#ApplicationInstalledList";
            grid.AltCssClass = "AltRowClassManager";
            grid.Options = new GridOptions();
            grid.Options.Type = JQGridDataType.Json;
            grid.Options.Loadonce = false;
            grid.Options.Sortable = false;
            grid.Options.Autowidth = false;
            // Grid rows load as JSON over GET from GetApplicationsTable one page at a time, since
            // Loadonce is off.
            grid.Options.Url = "/Reporting/GetApplicationsTable";
            // The grid shows 25 rows by default and offers 25, 50 and 75. The choice reaches
            // GetApplicationsTable as its rows argument.
            grid.Options.RowNum = 25;
            grid.RowList = new int[] { 25, 50, 75 };
            grid.Options.MultiSelect = false;
            grid.Options.ViewRecords = true;
            grid.Options.Mtype = JQGridMType.GET;
            grid.Options.SortName = "Name";
            grid.Options.SortOrder = JQGridSortOrder.Asc;

            // Header names pair with the AddColumn calls below by position, so Id, Publisher,
            // Name, Version and the device count come first in both lists.
            grid.JsonColumnNames.Add(Localization.Instance["Common_Id"]);
            grid.JsonColumnNames.Add(Localization.Instance["Inventory_SystemInformation_Publisher"]);
            grid.JsonColumnNames.Add(Localization.Instance["Inventory_SystemInformation_Name"]);
            grid.JsonColumnNames.Add(Localization.Instance["Inventory_SystemInformation_Version"]);
            grid.JsonColumnNames.Add(Localization.Instance["Monitoring_SortByNbMachine"]);
            // The winget columns are added only on SaaS servers, and the column names here must
            // stay in step with the AddColumn calls below.
            if (ConfigurationManager.IsSaasServer())
            {
                grid.JsonColumnNames.Add("winget identifier"); // Invisible column, for comparison only
                grid.JsonColumnNames.Add("winget version"); // Invisible column, for comparison only
                grid.JsonColumnNames.Add(Localization.Instance["Reporting_InstallApps_Update_Column"]);
            }

            // Id has the same true third argument as the two winget columns marked invisible
            // above.
            grid.AddColumn("Id", "Id", true, GridAlign.Left, true, GridSortType.Default, null, "250", true);
            grid.AddColumn("Publisher", "Publisher", false, GridAlign.Left, true, GridSortType.Default, null, "175", true);
            grid.AddColumn("Name", "Name", false, GridAlign.Right, true, GridSortType.Default, null, "275", true);
            grid.AddColumn("Version", "Version", false, GridAlign.Right, true, GridSortType.Default, null, "215", true);
            // The device count is rendered as a link; GetDevicesFromRow and
            // GetDevicesDetailsFromRow serve the click using the same breadcrumb scope.
            grid.AddColumn("Count", "Count", false, GridAlign.Right, true, GridSortType.Default, GridFormatter.hyperlink, "175");
            if (ConfigurationManager.IsSaasServer())
            {
                grid.AddColumn("WingetAvailablePackageName", "WingetAvailablePackageName", true, GridAlign.Right, true, GridSortType.Default, null, "200");
                grid.AddColumn("WingetAvailableVersion", "WingetAvailableVersion", true, GridAlign.Right, true, GridSortType.Default, null, "400");
                grid.AddColumn("WingetAvailableUpdate", "WingetAvailableUpdate", false, GridAlign.Right, false, GridSortType.Default, null, "350", true);
            }
            
            // The pager shows the filter toolbar, while its add, delete, edit, refresh and search
            // buttons are turned off.
            grid.Options.GridPager = new GridPager()
            {
                Accessor = "#Applications_Pager",
                HasFilterToolBar = true,
                Attributes = new GridPagerAttributes() { add = false, del = false, edit = false, refresh = false, search = false },
            };
        }
    }
}

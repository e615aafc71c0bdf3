/*
 * Custom-field actions of the library controller: they build the grid setup for the custom-field
 * page, serve filter lists and per-group values, and create, update or delete custom-field values
 * on manual groups and agents. Group and agent value actions check group or agent access and the
 * custom-field grant before reading or writing data, and register the async engine refreshes on
 * the transaction's commit event. Deleting a whole custom field flags it as removed in a separate
 * intercepted context, then clears its agent values on a background task. Attached files are
 * detached from agent values and removed when no agent value still refers to them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Mvc;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using Miletia.BaseConfiguration;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Models.CustomFields;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Grid;
using Miletia.Manager.Common.Modals.RemoveItemModal;
using Miletia.Manager.Common.Modals.RemoveItemModal.Conformity;
using Miletia.Manager.Common.Modals.RemoveItemModal.CustomFields;
using Miletia.Manager.Common.Modals.RemoveItemModal.Scenario;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Wizard;
using Miletia.Manager.Conformity;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.Web.Manager.Controllers.ControllerUtils;
using Miletia.Web.Manager.Models;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController  : WebController
    {
        
        /// <summary>
        /// Fills in the caller's grid so the client loads JSON rows from GetCustomFields with GET,
        /// sorted by name ascending. Loadonce false means sorting and paging go back to the server.
        /// Up to 1000 rows come per page.
        /// </summary>
        private void BuildCustomFieldTable(Grid grid)
        {
            grid.Accessor = "#customFieldsList";
            grid.AltCssClass = "AltRowClassManager";
            grid.Options = new GridOptions { Type = JQGridDataType.JSON, Loadonce = false, Sortable = true, Autowidth = false };
            grid.Options.Url = "/Library/GetCustomFields";
            grid.Options.RowNum = 1000;
            grid.Options.MultiSelect = false;
            grid.Options.ViewRecords = true;
            grid.Options.Mtype = JQGridMType.GET;
            grid.Options.SortName = "CustomFieldName";
            grid.Options.SortOrder = JQGridSortOrder.ASC;

            // Header names and the AddColumn calls below are matched by position, six each. A new
            // column needs a header inserted at the same index, or labels shift onto the wrong
            // columns.
            grid.JsonColumnNames.Add(Localization.Instance["Common_Id"]);
            grid.JsonColumnNames.Add(Localization.Instance["Custom_Field_Column_Name"]);
            grid.JsonColumnNames.Add(Localization.Instance["Description_Column_Name"]);
            grid.JsonColumnNames.Add(Localization.Instance["Custom_Field_Column_Type"]);
            grid.JsonColumnNames.Add(""); // handle privilege as hidden
            grid.JsonColumnNames.Add(Localization.Instance["TaskTemplatesLibrary_DateCreationSorterLabel"]);
            

            grid.AddColumn("Id", "Id", true, GridAlign.LEFT, true, GridSortType.STRING, null, "250", true);
            grid.AddColumn("CustomFieldName", "CustomFieldName", false, GridAlign.RIGHT, true, GridSortType.STRING, null, "300", true);
            grid.AddColumn("Description", "Description", false, GridAlign.RIGHT, true, GridSortType.STRING, null, "600", true);
            // The type column goes through the custom-field-type formatter and the date column
            // through the year-month-day formatter. Raw values from the server are turned into
            // display text on the client.
            grid.AddColumn("CustomFieldType", "CustomFieldType", false, GridAlign.RIGHT, true, GridSortType.STRING, GridFormatter.CUSTOMFIELDTYPE, "205", true);
            grid.AddColumn("Privileges", "Privileges", true, GridAlign.LEFT, true, GridSortType.STRING, null, "250", true);
            grid.AddColumn("CreateDate", "CreateDate", false, GridAlign.LEFT, true, GridSortType.STRING, GridFormatter.YMD_DATE, "150", true);

            // The filter toolbar defaults to the jqGrid "cn" (contains) operator. Of the navigator
            // buttons, only refresh is on, so rows cannot be added, edited or deleted from the
            // pager.
            grid.Options.GridPager = new GridPager
            {
                Accessor = "#gridpagercustomField",
                HasFilterToolBar = true,
                ToolBarDefaultSearch = "cn",
                Attributes = new GridPagerAttributes
                {
                    add = false,
                    del = false,
                    edit = false,
                    refresh = true,
                    search = false
                }
            };
            
        }
        
        /// <summary>
        /// Builds the toast model straight from the four query parameters, with no data access.
        /// Null or missing parameters pass through as null.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult NotificationToast(string id, string description, string title, string message)
        {
            var model = new NotificationToastModel{Description = description, Id = id, Message = message, Title = title};
            return PartialView("FormPartialView/NotificationToast", model);
        }
        
        /// <summary>
        /// Builds the field grid and the agent grid, then loads the filter list with selected value
        /// 0. All three go to the partial view as one anonymous model object.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult CustomFields()
        {
            object result = null;

            Grid customFieldGrid = new Grid();
            Grid customFieldAgentGrid = new Grid();

            BuildCustomFieldTable(customFieldGrid);
            BuildAgentCustomFieldTable(customFieldAgentGrid);

            // The context is built on the controller's own transaction, so the filter lookup runs
            // in the request's unit of work.
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                IList<SelectListWizardItem> customFieldsToDisplay = CustomFieldsControllerUtils.GetCustomFieldsFilter(daoContext,
                  this.LoggedUser, 0);


                result = new { customFieldGrid = customFieldGrid, customFieldAgentGrid = customFieldAgentGrid, customFieldsFilter = customFieldsToDisplay };
            }
            return PartialView(result);
        }

        /// <summary>
        /// Returns the same filter list the page builds on first load. The caller picks the
        /// selected entry, and the default of 0 matches the initial page.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetCustomFieldsFilter(int selectedValue = 0)
        {
            IList<SelectListWizardItem> customFieldsToDisplay = null;
            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                customFieldsToDisplay = CustomFieldsControllerUtils.GetCustomFieldsFilter(daoContext,
                    this.LoggedUser, selectedValue);
            }
            return Json(customFieldsToDisplay, JsonRequestBehavior.AllowGet);
        }
        
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetCustomFieldsForGroup(int groupId)
        {
            // This action only reads, so the shared transaction is marked read-only.
            this.Transaction.IsReadOnly = true;

            GroupManual group = this.daoFactory.CreateDaoGroupManual(this.Transaction).Get(groupId);
            // Both the missing-group and the out-of-scope checks throw before any custom-field
            // query. No field data is read for a group the user cannot access.
            if (group == null)
            {
                throw new LocalizedException("CustomFields_NotAssignedError");
            }
            if (!ManagerCommon.CanAccessToGroup(this.LoggedUser, group))
            {
                throw new LocalizedException("Form_Grantable_out_of_scope");
            }

            var customFields = this.daoFactory.Create<DaoCustomField>(Transaction).GetCustomFieldsForGroup(group);
            return Json(customFields, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Inserts or updates the one value row for a (custom field, group) pair. It checks the
        /// group, group access, the field and the field grant, in that order, before writing.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [ValidateAntiForgeryToken]
        public void SetCustomFieldForGroup(int groupId, int customFieldId, string customFieldValue)
        {
            // The request transaction is switched to writable, since this action saves or updates
            // a row in it.
            this.Transaction.IsReadOnly = false;

            GroupManual group = this.daoFactory.CreateDaoGroupManual(this.Transaction).Get(groupId);
            if (group == null)
            {
                throw new LocalizedException("CustomFields_NotAssignedError");
            }
            if (!ManagerCommon.CanAccessToGroup(this.LoggedUser, group))
            {
                throw new LocalizedException("Form_Grantable_out_of_scope");
            }

            DaoCustomField daoCustomField = this.daoFactory.Create<DaoCustomField>(Transaction);

            CustomFieldPoco customField = daoCustomField.Get(customFieldId);

            if (customField == null)
            {
                // An unknown custom field id gives a not-found exception, while a missing group
                // above gives a localized message.
                throw new ObjectNotFoundException(customFieldId, typeof(CustomFieldPoco));
            }

            if (!ScopeUtils.IsGrantedToCustomField(this.LoggedUser, customField))
            {
                throw new LocalizedException("Form_Grantable_out_of_scope");
            }

            CustomFieldGroupPoco customFieldGroup = daoCustomField.Get(customField, group);
            // An empty or whitespace-only value is stored as null. For example, "  " becomes null,
            // so clearing a value keeps the row with no value instead of deleting it.
            string value = string.IsNullOrWhiteSpace(customFieldValue) ? null : customFieldValue;
            // An existing row for the pair is reused. This keeps a single row per field and group
            // instead of adding a duplicate.
            if (customFieldGroup == null)
            {
                customFieldGroup = new CustomFieldGroupPoco
                {
                    CustomField = customField,
                    Group = group,
                    Value = value 
                };
                DaoUtils.Save(this.Transaction, customFieldGroup);
            }
            else
            {
                customFieldGroup.Value = value;
                DaoUtils.Update(this.Transaction, customFieldGroup);
            }

            // The refreshes wait until commit, so the async engine never reloads before the change
            // is saved. If the transaction does not commit, the handler does not run.
            this.Transaction.TransactionCommitted += () =>
            {
                this._asyncEngine.RefreshCustomFieldList();
                this._asyncEngine.RefreshDevicesList();
            };
            
        }

        /// <summary>
        /// Returns the data for the custom-field edit dialog. The name and the numeric type travel
        /// under the keys PluginName and Version, and obj.message holds the ids of the granted
        /// groups.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetCustomFieldInfos(int id)
        {
            object result = null;

            // A zero or negative id returns a placeholder whose message is the literal string
            // "[]". No database access happens in that case.
            if (id <= 0)
            {
                result = new { Id = id, obj = new { status = true, message = "[]" } };
            }
            else
            {
                using (IDaoContext daoContext = DaoContext.Create(daoFactory, Transaction))
                {
                    DaoCustomField dao = daoContext.Create<DaoCustomField>();

                    // The scope check runs before the field is loaded. A field outside the user's
                    // scope raises an exception and nothing about it is returned.
                    if (!ScopeUtils.IsCustomFieldInScope(id, LoggedUser, dao))
                    {
                        throw new LocalizedException("Form_Grantable_out_of_scope");
                    }

                    CustomFieldPoco customFieldPoco = dao.Get(id);

                    var scopeGroups = new
                    {
                        status = true,
                        message = customFieldPoco.GroupsGranted.Select(x => x.Id).ToArray()
                    };

                    // The enum type is cast to int, so the client gets the numeric value, not the
                    // enum name.
                    result = new { Id = id, PluginName = customFieldPoco.CustomFieldName, Version = (int)customFieldPoco.CustomFieldType, Description = customFieldPoco.Description, obj = scopeGroups };
                }
            }

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Removes the value row linking a custom field to a group. It checks the group, group
        /// access, the field, the field grant and the link itself, each with its own exception.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void DeleteCustomFieldForGroup(int customFieldId, int groupId)
        {
            GroupManual group = this.daoFactory.CreateDaoGroupManual(this.Transaction).Get(groupId);
            if (group == null)
            {
                throw new ObjectNotFoundException(groupId, typeof(GroupManual));
            }
            if (!ManagerCommon.CanAccessToGroup(this.LoggedUser, group))
            {
                throw new LocalizedException("Form_Grantable_out_of_scope");
            }

            DaoCustomField dao = this.daoFactory.CreateDaoCustomField(this.Transaction);

            CustomFieldPoco customField = dao.Get(customFieldId);

            if (customField == null)
            {
                throw new ObjectNotFoundException(customFieldId, typeof(CustomFieldPoco));
            }

            if (!ScopeUtils.IsGrantedToCustomField(this.LoggedUser, customField))
            {
                throw new LocalizedException("Form_Grantable_out_of_scope");
            }
            
            CustomFieldGroupPoco customFieldGroup = dao.Get(customField, group);

            // A missing link is reported with the custom field id and the link type, not the group
            // id.
            if (customFieldGroup == null)
            {
                throw new ObjectNotFoundException(customFieldId, typeof(CustomFieldGroupPoco));
            }

            // A file on the group value is removed whenever one is present. Unlike the agent
            // paths, no other references to the file are counted first.
            CustomFieldFilePoco file = customFieldGroup.File;
            if (file != null)
            {
                this.RemoveCustomFieldFile(file, null);
            }

            DaoUtils.Delete(this.Transaction, customFieldGroup);
            
            // As in SetCustomFieldForGroup, the caches are refreshed only after the deletion
            // commits.
            this.Transaction.TransactionCommitted += () =>
            {
                this._asyncEngine.RefreshCustomFieldList();
                this._asyncEngine.RefreshDevicesList();
            };
        }

        /// <summary>
        /// Soft-deletes a custom field by setting Removed, and returns whether it did. It uses its
        /// own intercepted context instead of the request transaction.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult DeleteCustomField(int id)
        {
            var customFieldRemoved = false;

            using (var daoContext = DaoContext.CreateWithInterceptor(false))
            {
                // The query-builder interceptor is added before any change. The Removed update
                // flushed below then passes through it.
                QueryBuilderInterceptorAction interceptor = new QueryBuilderInterceptorAction(
                    "DeleteCustomField",
                    QueryBuilderCustomField.CustomFieldColumns,
                    this._asyncEngine);
                daoContext.Transaction.Interceptor.AddInterceptorAction(interceptor);
                
                DaoCustomField customFieldDao = daoContext.Create<DaoCustomField>();

                if (!ScopeUtils.IsCustomFieldInScope(id, LoggedUser, customFieldDao))
                {
                    throw new LocalizedException("Form_Grantable_out_of_scope");
                }

                // Load works within the context's own session. The change is written by the
                // explicit Flush below, before the context is disposed.
                CustomFieldPoco customFieldDeleted = daoContext.Transaction.Session.Load<CustomFieldPoco>(id);
                if (customFieldDeleted != null)
                {
                    customFieldDeleted.Removed = true;
                    customFieldRemoved = true;
                }

                daoContext.Transaction.Session.Flush();
            }

            if (customFieldRemoved)
            {
                // Agent values are cleared on a thread-pool task that is not awaited. The JSON
                // reply can go out before cleanup ends, and that method opens its own context. The
                // field-list refresh here runs at once, not on a commit event.
                Task.Run(() => { this.DeleteAllAgentsCustomFieldForCustomField(id); });
            	this._asyncEngine.RefreshCustomFieldList();
            }

            // The reply is allowed only for the POST that made the deletion.
            return Json(customFieldRemoved, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Collects scenario, conformity and monitoring items that reference the field. A
        /// dependency dialog is rendered only when any are found, and otherwise the result is null,
        /// which MVC sends as an empty response.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult CheckCustomFieldUsage(int customFieldId)
        {
            var customFieldRemoveDependences = new CustomFieldRemoveDependencesModel();

            using (var daoContext = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                daoContext.ReadOnly = true;
                var customFieldDao = daoContext.Create<DaoCustomField>();
                // The field's name is read first, because each dependency check is given it
                // together with the id.
                customFieldRemoveDependences.Name = customFieldDao.Get(customFieldId).CustomFieldName;
                customFieldRemoveDependences.Id = customFieldId;
                
                // The three dependency checks are appended into one list, in scenario, conformity,
                // monitoring order. The dialog shows them in that order.
                foreach (var scenarioDetails in ControllerRemoveReferencesUtils.CheckCustomFieldsInScenario(customFieldId, customFieldRemoveDependences.Name, LoggedUser, daoContext))
                {
                    customFieldRemoveDependences.BlockingElementsGroup.Add(scenarioDetails);
                }
                foreach (var conformityDetails in ControllerRemoveReferencesUtils.CheckCustomFieldsInConformity(customFieldId, customFieldRemoveDependences.Name, LoggedUser, daoContext))
                {
                    customFieldRemoveDependences.BlockingElementsGroup.Add(conformityDetails);
                }
                foreach (var monitoringDetails in ControllerRemoveReferencesUtils.CheckCustomFieldsInMonitoring(customFieldId, customFieldRemoveDependences.Name, LoggedUser, daoContext))
                {
                    customFieldRemoveDependences.BlockingElementsGroup.Add(monitoringDetails);
                }

                ActionResult result = null;
                if (customFieldRemoveDependences.BlockingElementsGroup.Count > 0)
                {
                    result = PartialView("FormPartialView/RemoveDependentItemsDialog", customFieldRemoveDependences);
                }

                return result;
            }
        }

        /// <summary>
        /// Deletes every agent value of a removed custom field in a new intercepted context. It
        /// then registers a compliance interceptor that carries the ids of the agents whose values
        /// were deleted.
        /// </summary>
        private void DeleteAllAgentsCustomFieldForCustomField(int id)
        {
            using (var daoContext = DaoContext.CreateWithInterceptor(false))
            {
                DaoAgentCustomField daoAgentCustomField = daoContext.Create<DaoAgentCustomField>();
                daoContext.Create<DaoCustomFieldFile>();
                CustomFieldPoco deleteCustomField = daoContext.Transaction.Session.Load<CustomFieldPoco>(id);
                if (deleteCustomField == null)
                {
                    return;
                }

                IList<CustomFieldAgentPoco> customFieldAgentPocos = daoAgentCustomField.GetAllForOneCustomField(deleteCustomField);
                IList<int> customFieldAgentIds = new List<int>();
                
                // Null entries in the list are skipped. For each agent value, its agent id is
                // recorded, it is detached from its file, and the agent value itself is deleted.
                foreach (var customFieldAgentPoco in customFieldAgentPocos.Where(x=>x!=null)) 
                {
                    customFieldAgentIds.Add(customFieldAgentPoco.Agent.Id);
                    CustomFieldFilePoco file = customFieldAgentPoco.File;
                    if (file != null)
                    {                        
                        file.CustomFieldsAgent.Remove(customFieldAgentPoco);
                        // A file is removed only when detaching this value leaves it with no agent
                        // values. A file still used by another agent value is kept.
                        if (file.CustomFieldsAgent.Count == 0 )
                        {
                            this.RemoveCustomFieldFile(file, null);
                        }

                    }
                    daoAgentCustomField.Delete(customFieldAgentPoco);
                }
                // The id list follows the order of the loop. For example, values on agents 4, 7
                // and 9 give [4, 7, 9], and that list is handed to the compliance interceptor with
                // the field id.
                IInterceptorAction interceptor = new ComplianceCustomFieldInterceptorAction("DeleteCustomField",id,customFieldAgentIds);
                daoContext.Transaction.Interceptor.AddInterceptorAction(interceptor);

            }
        }

        /// <summary>
        /// Removes one agent's value for a custom field. It checks the field, the field grant, the
        /// agent and the agent grant before looking up the link between them.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void DeleteAgentCustomField(int id, int agentId)
        {
            CustomFieldPoco field = daoFactory.CreateDaoCustomField(Transaction).Get(id);
            if (field == null)
            {
                throw new ObjectNotFoundException(id, typeof(CustomFieldPoco));
            }

            if (!ScopeUtils.IsGrantedToCustomField(LoggedUser, field))
            {
                throw new LocalizedException("Form_Grantable_out_of_scope");
            }

            AgentPoco agent = daoFactory.CreateDaoAgent(Transaction).Get(agentId);
            if (agent == null)
            {
                throw new ObjectNotFoundException(agentId, typeof(AgentPoco));
            }
            if (!ScopeUtils.IsGrantedToAgent(LoggedUser, agent))
            {
                throw new LocalizedException("Form_Device_out_of_scope");
            }

            DaoAgentCustomField dao = daoFactory.CreateDaoAgentCustomField(Transaction);

            CustomFieldAgentPoco customFieldAgent = dao.Get(field, agent);

            // A missing link raises the generic error text, not a not-found exception.
            if (customFieldAgent == null)
            {
                throw new LocalizedException("Error_text");
            }

            CustomFieldFilePoco file = customFieldAgent.File;
            if (file != null)
            {
                // The value is detached from its file before the count check. For a file shared by
                // two agents, deleting one leaves a count of 1 and the file is updated. Deleting
                // the second leaves 0 and the file is removed.
                file.CustomFieldsAgent.Remove(customFieldAgent);
                DaoCustomFieldFile daoCustomFieldFile = daoFactory.CreateDaoCustomFieldFile(Transaction);
                if (file.CustomFieldsAgent.Count == 0)
                {
                    this.RemoveCustomFieldFile(file, daoCustomFieldFile);
                }
                else
                {
                    daoCustomFieldFile.Update(file);
                }
            }

            dao.Delete(customFieldAgent);
            
            // The same commit-time refresh as the group actions, so the caches are reloaded only
            // after the deletion is saved.
            Transaction.TransactionCommitted += () =>
            {
                this._asyncEngine.RefreshCustomFieldList();
                this._asyncEngine.RefreshDevicesList();
            };
        }

    }
}

/*
 * Exposes the custom-field definitions and their per-agent values over the web API: listing,
 * reading one agent's value, creating a field, setting or clearing an agent's value, and deleting
 * a field. Each action checks the user's roles first, then validates its input, then checks that
 * the user's scope covers the field and the agent. Writes happen only after all of these checks
 * pass. Before any write, `_daoContext.ReadOnly` is set to false. After a write, a handler is
 * attached to `_daoContext.TransactionCommitted`, so the asynchronous engine's cached custom-field
 * data is refreshed only once the change is committed.
 */
namespace Miletia.Web.Api.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Web;

    using Newtonsoft.Json;

    using Miletia.Common.Manager;
    using Miletia.Common.Utils;
    using Miletia.Dao.Repository.Common;
    using Miletia.Dao.Repository.WebManager;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.File;
    using Miletia.Manager.Common.Domain.Groups;
    using Miletia.Manager.Common.Domain.Inventory.CustomField;
    using Miletia.Manager.Common.Utils;
    using Miletia.ReportingEngine.Builders;
    using Miletia.Web.Api.Interfaces;
    using Miletia.Web.Api.Miscellaneous;
    using Miletia.Web.Api.Models.Exceptions;

    public class CustomFieldsController : WebApiController
    {
        public CustomFieldsController(HttpContext context)
            : base(context)
        {
        }

        [WebApiRoute(RouteUrl = "api/fields", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
        public IApiResult GetCustomFields()
        {
            // The same comma-separated role list guards every action in this controller, and a
            // user who fails it gets 403 before any data is read.
            if (this.LoggedUserIsInRole("template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config"))
            {
                var customFields = new List<CustomFieldsModel>();
                // Only fields not flagged as removed and within the user's scope are listed, so
                // fields soft-deleted by DeleteCustomField never appear here.
                var fields = this._daoContext.Create<DaoCustomField>().GetNotRemoved().Where(customField => ScopeUtils.IsGrantedToCustomField(_user, customField)).ToList();

                foreach (var field in fields)
                {
                    // FieldAgentId and FieldValue are left unset because the list describes field
                    // definitions, not any agent's values.
                    var infoModel = new CustomFieldsModel()
                    {
                        FieldId = field.Id,
                        FieldName = field.CustomFieldName,
                        FieldDescription = field.Description,
                        FieldType = (int)field.CustomFieldType,
                        FieldTypeDescription = field.CustomFieldType.StoredName(),
                        FieldCreateDate = field.CreateDate
                    };


                    customFields.Add(infoModel);
                }

                return ApiResult.Use(customFields, HttpStatusCode.OK);
            }

            return ApiResult.Forbidden;
        }

        [WebApiRoute(RouteUrl = "api/field/{fieldName}/{agentId}", Verbs = Http.GET, AllowedUserTypes = ApiUserType.User)]
        public IApiResult GetCustomField(string fieldName, string agentId)
        {
            if (!this.LoggedUserIsInRole("template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config"))
            {
                return ApiResult.Forbidden;
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return InvalidParameter("fieldName");
            }

            if (string.IsNullOrWhiteSpace(agentId))
            {
                return InvalidParameter("agentId");
            }

            var customFieldAgentDao = this._daoContext.Create<DaoAgentCustomField>();
            var customfieldDao = this._daoContext.Create<DaoCustomField>();

            // The agent is looked up before the field, so a request where both are unknown reports
            // the agent as not found.
            var agent = this._daoAgent.Get(agentId);
            if (agent == null)
            {
                return ApiResult.Use("Can't find agentId " + agentId, HttpStatusCode.NotFound);
            }

            var field = customfieldDao.Get(fieldName);
            if (field == null)
            {
                return ApiResult.Use("Can't find fieldName " + fieldName, HttpStatusCode.NotFound);
            }

            // Scope is checked only after both lookups succeed, so an unknown name or id gives 404
            // and a known but out-of-scope one gives 403.
            if (!ScopeUtils.IsGrantedToCustomField(this._user, field) || !ScopeUtils.IsGrantedToAgent(this._user, agent))
            {
                return ApiResult.Forbidden;
            }

            // A value row exists per field-and-agent pair; its absence means nothing has been
            // stored for this agent.
            var customFieldAgent = customFieldAgentDao.Get(field, agent);
            if (customFieldAgent == null)
            {
                return ApiResult.Use("Can't find fieldName " + fieldName + " for agentId " + agentId, HttpStatusCode.NotFound);
            }

            var infoModel = new CustomFieldsModel()
            {
                FieldName = field.CustomFieldName,
                FieldAgentId = agent.AgentIdentifier.ToString(),
                FieldCreateDate = field.CreateDate,
                FieldDescription = field.Description,
                FieldId = field.Id,
                FieldType = (int)field.CustomFieldType,
                FieldTypeDescription = field.CustomFieldType.StoredName()
            };

            // Non-file fields return their stored string directly, while file fields continue
            // below and return file details instead of a string.
            if (field.CustomFieldType != CustomFieldType.CstmFldTypeFile)
            {
                infoModel.FieldValue = customFieldAgent.Value;
                return ApiResult.Use(infoModel, HttpStatusCode.OK);
            }
            var file = customFieldAgent.File;

            if (file == null)
            {
                return ApiResult.Use("Can't find file info of fieldName " + fieldName + " for agentId " + agentId, HttpStatusCode.NotFound);
            }

            // The download link is built from the configured DNS name and the stored file's id,
            // and the size is copied as stored.
            var fileModel = new CustomFieldsFileValue()
            {
                FileName = file.Filename,
                DownloadLink = string.Format("https://{0}/Library/DownloadFile?downloadId={1}", DaoManagerConfiguration.GetDns(), file.Id),
                Size = file.Size
            };
            // The file model copies the metadata from infoModel and carries the file object as its
            // value in place of a string.
            return ApiResult.Use(new CustomFieldsFileModel(infoModel) { FieldValue = fileModel }, HttpStatusCode.OK);
        }

        [WebApiRoute(RouteUrl = "api/fields", Verbs = Http.PUT, AllowedUserTypes = ApiUserType.User)]
        public IApiResult AddCustomField(string jsonParams)
        {
            if (this.LoggedUserIsInRole("template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config"))
            {
                if (string.IsNullOrWhiteSpace(jsonParams))
                {
                    return ApiResult.Use(new ArgumentNullException("jsonParams"), HttpStatusCode.BadRequest);
                }

                // A body that deserializes to null falls through to the 400 result at the end of
                // this block.
                var info = JsonConvert.DeserializeObject<CustomFieldsModel>(jsonParams);

                if (info != null)
                {
                    if (string.IsNullOrWhiteSpace(info.FieldName))
                    {
                        return ApiResult.Use(new ArgumentNullException("FieldName"), HttpStatusCode.BadRequest);
                    }

                    CustomFieldType type;

                    // FieldType is an int, so TryParse on its string form accepts any number, for
                    // example "99", even when no enum member has that value; IsDefined rejects
                    // such values with 400.
                    var success = Enum.TryParse(info.FieldType.ToString(), out type) && Enum.IsDefined(typeof(CustomFieldType), type);

                    if (!success)
                    {
                        return ApiResult.Use("Invalid type", HttpStatusCode.BadRequest);
                    }

                    // Writes are enabled only after the request has been validated, so rejected
                    // requests never open the context for writing.
                    _daoContext.ReadOnly = false;
                    var fieldDao = _daoContext.Create<DaoCustomField>();
                    // A duplicate name returns 409 before the new field is built or saved.
                    if (fieldDao.CheckIfNameAlreadyExists(info.FieldName, -1))
                    {
                        return ApiResult.Use("This field name already exists", HttpStatusCode.Conflict);
                    }

                    // If the user has no granted groups and is neither a super admin nor holds all
                    // group rights, this empty array is what gets passed on as the field's scope.
                    var groupsId = new int[0];

                    var field = new CustomFieldPoco
                    {
                        CustomFieldName = info.FieldName,
                        CustomFieldType = type,
                        Description = info.FieldDescription,
                        CreateDate = DateTime.UtcNow,
                    };

                    // A user with no granted groups but with super-admin or all-group rights
                    // scopes the new field to the root group; otherwise the field takes every
                    // group the user is granted.
                    if (_user.GroupsGranted.Count == 0)
                    {
                        if (ManagerCommon.IsSuperAdmin(_user) || ManagerCommon.hasAllGroupRights(_user))
                        {
                            groupsId = new[] { _daoGroupManual.GetRootGroup().Id };
                        }
                    }
                    else
                    {
                        groupsId = _user.GroupsGranted.Select(x => x.Id).ToArray();
                    }

                    // The scope is applied to the new field before it is saved, so the field is
                    // stored with its scope.
                    ApplicationFieldUtils.UpdateGrantableScope(this._daoGroupManual, this._user, field, groupsId);

                    fieldDao.Save(field);
                    // Creating a field changes the set of columns, so the full refresh handler is
                    // used, and it runs only when the transaction commits.
                    _daoContext.TransactionCommitted += _daoContext_TransactionCommitted_RefreshCustomFieldChange;

                    return ApiResult.Ok;
                }

                return ApiResult.BadRequest;
            }

            return ApiResult.Forbidden;
        }

        /// <summary>
        /// Refreshes both the engine's custom-field list and the query-builder column data; this is
        /// used when a field is created or deleted, because the available columns change.
        /// </summary>
        private void _daoContext_TransactionCommitted_RefreshCustomFieldChange()
        {
            this._asyncEngine.RefreshCustomFieldList();
            QueryBuilderCustomField.CustomFieldColumns.PopulateData(this._asyncEngine);
        }
        /// <summary>
        /// A value change leaves the field definitions unchanged, so only the engine's custom-field
        /// list is refreshed.
        /// </summary>
        private void _daoContext_TransactionCommitted_RefreshCustomFieldDataChange()
        {
            this._asyncEngine.RefreshCustomFieldList();
        }

        [WebApiRoute(RouteUrl = "api/field/{fieldName}", Verbs = Http.POST, AllowedUserTypes = ApiUserType.User)]
        public IApiResult SetCustomField(string fieldName, string jsonParams)
        {
            if (!this.LoggedUserIsInRole("template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config"))
            {
                return ApiResult.Forbidden;
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return InvalidParameter("fieldName");
            }

            if (string.IsNullOrWhiteSpace(jsonParams))
            {
                return InvalidParameter("jsonParams");
            }

            CustomFieldsModel info;
            try
            {
                info = JsonConvert.DeserializeObject<CustomFieldsModel>(jsonParams);
            }
            catch (JsonException)
            {
                return ApiResult.BadRequest;
            }

            if (info == null)
            {
                return ApiResult.BadRequest;
            }

            // The field comes from the route and the agent from the body's fieldAgentId; an agent
            // outside the user's scope returns 401 rather than 403.
            var agent = this._daoAgent.Get(info.FieldAgentId);

            if (agent == null)
            {
                return ApiResult.Use("Can't find this agent", HttpStatusCode.NotFound);
            }

            if (!ScopeUtils.IsGrantedToAgent(_user, agent))
            {
                return ApiResult.Use("This user can't update this field, scope problem", HttpStatusCode.Unauthorized);
            }

            var field = this._daoContext.Create<DaoCustomField>().Get(fieldName);

            if (field == null)
            {
                return ApiResult.Use("Can't find this field", HttpStatusCode.NotFound);
            }

            if (!ScopeUtils.IsGrantedToCustomField(_user, field))
            {
                return ApiResult.Forbidden;
            }

            // File-type values are rejected with 501 because this action handles only string
            // values.
            if (field.CustomFieldType == CustomFieldType.CstmFldTypeFile)
            {
                return ApiResult.Use("Custom fields of type 'File' are not manageable with the API", HttpStatusCode.NotImplemented);
            }

            this._daoContext.ReadOnly = false;

            var dao = this._daoContext.Create<DaoAgentCustomField>();

            var customFieldAgent = dao.Get(field, agent);

            // A blank or whitespace value means the stored value should be cleared.
            var exists = !string.IsNullOrWhiteSpace(info.FieldValue);
            // Existing row with blank value: delete it. Existing row with a value: update it. No
            // row with a value: create one. No row and blank value: nothing is written, but Ok is
            // still returned.
            if (customFieldAgent != null && !exists)
            {
                dao.Delete(customFieldAgent);
            }
            else if (customFieldAgent != null)
            {
                customFieldAgent.Value = info.FieldValue;
                dao.Update(customFieldAgent);
            }
            else if (exists)
            {
                var newAgentField = new CustomFieldAgentPoco { Agent = agent, CustomField = field, Value = info.FieldValue };
                dao.Save(newAgentField);
            }

            // The refresh is attached even when nothing was written, and it runs only when the
            // transaction commits.
            this._daoContext.TransactionCommitted += _daoContext_TransactionCommitted_RefreshCustomFieldDataChange;

            return ApiResult.Ok;
        }

        [WebApiRoute(RouteUrl = "api/field/{fieldName}", Verbs = Http.DELETE, AllowedUserTypes = ApiUserType.User)]
        public IApiResult DeleteCustomField(string fieldName)
        {
            // User rights
            if (!this.LoggedUserIsInRole("template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config"))
            {
                return ApiResult.Forbidden;
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return InvalidParameter("fieldName");
            }

            var customDao = this._daoContext.Create<DaoCustomField>();
            var field = customDao.Get(fieldName);

            if (field == null)
            {
                return ApiResult.Use("Can't find this custom Field", HttpStatusCode.NotFound);
            }

            // IsGranted returns an int, and only 1 allows the delete; any other value gives 403.
            if (ManagerCommon.IsGranted(this._user, field, true) != 1)
            {
                return ApiResult.Forbidden;
            }

            this._daoContext.ReadOnly = false;

            // The field is soft-deleted through its Removed flag, which is why GetCustomFields
            // filters with GetNotRemoved.
            field.Removed = true;

            var daoCustomFieldAgent = this._daoContext.Create<DaoAgentCustomField>();
            // Every agent's value for the field is deleted, and null entries from the lookup are
            // skipped.
            foreach (var fieldValue in daoCustomFieldAgent.GetAllForOneCustomField(field).Where(value => value != null))
            {
                daoCustomFieldAgent.Delete(fieldValue);
            }

            // Saving the field persists the Removed flag set above, in the same context as the
            // value deletions.
            customDao.Save(field);

            this._daoContext.TransactionCommitted += _daoContext_TransactionCommitted_RefreshCustomFieldChange;

            return ApiResult.Ok;
        }

        /// <summary>
        /// Builds a 400 response with an exception model that names the missing parameter and has
        /// no stack trace.
        /// </summary>
        private static IApiResult InvalidParameter(string name)
        {
            return ApiResult.Use(new ExceptionModel { Message = "Missing required parameter: " + name + ".", StackTrace = null }, HttpStatusCode.BadRequest);
        }
    }
}

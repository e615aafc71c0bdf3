using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Grid;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Manager.Models.Library;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// The library actions the menus and grids call that no other part of the controller holds.
    /// </summary>
    public partial class LibraryController : WebController
    {
        #region Custom fields

        /// <summary>
        /// The grid of one custom field's device values; the page fills it from
        /// GetCustomFieldAgentsInfo for the devices it shows.
        /// </summary>
        private void BuildAgentCustomFieldTable(Grid grid)
        {
            grid.Accessor = "#customFieldAgentsList";
            grid.AltCssClass = "AltRowClassManager";
            grid.Options = new GridOptions { Type = JQGridDataType.Local, Loadonce = true, Sortable = true, Autowidth = false };
            grid.Options.RowNum = 1000;
            grid.Options.MultiSelect = true;
            grid.Options.ViewRecords = true;
            grid.Options.SortName = "Hostname";
            grid.Options.SortOrder = JQGridSortOrder.Asc;

            grid.JsonColumnNames.Add(Localization.Instance["Common_Id"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_hostname"]);
            grid.JsonColumnNames.Add(Localization.Instance["Custom_Field_Column_Name"]);

            grid.AddColumn("Id", "Id", true, GridAlign.Left, true, GridSortType.Int, null, "100", false);
            grid.AddColumn("Hostname", "Hostname", false, GridAlign.Left, true, GridSortType.Text, null, "300", true);
            grid.AddColumn("Value", "Value", false, GridAlign.Left, true, GridSortType.Text, GridFormatter.CustomFieldAgentListFormatter, "600", true);
        }

        /// <summary>
        /// The custom fields the user may see, one grid page, with the user's privileges on each.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetCustomFields(int page = 1, int rows = 1000, string sidx = "CustomFieldName", string sord = "asc")
        {
            Transaction.IsReadOnly = true;
            var daoCustomField = daoFactory.CreateDaoCustomField(Transaction);
            var fields = daoCustomField.GetNotRemoved()
                .Where(x => LoggedUser.IsGrantedToCustomField(x))
                .Select(x =>
                {
                    ScopeUtils.IsCustomFieldInScope(x.Id, LoggedUser, daoCustomField, out int privileges);
                    return new
                    {
                        x.Id,
                        x.CustomFieldName,
                        x.Description,
                        CustomFieldType = (int)x.CustomFieldType,
                        Privileges = privileges,
                        CreateDate = DateTime.SpecifyKind(x.CreateDate, DateTimeKind.Utc)
                    };
                });

            fields = sidx == "CreateDate"
                ? (sord == "desc" ? fields.OrderByDescending(x => x.CreateDate) : fields.OrderBy(x => x.CreateDate))
                : (sord == "desc" ? fields.OrderByDescending(x => x.CustomFieldName) : fields.OrderBy(x => x.CustomFieldName));
            var list = fields.ToList();
            rows = Math.Max(rows, 1);
            page = Math.Max(page, 1);

            return Json(new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                total = (list.Count + rows - 1) / rows,
                records = list.Count.ToString(CultureInfo.InvariantCulture),
                rows = list.Skip((page - 1) * rows).Take(rows).ToList()
            }, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Downloads

        /// <summary>
        /// One page of the files uploaded by the devices the user may see, in the jqGrid XML form
        /// the downloads grid reads (GetDownloadTable). Files that could not be removed carry the
        /// reason in the last cell.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ContentResult GetDownloads(int page = 1, int rows = 25, string sidx = "DateCreated", string sord = "desc")
        {
            Transaction.IsReadOnly = true;
            var files = daoFactory.CreateDaoFileAgent(Transaction).GetAll()
                .Where(x => x.Response == null || LoggedUser.IsGrantedToAgent(x.Response.TaskAssigned.Agent))
                .Select(x => new JsonDownloadModel
                {
                    Id = x.Id,
                    Filename = x.Filename,
                    DateCreated = DateTime.SpecifyKind(x.DateCreated, DateTimeKind.Utc),
                    DateReceived = x.Response != null ? DateTime.SpecifyKind(x.Response.DateStop, DateTimeKind.Utc) : DateTime.MinValue,
                    Hostname = x.Response?.TaskAssigned?.Agent?.MachineName,
                    Task = x.Response?.Command?.Task?.Name,
                    State = GetDownloadState(x),
                    Size = x.Size,
                    Removable = !DaoFileBase<FileBasePoco, int>.IsUsed(x),
                    DeleteTried = notRemovableFiles.FirstOrDefault(f => f.fileId == x.Id)
                });

            Func<JsonDownloadModel, object> key;
            switch (sidx)
            {
                case "Filename": key = x => x.Filename; break;
                case "Size": key = x => x.Size; break;
                case "Response.DateStop": key = x => x.DateReceived; break;
                case "Response.TaskAssigned.Agent.MachineName": key = x => x.Hostname; break;
                case "Response.Command.Task.Name": key = x => x.Task; break;
                default: key = x => x.DateCreated; break;
            }

            var list = (sord == "asc" ? files.OrderBy(key) : files.OrderByDescending(key)).ToList();
            rows = Math.Max(rows, 1);
            page = Math.Max(page, 1);

            var xml = new XElement("rows",
                new XElement("page", page),
                new XElement("total", (list.Count + rows - 1) / rows),
                new XElement("records", list.Count),
                list.Skip((page - 1) * rows).Take(rows).Select(x => new XElement("row", new XAttribute("id", x.Id),
                    new XElement("cell", x.Id),
                    new XElement("cell", x.Filename),
                    new XElement("cell", x.DateCreated.ToString("o", CultureInfo.InvariantCulture)),
                    new XElement("cell", x.DateReceived == DateTime.MinValue ? string.Empty : x.DateReceived.ToString("o", CultureInfo.InvariantCulture)),
                    new XElement("cell", x.Hostname),
                    new XElement("cell", x.Task),
                    new XElement("cell", (int)x.State),
                    new XElement("cell", x.Size),
                    new XElement("cell", x.Removable),
                    new XElement("cell", x.DeleteTried != null ? Newtonsoft.Json.JsonConvert.SerializeObject(x.DeleteTried) : string.Empty))));

            return Content(xml.ToString(SaveOptions.DisableFormatting), "text/xml");
        }

        /// <summary>
        /// A stored file is available; without an answer yet it waits; a failed answer is an
        /// error; otherwise the upload is still going on.
        /// </summary>
        private static DownloadState GetDownloadState(FileAgentPoco file)
        {
            if (file.Available)
            {
                return DownloadState.Available;
            }

            if (file.Response == null)
            {
                return DownloadState.Waiting;
            }

            switch (file.Response.ResponseState)
            {
                case Miletia.Manager.Common.Domain.Tasks.ResponseState.Error:
                case Miletia.Manager.Common.Domain.Tasks.ResponseState.ReturnFailed:
                case Miletia.Manager.Common.Domain.Tasks.ResponseState.ReturnFailedPersisted:
                    return DownloadState.Error;
                default:
                    return DownloadState.InProgress;
            }
        }

        /// <summary>
        /// Removes an uploaded file: its content in the repository folder, then its record. A
        /// content that cannot be deleted is logged and the record still goes.
        /// </summary>
        private void RemoveDownload(FileAgentPoco file, DaoFileAgent daoFileAgent)
        {
            if (file == null)
            {
                return;
            }

            try
            {
                var content = new FileInfo(DaoFileBase<FileBasePoco, int>.GetPhysicalFilePath(file));
                if (content.Exists)
                {
                    content.Delete();
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Warn("Error when deleted file", ex);
            }

            daoFileAgent.Delete(file);
        }

        /// <summary>
        /// Why a file cannot be removed: the templates and tasks whose commands use it and the
        /// monitoring rules whose conditions run it.
        /// </summary>
        private JsonDeleteFileModel GetFileInUseDetails(FileBasePoco file)
        {
            var details = new JsonDeleteFileModel { fileId = file.Id };
            foreach (var command in file.Commands ?? new List<Miletia.Manager.Common.Domain.Tasks.CommandPoco>())
            {
                var task = command.Task;
                if (task == null)
                {
                    continue;
                }

                string commandName = command.BinaryCommand?.CommandName ?? command.CommandType;
                if (task is Miletia.Manager.Common.Domain.Tasks.TemplatePoco)
                {
                    details.AddCommandToTemplate(task.Id, task.Name, commandName);
                }
                else if (details.commands.All(x => x.id != task.Id))
                {
                    details.commands.Add(new JsonTaskWithFileInUse
                    {
                        id = task.Id,
                        name = task.Name,
                        dateStart = task.DateScheduled.ToString("o", CultureInfo.InvariantCulture),
                        state = task.State.StoredName()
                    });
                }
            }

            var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            foreach (var condition in file.MonitoringConditions ?? new List<Miletia.Manager.Common.Domain.Monitoring.ConditionTriggerPoco>())
            {
                details.rules.AddRange(daoMonitoringRule.GetAllFromConditonTrigger(condition.Id).Where(r => details.rules.All(x => x.Id != r.Id)));
            }

            return details;
        }

        #endregion

        #region scheduled/interval tasks

        /// <summary>
        /// The schedule the edited task belongs to, with the shared fields of the model applied
        /// (scope, template, validity, dates, time zone, enabled). A schedule that is unknown, of
        /// the other kind, or out of the user's scope is reported as invalid task information.
        /// </summary>
        private T LoadSchedulingConfiguration<T>(DaoTransaction daoTransaction, TaskInfoBase model) where T : SchedulingConfiguration
        {
            var configuration = daoFactory.CreateDaoSchedulingConfiguration(daoTransaction).Get(model.TaskId) as T;
            if (configuration == null || ManagerCommon.IsGranted(LoggedUser, configuration, true) < 0)
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }

            IList<GroupManual> groups = model.Scope.Select(x => _daoGroupManual.Get(x)).Where(x => x != null).ToList();
            if (groups.Count == 0)
            {
                throw new LocalizedException("TaskTemplatesLibrary_Error_ScopeEmpty");
            }

            bool wasEnabled = configuration.Enabled;
            configuration.GroupsGranted = groups;
            configuration.Template = model.TemplateId.HasValue ? _daoTemplate.Get(model.TemplateId.Value) : null;
            configuration.Timeout = model.Validity;
            configuration.TimeoutUnit = model.ValidityUnit;
            configuration.StartDate = model.StartDate;
            configuration.EndDate = model.StopDate;
            configuration.Timezone = string.IsNullOrWhiteSpace(model.Timezone) ? null : model.Timezone;
            configuration.Enabled = model.Enabled;

            // Switching the schedule off stops its pending tasks; switching it on resumes them.
            if (wasEnabled && !model.Enabled)
            {
                StopPreviousScheduledTask(daoTransaction, configuration);
            }
            else if (!wasEnabled && model.Enabled)
            {
                ResumeScheduledTask(daoTransaction, configuration);
            }

            return configuration;
        }

        #endregion
    }
}

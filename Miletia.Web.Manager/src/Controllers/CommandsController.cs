/*
 * Lets a web client edit the command queue of the task currently being built, and exports the
 * command history as a report. MoveCommand, RemoveCommand, RemoveAllCommands, CommandDependsOn,
 * GetCommand, EditCommand and the two list actions all read the commands of the task returned by
 * GetCurrentTaskWeb, except CommandDependsOn, which reads DataSession.CurrentTaskWeb. These
 * actions change the command objects in place, and the removal and dependency actions also set
 * DataSession.TemplateChanged. MoveCommand, GetCommandsQueue and GetCommandsList recompute
 * IsNotLinkable, which is true only for a command placed directly after an FTP update whose action
 * is not Remove. CommandsQuickExport turns DAO rows into localized columns for FinalizeExport,
 * while GetReportingQuery and GetData supply a filtered, sorted query builder limited to the
 * logged user's scope.
 */
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Miletia.BaseConfiguration;
using Miletia.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Tasks;
using Miletia.Engine.Pulse;
using Miletia.Manager.Common.Domain.Json;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Engine;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Grid;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using Miletia.Manager.PluginsEngine;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// This is the controller implementation.
    /// </summary>
    public class CommandsController : WebController
    {
        /// <summary>
        /// GetReportingQuery returns this field as it stands; it starts as null.
        /// </summary>
        private ReportingQuery _quickExportReportingQuery = null;

        #region Tasking Configuration
        #region Views

        /// <summary>
        /// NoStore with a zero duration keeps the response out of browser and proxy caches, so each
        /// request reflects the queue as it is now.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        public ActionResult CommandsQueue()
        {
            return PartialView();
        }

        #endregion

        /// <summary>
        /// Moves the command with the given guid to newIndex and returns true only if that command
        /// was found; an unparsable guid or a collection that is not a List&lt;CommandPoco&gt;
        /// leaves the queue untouched and returns false.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult MoveCommand(string guid, int newIndex)
        {
            Guid webGuid;
            bool moved = false;

            if (Guid.TryParse(guid, out webGuid))
            {
                // The as cast yields null when Commands is some other IList implementation, and
                // the whole action is then skipped.
                List<CommandPoco> commands = GetCurrentTaskWeb().Commands as List<CommandPoco>;
                if (commands != null)
                {
                    int indexOldDependant = commands.FindIndex(x => x.Guid == webGuid);
                    if (indexOldDependant >= 0)
                    {
                        CommandPoco cmd = commands[indexOldDependant];
                        // Only the moved command loses its dependency at position 0, because
                        // nothing comes before it; the command it displaces keeps its DependsOn
                        // value.
                        if (newIndex == 0) 
                            cmd.BinaryCommand.DependsOn = 0;

                        // Removal happens before insertion, so newIndex counts positions in the
                        // list without the moved command: moving C in [A,B,C] to 0 gives [A,B] and
                        // then [C,A,B]. A newIndex below zero or above the shortened count makes
                        // List.Insert throw.
                        commands.RemoveAt(indexOldDependant);
                        commands.Insert(newIndex, cmd);
                        moved = true;
                    }

                    // Command FTP is always followed by the command "ConfigurationFtpUpdateCommand",
                    // so we must apply the "not linkable" property for this last one (if the action of the FTP is not Remove (ie start/stop)).
                    bool afterFtp = false;
                    // This pass runs over the whole list even when nothing moved, and it resets
                    // every flag. For [FtpStart, X, Y], X becomes not linkable and Y linkable
                    // again, and an FTP update in last place sets no flag.
                    foreach (CommandPoco cmd in commands)
                    {
                        if (afterFtp)
                        {
                            cmd.BinaryCommand.IsNotLinkable = true;
                            afterFtp = false; // Resets to default value.
                        }
                        else
                        {
                            cmd.BinaryCommand.IsNotLinkable = false;
                        }

                        ConfigurationFtpUpdateCommand cmdFtpUpdt = cmd.BinaryCommand as ConfigurationFtpUpdateCommand;
                        if (cmdFtpUpdt != null)
                        {
                            if (cmdFtpUpdt.Model.Action != FtpUpdateAction.Remove)
                                afterFtp = true;
                        }
                    }

                }
            }

            // AllowGet is required because MVC refuses to return JSON to a GET request by default.
            return Json(moved, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes every command whose guid matches and clears the dependency of the command just
        /// after it; an unparsable guid or a list of another type changes nothing.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        public void RemoveCommand(string guid)
        {
            Guid webGuid;
            if (Guid.TryParse(guid, out webGuid))
            {
                List<CommandPoco> commands = GetCurrentTaskWeb().Commands as List<CommandPoco>;
                if (commands != null)
                {
                    bool afterFtp = false; // This variable indicates that the previous command was the FTP, in this case this comand must
                                           // take the "not linkable" property and must not take the "depends on" previous property. (ie start/stop FTP)
                    bool previousRemoved = false;
                    // Because the loop walks a snapshot, the command that followed the removed one
                    // is still visited, and previousRemoved can reach it.
                    foreach (CommandPoco cmd in commands.ToArray()) // Note ToArray() to avoid "System.InvalidOperationException"
                    {
                        if (cmd.Guid == webGuid)
                        {
                            previousRemoved = true;

                            commands.Remove(cmd);

                            // Set the task as "TemplateChanged", because a command has been removed.
                            this.DataSession.TemplateChanged = true;

                            if (afterFtp)
                            {
                                cmd.BinaryCommand.IsNotLinkable = true;
                                afterFtp = false; // Resets to default value.
                            }

                            ConfigurationFtpUpdateCommand cmdFtpUpdt = cmd.BinaryCommand as ConfigurationFtpUpdateCommand;
                            if (cmdFtpUpdt != null)
                            {
                                if (cmdFtpUpdt.Model.Action != FtpUpdateAction.Remove)
                                    afterFtp = true;
                            }
                        }
                        else
                        {
                            // The command right after a removed one has lost its predecessor, so
                            // its dependency is cleared. In [A,B,C], removing B clears C.DependsOn
                            // and leaves A alone; removing the last command clears nothing.
                            if (previousRemoved)
                            {
                                cmd.BinaryCommand.DependsOn = 0;
                                previousRemoved = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the current task's command collection in place, without parsing any guid.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        public void RemoveAllCommands()
        {
            GetCurrentTaskWeb().Commands.Clear();
        }

        /// <summary>
        /// Sets or clears the dependency of the first command with the given guid and returns
        /// whether one was found; an unparsable guid or a null collection returns false.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        public JsonResult CommandDependsOn(string guid, bool depends)
        {
            bool changed = false;

            Guid webGuid;
            if (Guid.TryParse(guid, out webGuid))
            {
                // true stores the DependsOn.Previous constant, and false stores 0, the same value
                // the move and remove actions use to clear a dependency.
                int dependsOn = depends ? Miletia.Common.Command.DependsOn.Previous : 0;

                IList<CommandPoco> commands = this.DataSession.CurrentTaskWeb.Commands;
                if (commands != null)
                {
                    foreach (var command in commands)
                    {
                        if (command.Guid == webGuid)
                        {
                            command.BinaryCommand.DependsOn = dependsOn;

                            // Set the task as "TemplateChanged", because a command has been changed.
                            this.DataSession.TemplateChanged = true;

                            changed = true;

                            // Only the first command with this guid is updated.
                            break;
                        }
                    }
                }
            }

            return Json(changed, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the JSON form of the first command with the given guid, or null when the guid
        /// does not parse or no command matches; FirstOrDefault stops the lazy projection at the
        /// first match.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        public JsonResult GetCommand(string webguid)
        {
            Guid commandGuid;
            CommandJson command = null;

            if (Guid.TryParse(webguid, out commandGuid))
            {
                command = GetCurrentTaskWeb().Commands.Select(CommandJson.GetJson).FirstOrDefault(x => x.Guid == commandGuid);
            }

            return Json(command, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Recomputes the not-linkable flags with the same rule as MoveCommand, then returns the
        /// queue together with the template's name and state flags.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        public JsonResult GetCommandsQueue()
        {
            TaskPoco taskPoco = GetCurrentTaskWeb();

            bool afterFtp = false;
            foreach (CommandPoco cmd in taskPoco.Commands)
            {
                if (afterFtp)
                {
                    cmd.BinaryCommand.IsNotLinkable = true;
                    afterFtp = false; // Resets to default value.
                }
                else
                {
                    cmd.BinaryCommand.IsNotLinkable = false;
                }

                ConfigurationFtpUpdateCommand cmdFtpUpdt = cmd.BinaryCommand as ConfigurationFtpUpdateCommand;
                if (cmdFtpUpdt != null)
                {
                    if (cmdFtpUpdt.Model.Action != FtpUpdateAction.Remove)
                        afterFtp = true;
                }
            }

            // The projection runs after the flag pass, so any IsNotLinkable value it reads is
            // already current.
            var commands = taskPoco.Commands.Select(CommandJson.GetJson).ToList();

            // TemplateFromOps is true whenever the task has any TemplateSource, and the other two
            // flags come from DataSession.
            return Json(new { TemplateName = taskPoco.Name, Commands = commands, TemplateChanged = this.DataSession.TemplateChanged, TemplateLocked = this.DataSession.TemplateLocked, TemplateFromOps = taskPoco.TemplateSource != null }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Applies the same flag pass as GetCommandsQueue but returns only the projected command
        /// list.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        public JsonResult GetCommandsList()
        {
            TaskPoco taskPoco = GetCurrentTaskWeb();

            bool afterFtp = false;
            foreach (CommandPoco cmd in taskPoco.Commands)
            {
                if (afterFtp)
                {
                    cmd.BinaryCommand.IsNotLinkable = true;
                    afterFtp = false; // Resets to default value.
                }
                else
                {
                    cmd.BinaryCommand.IsNotLinkable = false;
                }

                ConfigurationFtpUpdateCommand cmdFtpUpdt = cmd.BinaryCommand as ConfigurationFtpUpdateCommand;
                if (cmdFtpUpdt != null)
                {
                    if (cmdFtpUpdt.Model.Action != FtpUpdateAction.Remove)
                        afterFtp = true;
                }
            }

            var commands = taskPoco.Commands.Select(CommandJson.GetJson).ToList();
            return Json(commands, JsonRequestBehavior.AllowGet);
        }
        #endregion

        /// <summary>
        /// Exports every command row the logged user may see, optionally for one agent, in the
        /// requested format, sorted and filtered the way the grid sends them.
        /// </summary>
        [NotPluginMenuMethod]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "reporting_right")]
        public JsonResult CommandsQuickExport(string format, string sidx, string sord, string filters, Guid? agentIdentifier = null)
        {
            // The transaction is marked read-only before any DAO is created from it, because the
            // export only reads.
            Transaction.IsReadOnly = true;

            var gridFilters = GetGridFilters(filters);
            // Offset and Size are null, so the query is not paged and the export holds all
            // matching rows, not only one grid page.
            GridParameters gridParams = new GridParameters
            {
                Offset = null,
                Size = null,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new[] { gridFilters }
            };

            DaoTask daoTask = daoFactory.CreateDaoTask(Transaction);
            DaoCommand daoCommand = daoFactory.CreateDaoCommand(Transaction);

            // The export name is the login followed by "_Commands", for example "admin_Commands".
            string name = LoggedUser.Login + "_" + "Commands";
            // Each row is a boxed object array of ten values, and its order must match the headers
            // list below column by column.
            var computerList =
                daoCommand.GetAllCommands(LoggedUser, gridParams, null, agentIdentifier, ExcludeAndroidAgents)
                    .Select(x => (object)
                        new object[]
                        {
                            x.DateScheduled,
                            x.Hostname,
                            x.IpAddress,
                            LocalizeCommandName(x),
                            x.DateStart,
                            x.DateStop,
                            x.ResponseState,
                            FormatResult(x),
                            LocalizeTaskName(daoTask, x.TaskName, x.LocalizedTaskName),
                            x.TaskState
                        })
                    .ToList();

            // These headers follow the same order as the row arrays; adding or moving a column
            // means changing both lists together.
            List<QueryProperty> headers = new List<QueryProperty>
            {
                new QueryProperty(Localization.Instance["QuickReports_Commands_DateScheduled"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_Hostname"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_IpAddress"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_Name"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_DateStart"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_DateStop"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_ResponseState"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_Result"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_TaskName"], false),
                new QueryProperty(Localization.Instance["QuickReports_Commands_TaskState"], false)
            };

            return FinalizeExport(computerList, headers, format, name);
        }

        /// <summary>
        /// Builds the result text for one command from its response. A transfer response gives the
        /// label under "CommandResponse_" plus its ModelName followed by the stored file name, or
        /// an empty string if no file record exists. A shell response joins its message with line
        /// breaks, and any other response uses the default message.
        /// </summary>
        private string FormatResult(CommandModel command)
        {
            var responseResult = command.GetResponseResult();
            var transferResult = responseResult as TransferCommandResponse;
            if (transferResult != null)
            {
                // This runs one DAO lookup per transfer row, using the command's Id as the
                // response id.
                var fileAgentPoco = daoFactory.CreateDaoFileAgent(Transaction).GetFromResponseId(command.Id);
                if (fileAgentPoco != null)
                    return Localization.Instance["CommandResponse_" + transferResult.ModelName] +
                           fileAgentPoco.Filename;
                else
                    return string.Empty;
            }

            var shellResult = responseResult as ShellCommandResponse;
            if (shellResult != null)
                return ManagerCommon.GetModelMessage(shellResult, Environment.NewLine);

            return ManagerCommon.GetModelMessage(responseResult);
        }

        /// <summary>
        /// Supplies the fixed report name "Commands List" together with the stored query field.
        /// </summary>
        protected override ReportingQuery GetReportingQuery(out string name)
        {
            name = "Commands List";
            return _quickExportReportingQuery;
        }

        /// <summary>
        /// Builds a command-response query over the current session, first limited to the logged
        /// user's scope, then filtered by the grid filters and ordered by at most one property.
        /// </summary>
        protected override IQueryBuilder GetData(ReportingQuery reportingQuery, string sidx, string sord, string[] filters, string[] propvalues, int groupId = -1)
        {
            GridAdapter gridAdapter = new GridAdapter();
            QueryBuilderCommandResponse builder = new QueryBuilderCommandResponse(Transaction.Session, reportingQuery);

            LimitQueryToUserScope(builder, LoggedUser, false);

            // When the grid sends no filters, this returns null and no filter is added.
            var gridFilters = gridAdapter.ExtractGridFilters(filters);
            if (gridFilters != null)
            {
                IQueryFilter queryFilter = gridAdapter.ExtractQueryFilter(gridFilters);
                builder.AddFilter(queryFilter);
            }

            if (sidx != string.Empty)
            {
                // A comma-separated sort list keeps only its last entry, so "DateScheduled,
                // Hostname" sorts by "Hostname" alone.
                sidx = ((sidx).Split(',')).Last().Trim();
                if (sidx != string.Empty)
                {
                    // The comparison is exact and case-sensitive: only "asc" gives ascending
                    // order, and "ASC" or "desc" both give descending.
                    QueryOrder.Type orderType = sord.Equals("asc") ? QueryOrder.Type.ASC : QueryOrder.Type.DESC;
                    QueryOrder order = new QueryOrder()
                    {
                        Property = sidx,
                        OrderType = orderType
                    };
                    // The orders are set to this single order.
                    builder.SetOrders(new[] { order });
                }
            }

            return builder;
        }

        /// <summary>
        /// Returns the binary command of the first queued command whose guid matches, or null when
        /// the guid does not parse, the collection is not a List&lt;CommandPoco&gt;, the list is
        /// empty or nothing matches.
        /// </summary>
        private Common.Command.ICommand GetBinaryCommandByWebGuid(string webguid)
        {
            Common.Command.ICommand command = null;

            Guid commandGuid;
            if (Guid.TryParse(webguid, out commandGuid))
            {
                List<CommandPoco> commands = GetCurrentTaskWeb().Commands as List<CommandPoco>;
                if (commands != null && commands.Count > 0)
                {
                    foreach (CommandPoco c in commands)
                    {
                        if (c.Guid.Equals(commandGuid))
                        {
                            command = c.BinaryCommand;
                            break;
                        }
                    }
                }
            }

            return command;
        }

        /// <summary>
        /// Resolves the command by guid and returns it with the view URL that ControllerEngine
        /// gives for it, so the client can open an editor for that command type.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        public JsonResult EditCommand(string webguid)
        {
            var command = GetBinaryCommandByWebGuid(webguid);

            var cmd = new CommandEdit
            {
                ModuleURL = ControllerEngine.Instance.GetView(command),
                Command = command
            };

            return Json(cmd, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Class create only for serialization.
        /// </summary>
		public class CommandEdit
        {
            /// <summary>
            /// Holds the view URL that ControllerEngine.GetView returned for the command.
            /// </summary>
            public string ModuleURL { get; set; }

            /// <summary>
            /// Holds the binary command itself, which is null when EditCommand found no match for
            /// the guid.
            /// </summary>
            public Common.Command.ICommand Command { get; set; }
        }
    }
}

/*
 * Holds the nested data shapes that the library controller returns as JSON, plus one action that
 * reads an interval schedule. The shapes cover custom agent files, downloads and stored files, a
 * report of where a file is still in use, and monitoring rules with their condition triggers.
 * Custom agents sit in a static list shared by all requests, with a lock object beside it.
 * GetScheduledIntervalConfiguration looks up a scheduling configuration by task GUID in a
 * read-only transaction and reads its scheduled task. It maps both into an IntervalTaskInfo and
 * sends it through JsonNetResult.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using Miletia.AccountEngine;
using Miletia.Common;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Inventory;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Web.Manager.Models.Library;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController : WebController
    {
        /// <summary>
        /// MVC's default controller factory needs a parameterless constructor, and this one passes
        /// null to the WebController base.
        /// </summary>
        public LibraryController() : base(null)
        {
        }

        #region Agent


        /// <summary>
        /// The list is static, so every request and controller instance shares it for the life of
        /// the process, and List&lt;T&gt; is not thread-safe; CustomAgentsLock next to it is the
        /// object to lock on while reading or changing it.
        /// </summary>
        private static readonly IList<CustomAgentInfo> CustomAgents = new List<CustomAgentInfo>();
        private static readonly object CustomAgentsLock = new object();

        private sealed class CustomAgentInfo
        {
            /// <summary>
            /// Read from File on every access, so File must be set before FileName is read, or a
            /// NullReferenceException is thrown.
            /// </summary>
            public string FileName
            {
                get { return File.Name; }
            }

            public string Creator { get; set; }
            public FileInfo File { get; set; }
        }

        #endregion

        #region OSD
        #region Scope Data

        private class JsonDownloadModel
        {
            public int Id { get; set; }
            public string Hostname { get; set; }
            public string Filename { get; set; }
            public DateTime DateCreated { get; set; }
            public DateTime DateReceived { get; set; }
            public DownloadState State { get; set; }
            public string Task { get; set; }
            public bool Removable { get; set; }
            public long Size { get; set; }
            /// <summary>
            /// Holds the templates, rules and commands found using the file, in the same shape that
            /// JsonFileModel uses.
            /// </summary>
            public JsonDeleteFileModel DeleteTried { get; set; }
        }

        #endregion
        #endregion

        /* *********************************
         * Files lib
         * ******************************/

        #region Scope Data
        public enum DownloadState
        {
            Waiting = 0,
            InProgress = 1,
            Available = 2,
            Error = -1
        }

        public class JsonFileModel
        {
            public int Id { get; set; }
            public Guid Guid { get; set; }
            public string Filename { get; set; }
            public string Description { get; set; }
            public DateTime DateCreated { get; set; }
            public long Progress { get; set; }
            public bool Removable { get; set; }
            public long Size { get; set; }

            public JsonDeleteFileModel DeleteTried { get; set; }
            public string Tree { get; set; }
            public string Checksum { get; set; }
        }

        public class JsonTaskWithFileInUse
        {
            /// <summary>
            /// Lower-case property names are written into JSON exactly as spelled; dateStart is a
            /// string, so the date must be formatted before it is assigned.
            /// </summary>
            public String name { get; set; }
            public int id { get; set; }
            public string dateStart { get; set; }
            public string state { get; set; }
        }

        public class JsonDeleteFileModel
        {
            /// <summary>
            /// The constructor fills all three lists, so callers can Add without checking for null;
            /// setting a property to null later undoes that.
            /// </summary>
            public List<JsonTemplateFileModel> templates { get; set; }

            public List<JsonMonitoringRuleNameAndId> rules { get; set; }
            public List<JsonTaskWithFileInUse> commands { get; set; }

            public int fileId { get; set; }

            public JsonDeleteFileModel()
            {
                templates = new List<JsonTemplateFileModel>();
                rules = new List<JsonMonitoringRuleNameAndId>();
                commands = new List<JsonTaskWithFileInUse>();
            }

            /// <summary>
            /// Groups command names under templates, matching only on name (the task argument). The
            /// first call for a name creates the entry and stores that call's id, and later calls
            /// append even if their id differs. Example: (5,"A","c1"), (5,"A","c2"), (7,"B","c3")
            /// gives A with [c1,c2] and B with [c3]; repeated command names are added again.
            /// </summary>
            internal void AddCommandToTemplate(int id, string task, string commandName)
            {
                JsonTemplateFileModel templateFile = templates.Find(x => x.name == task);
                if (templateFile != null)
                {
                    templateFile.commandNames.Add(commandName);
                    return;
                }

                // This initializer replaces the list made by the JsonTemplateFileModel constructor
                // with a fresh empty one, so the Add below still works.
                templateFile = new JsonTemplateFileModel { id = id, name = task, commandNames = new List<string>() };
                templateFile.commandNames.Add(commandName);
                templates.Add(templateFile);
            }
        }

        public class JsonTemplateFileModel
        {
            public String name { get; set; }
            public int id { get; set; }

            public IList<string> commandNames { get; set; }

            /// <summary>
            /// Starts commandNames empty so AddCommandToTemplate can append to a template built any
            /// way.
            /// </summary>
            public JsonTemplateFileModel()
            {
                this.commandNames = new List<string>();
            }
        }

        #endregion

        #region Monitoring rules

        /* *********************************
         * Monitoring rules
         * ******************************/
        #region Scope Data

        public class JsonMonitoringRuleModel
        {
            public Int32 Id { get; set; }
            public DateTime DateStart { get; set; }
            public Guid Guid { get; set; }
            public String Name { get; set; }
            public int Template { get; set; }
            public String TemplateName { get; set; }
            public bool Enable { get; set; }
            public String GroupsGranted { get; set; }
            public String GroupsLocked { get; set; }
            public String GroupsLockedName { get; set; }
            public IList<JsonMonitoringConditionTriggerModel> ConditionTriggers { get; set; }

            public String Devices { get; set; }
            public int Severity { get; set; }
            /// <summary>
            /// Frequency and Unit form a count-and-unit pair, as do FrequencyFailure and
            /// UnitFailure; units travel as plain ints.
            /// </summary>
            public int Frequency { get; set; }
            public int Unit { get; set; }
            public int FrequencyFailure { get; set; }
            public int UnitFailure { get; set; }
            public bool EvaluateOr { get; set; }

            #region Alert settings - opening and closing
            /// <summary>
            /// The alert lists mirror IncidentNotificationDetails, but carry ids as int arrays and
            /// email addresses as one string. Only opening has file retrieval fields, just as only
            /// the opened details class adds a member.
            /// </summary>
            public bool APOnOpening { get; set; }
            public bool APOnClosing { get; set; }
            public int[] APOnOpeningMailingLists { get; set; }
            public string APOnOpeningEmailAddresses { get; set; }
            public int[] APOnOpeningCustomFields { get; set; }
            public int[] APOnClosingMailingLists { get; set; }
            public string APOnClosingEmailAddresses { get; set; }
            public int[] APOnClosingCustomFields { get; set; }
            public int APOnOpeningRetrieveType { get; set; }
            public string APOnOpeningFile { get; set; }
            public bool APOnOpeningCompress { get; set; }
            public bool APOnOpeningRetrieveFileOrDirectory { get; set; }
            #endregion

            public bool Editable { get; set; }
            public bool GlpiOnOpening { get; set; }
            public bool GlpiOnClosing { get; set; }
        }

        public class FavoriteTemplateModel
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
        }

        public class JsonMonitoringRuleModelSingleView
        {
            public Int32 Id { get; set; }
            public DateTime DateStart { get; set; }
            public Guid Guid { get; set; }
            public String Name { get; set; }
            public bool Enable { get; set; }
            /// <summary>
            /// Severity is a string here, whereas JsonMonitoringRuleModel carries it as an int.
            /// </summary>
            public String Severity { get; set; }
            public string AlertType { get; set; }
            public bool IsInIncident { get; set; }
        }


        public class JsonMonitoringConditionTriggerModel
        {
            public int Id { get; set; }
            public String Operator { get; set; }
            public String Params { get; set; }
            public String Property { get; set; }
            public String Value { get; set; }
            public bool Invert { get; set; }
            public int ScriptId { get; set; }
            public String ScriptName { get; set; }
            public int NbOfChecking { get; set; }
            public int Frequency { get; set; }
            public int FrequencyUnit { get; set; }

            /// <summary>
            /// A structured form of the Property, Operator and Value strings above, given as
            /// localization keys and values.
            /// </summary>
            public ConditionTriggerExpression Expression { get; set; }
        }
        public class JsonMonitoringRuleDevice
        {
            public String HostName { get; set; }
            public String IpAddress { get; set; }
        }
        public class ConditionTriggerExpression
        {
            public string PropertyLocalizationKey { get; set; }
            public ConditionTriggerExpressionValue Value { get; set; }
            /// <summary>
            /// Typed object so any shape can be held, for example a
            /// ConditionTriggerExpressionEventParams.
            /// </summary>
            public object Parameters { get; set; }
            public string[] Operator { get; set; }
        }

        public class ConditionTriggerExpressionValue
        {
            public string LocalizationKey { get; set; }
            public object Value { get; set; }
        }

        /// <summary>
        /// A named list of tuples; Json.NET writes each entry as an object with Item1 and Item2
        /// properties.
        /// </summary>
        public class ConditionTriggerExpressionEventParams : List<Tuple<string, ConditionTriggerExpressionValue>>
        {

        }

        #endregion

        #endregion

        [HttpGet]
        [Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetScheduledIntervalConfiguration(Guid taskId)
        {
            // An empty GUID is rejected before any database call, with the same key used for a
            // wrong configuration type, so the client gets one message.
            if (taskId == Guid.Empty)
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }

            // Nothing is written here, so the transaction is marked read-only before either DAO is
            // created.
            Transaction.IsReadOnly = true;
            var configuration = daoFactory.CreateDaoSchedulingConfiguration(Transaction).Get(taskId);

            // The type pattern is false for null as well, so a missing configuration and a
            // non-interval one both throw here.
            if (!(configuration is SchedulingIntervalConfiguration config))
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }

            // The task is looked up by the configuration's EntityId, not by taskId, and is used
            // only to build the display name.
            var task = daoFactory.CreateDaoScheduledTask(Transaction).Get(config.EntityId);
            // Scope reduces the granted groups to their ids, and TemplateId stays null when no
            // template is set. A blank or whitespace timezone becomes null, so the client sees no
            // value instead of an empty string; Formatting.None gives compact JSON.
            return new JsonNetResult(
                new Models.Library.IntervalTaskInfo
                {
                    Enabled = config.Enabled,
                    Interval = config.Interval,
                    IntervalUnit = config.IntervalUnit,
                    Scope = config.GroupsGranted.Select(x => x.Id).ToArray(),
                    TaskId = config.Identifier,
                    TaskName = task.GetTaskScheduledName(configuration),
                    TemplateId = config.Template?.Id,
                    Validity = config.Timeout,
                    ValidityUnit = config.TimeoutUnit,
                    StartDate = config.StartDate,
                    StopDate = config.EndDate,
                    Timezone =  !string.IsNullOrWhiteSpace(config.Timezone) ? config.Timezone : null
                }, Formatting.None);
        }
    }
}

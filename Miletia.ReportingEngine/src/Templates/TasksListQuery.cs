/*
 * Builds a reporting query template that lists assigned tasks, one group column per task
 * attribute, plus a hidden count of agent groups. The constructor fills the column list and then
 * picks a filter based on whether hidden tasks should be shown. Both filter choices exclude rows
 * whose command type is the unlistment command. The override that adds needed properties does
 * nothing here.
 */
#region using

using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

#endregion

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class TasksListQuery : ReportingQuery
    {
        #region Fields (1)

        /// <summary>
        /// Passed to the base constructor as the key of this template.
        /// </summary>
        public const string Identifier = "QueryTemplate_TasksList";

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// With the default of false, the filter also keeps only tasks whose Hidden value is "0";
        /// passing true drops that condition.
        /// </summary>
        public TasksListQuery(bool showHiddenTasks = false)
            : base(Identifier)
        {
            // Assigning replaces the whole property list. TaskId is hidden but marked IdForCount.
            // Remaining and GroupsCount are also hidden. GroupsCount is a count over the agent's
            // current groups rather than a grouping.
            Properties = new List<QueryProperty>
                             {
                                 new QueryGroup("TaskAssigned.Task.Id", "TaskId") {Hidden=true, IdForCount = true},
                                 new QueryGroup("TaskAssigned.Task.DateScheduled", "DateScheduled"),
                                 new QueryGroup("TaskAssigned.Task.DateStop", "DateStop"),
                                 new QueryGroup("TaskAssigned.Task.Recurrent", "Recurrent"),
                                 new QueryGroup("TaskAssigned.Task.Name", "TaskName"),
                                 new QueryGroup("TaskAssigned.MachineCount", "MachineCount"),
                                 new QueryGroup("TaskAssigned.Task.State", "TaskState"),
                                 new QueryGroup("TaskAssigned.Running", "Running"),
                                 new QueryGroup("TaskAssigned.Ended", "Ended"),
                                 new QueryGroup("TaskAssigned.Task.Remaining", "Remaining") {Hidden = true},
                                 new QueryGroup("TaskAssigned.Error", "Error"),
                                 new QueryGroup("TaskAssigned.Task.Acknowledgement", "Acknowledgement"),
                                 new QueryCount("TaskAssigned.Agent.Groups.CurrentGroup", "GroupsCount") {Hidden = true}
                             };
            if (!showHiddenTasks)
            {
                // Both sides must hold: the task's Hidden value must equal "0", and Inverse on the
                // right side turns it into "command type is not the unlistment command".
                Filter = new QueryFilterAnd
                             {
                                 Left = new QueryValueFilter {Property = "TaskAssigned.Task.Hidden", Value = "0", Hidden=true},
                                 Right =
                                     new QueryValueFilter
                                         {
                                             Inverse = true,
                                             Property = "Command.CommandType",
                                             Value = "Miletia.Common.Commands.Common.UnlistmentCommand",
                                             Hidden=true
                                         }
                             };
            }
            else
            {
                // Only the unlistment exclusion applies, so tasks are kept whatever their Hidden
                // value.
                Filter =
                    new QueryValueFilter
                        {
                            Inverse = true,
                            Property = "Command.CommandType",
                            Value = "Miletia.Common.Commands.Common.UnlistmentCommand",
                            Hidden = true
                        };
            }
        }

        #endregion Constructors

        #region Methods (1)

        // Public Methods (1) 

        public override void AddAutomaticallyNeededProperties()
        {
        }

        #endregion Methods
    }
}

/*
 * Builds the commands-list report query from three optional arguments. The column list is fixed.
 * The filter is a left-deep chain of QueryFilterAnd nodes: three conditions are always present, on
 * removed tasks, removed agents and one command type. Task, agent and hidden-task conditions are
 * added only when the arguments call for them. Each step reads the current Filter and wraps it as
 * Left, so conditions pile up instead of replacing each other. Every filter built here is flagged
 * Hidden.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Miletia.Common;
using Miletia.Common.Commands.Common;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    /// <summary>
    /// Commands list
    /// </summary>
    [System.Serializable]
    public class CommandsListQuery : ReportingQuery
    {
        /// <summary>
        /// Template key passed to the base constructor.
        /// </summary>
        public const string Identifier = "QueryTemplate_CommandsList";

        /// <summary>
        /// Constructor of CommandsList
        /// </summary>
        /// <param name="showHiddenTasks">Appeler true pour montrer les tâches cachées</param>
        /// <param name="taskId">Appeler avec un id de tâche pour ne visualiser que celles de celle-ci</param>
        public CommandsListQuery(bool showHiddenTasks = false, int taskId = 0, Guid? agentIdentifier = null): base(Identifier)
        {
            // Id is the only column flagged IdForCount. Several columns, such as TaskId,
            // AgentIdentifier, AgentGroup and TaskIsFinished, are still selected but flagged
            // Hidden.
            Properties = new List<QueryProperty>()
            {
                new QueryProperty("Id", "Id") { IdForCount = true, Hidden = true},
                new QueryProperty("TaskAssigned.Task.DateScheduled", "TaskDateScheduled"),
                new QueryProperty("TaskAssigned.Task.DateStop", "TaskDateStop"){ Hidden = true },
                new QueryProperty("TaskAssigned.Agent.MachineName", "Hostname"),
                new QueryProperty("TaskAssigned.Agent.Groups.CurrentGroupName", "AgentGroupName"),
                new QueryProperty("TaskAssigned.Agent.AgentIdentifier", "AgentIdentifier") { Hidden = true },
                new QueryProperty("TaskAssigned.Agent.IpAddress", "IpAddress"),
                new QueryProperty("Command.Name", "Command"),
                new QueryProperty("ReceivedDate", "DateStart"),
                new QueryProperty("ResponseDate", "DateStop"),
                new QueryProperty("CommandState", "ResponseState"),
                new QueryProperty("CommandResult", "CommandResult"),
                new QueryProperty("TaskAssigned.Task.Id", "TaskId") {Hidden=true},
                new QueryProperty("TaskAssigned.Task.Name", "TaskName"),
                new QueryProperty("TaskAssigned.Agent.Groups.CurrentGroup", "AgentGroup" ) { Hidden = true },
                new QueryProperty("TaskAssigned.Task.State", "TaskState"),
                new QueryProperty("TaskAssigned.Task.IsFinished", "TaskIsFinished" ) { Hidden = true  }
            };



            // Keeps commands whose agent has Removed equal to "0". Like the other fixed filters
            // here, the value is written as a string.
            IQueryFilter agentRemovedFilter = new QueryValueFilter()
            {
                Property = "TaskAssigned.Agent.Removed",
                Value = "0",
                Hidden = true
            };            

            // Same test on the Removed field of the task.
            IQueryFilter taskRemovedFilter = new QueryValueFilter()
            {
                Property = "TaskAssigned.Task.Removed",
                Value = "0",
                Hidden = true
            };

            // Inverse is set on an equality test between Command.CommandType and a full type name.
            // That name is written as a string literal, not as a typeof reference.
            IQueryFilter hideUnlistementCommands = new QueryValueFilter()
            {
                Inverse = true,
                Property = "Command.CommandType",
                Value = "Miletia.Common.Commands.Common.UnlistmentCommand",
                Hidden = true
            };

            // Starts the chain as (taskRemoved AND command-type test).
            Filter = new QueryFilterAnd() { Left = taskRemovedFilter, Right = hideUnlistementCommands };
            // Reads the Filter assigned just above, so it must run after that line. The result is
            // ((taskRemoved AND command-type test) AND agentRemoved).
            Filter = new QueryFilterAnd() { Left = Filter, Right = agentRemovedFilter };            

            // Zero means no task restriction, so a task whose Id is 0 can't be selected through
            // this argument. With taskId = 42, the condition TaskAssigned.Task.Id = 42 is added.
            if(taskId != 0)
            {
                // Here Value is the int taskId itself, unlike the string literals used in the
                // fixed filters.
                IQueryFilter id = new QueryValueFilter() { Property = "TaskAssigned.Task.Id", Value = taskId, Hidden = true };
                Filter = new QueryFilterAnd() { Left = Filter, Right = id };
            }

            // A null agentIdentifier leaves every agent in; a value adds one more condition.
            if(agentIdentifier != null)
            {
                // Compares against the unwrapped Guid rather than a string.
                IQueryFilter agent = new QueryValueFilter() { Property = "TaskAssigned.Agent.AgentIdentifier", Value = agentIdentifier.Value, Hidden = true };
                Filter = new QueryFilterAnd() { Left = Filter, Right = agent };
            }

            // By default, with showHiddenTasks false, only tasks whose Hidden field is "0" are
            // kept. Passing true skips this condition.
            if (!showHiddenTasks)
            {
                IQueryFilter hiddenTasks = new QueryValueFilter()
                {
                    Property = "TaskAssigned.Task.Hidden",
                    Value = "0",
                    Hidden = true
                };

                // Example with taskId 42, no agent and showHiddenTasks false: Filter ends as
                // ((((taskRemoved AND command-type test) AND agentRemoved) AND Task.Id = 42) AND
                // Task.Hidden = "0").
                Filter = new QueryFilterAnd() { Left = Filter, Right = hiddenTasks };
            }
        }
    }
}

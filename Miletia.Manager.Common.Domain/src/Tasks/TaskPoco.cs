using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miletia.Manager.Common.Domain.Tasks
{
    #region #region TaskPoco

    /// <summary>
    /// Entity to store informations on tasks
    /// </summary>
    [Serializable]
    public class TaskPoco : Entity
    {
        /// <summary>
        /// Overall state of a task. Values are stored, so the members must not be reordered.
        /// </summary>
        public enum TaskResponseState
        {
            Published,
            Failed,
            Scheduled,
            Processing,
            Completed,
            Stopped,
            UnPersisted,
            PartialFailed,
            Obsolete,
            // Names used by callers for the stored states above: the task engine (Miletia.Manager) stores
            // Published while no agent has answered, Processing while some have, then Completed,
            // Failed or PartialFailed; the publisher (Miletia.SchedulingEngine) stores Scheduled for a later start and
            // Published when it is due; pausing stores Stopped.
            SCHEDULED = Scheduled,
            STOPPED = Stopped,
            NotPersisted = UnPersisted,
            Running = Processing,
            ObsoleteExecution = Obsolete,
            Pending = Published,
            NotAvailable = Obsolete,
            Waiting = Scheduled,
            NOT_RUNNING = Published,
            InProgress = Processing,
            CANCELED = Stopped,
            WaitingForAgent = Scheduled,
            Success = Completed,
            Progressing = Processing,
            Paused = Stopped,
            Failure = Failed,
            Expired = Obsolete,
            Warning = Completed,
            WaitingExecution = Published,
            Planified = Scheduled,
            NotifyEndWithoutError = Completed,
            NotifyEndWithError = Failed,
            Future = Scheduled,
            FinishedSuccess = Completed,
            FinishedError = Failed,
            Finished = Completed,
            Executed = Completed,
            Error = Failed,
            Ended = Completed,
            Started = Processing,
            Created = Published,
            ForwardingWait = Scheduled,
            Processed = Processing,
            CompleteWithWarnings = Completed,
            // States the stored ones lack, numbered after them.
            Ready = 19,
            None = 22,
            Closed = 25,
            TimeOut = 28,
            STOPPING = 29,
            Restarted = 30,
            OutOfSchedulingWindow = 32,
            Draft = 42,
            Disregarded = 43,
            Disabled = 44,
            Datanull = 50,
            RUNNING = Running,
            WAITING = Waiting,
            INPROGRESS = InProgress,
            FINISHED = Finished
        }

        #region #region Properties

        /// <summary>
        /// Get or set the Task name
        /// </summary>
        /// <example>InventoryUpdate</example>
        public virtual string Name { get; set; }

        /// <summary>
        /// Get or set the Task localized name
        /// </summary>
        public virtual string LocalizedName { get; set; }

        /// <summary>
        /// Get or set the date scheduled when the task have to executed
        /// </summary>
        public virtual DateTime DateScheduled { get; set; }

        /// <summary>
        /// Gets or sets the date when the task should no longer be processed.
        /// </summary>
        public virtual DateTime DateEnd { get; set; }

        /// <summary>
        /// Gets or sets the agents assigned to this task.
        /// </summary>
        [NotReportingExportable]
        public virtual IList<TaskAssignedPoco> AssignedAgents { get; set; }

        /// <summary>
        /// Gets or sets the commands assigned to this task.
        /// </summary>
        public virtual IList<CommandPoco> Commands { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this task is removed.
        /// </summary>
        public virtual bool Removed { get; set; }

        /// <summary>
        /// Get or set the Task stop date, could be an aggregate distribution value
        /// </summary>
        public virtual DateTime DateStop { get; set; }

        /// <summary>
        /// Get or set the Task groups.
        /// </summary>
        public virtual string Planification { get; set; }

        /// <summary>
        /// Gets or sets the number of agents the task remains on.
        /// </summary>
        [NotReportingExportable]
        public virtual int Remaining { get; set; }

        /// <summary>
        /// Get or set the Task status.
        /// </summary>
        public virtual TaskResponseState State { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the task is in acknowledgement mode.
        /// </summary>
        public virtual bool Acknowledgement { get; set; }

        public virtual bool Hidden { get; set; }

        /// <summary>
        /// Gets or set the version of the task (generated by nHibernate)
        /// </summary>
        public virtual long Version { get; set; }

        [NotReportingExportable]
        public virtual TemplatePoco TemplateSource { get; set; }

        /// <summary>
        /// Gets the groups the task was assigned to (null if task does not originates from the groups feature).
        /// </summary>
        [NotReportingExportable]
        public virtual string GroupNotification { get; set; }

        #endregion

        #region #region Publisher properties

        /// <summary>
        ///     Identifier of the publisher that created this task.
        ///     It can be 0 if the app is un-persisted but this case should not
        ///     happend because after a task is published the task is returned
        ///     with its entity id. We lazily don't publish 0 task to the db.
        ///     The int should have been SystemDbId (PersistenceConstant) but it's not available from here.
        /// </summary>
        public virtual int PublisherId { get; set; }

        /// <summary>
        ///     Type of the task that create this publication.
        /// </summary>
        public virtual PublisherType PublisherType { get; set; }

        #endregion

        #region #region Ctor

        /// <summary>
        /// Sets DateScheduled to UTC now, trimmed by GetPreciseDate, and DateStop to MinValue,
        /// which stands for no stop yet.
        /// </summary>
        public TaskPoco()
        {
            Commands = new List<CommandPoco>();
            AssignedAgents = new List<TaskAssignedPoco>();
            Name = string.Empty;
            // Trimmed to the second so the server and agent times match, e.g. 10:15:42.731 becomes
            // 10:15:42.
            DateScheduled = Miletia.Common.Utils.Utils.GetPreciseDate(DateTime.UtcNow); //Round to the last second to keep it theorically synchronized with agent side.
            DateStop = DateTime.MinValue;
        }

        /// <summary>
        /// Adds the given command object itself; it gets no new Guid or WebGuid here.
        /// </summary>
        public TaskPoco(CommandPoco command) : this()
        {
            Commands.Add(command);
        }

        /// <summary>
        /// Copies only Name and commands from the template; TemplateSource stays unset.
        /// </summary>
        public TaskPoco(TemplatePoco template) : this()
        {
            Name = template.Name;
            LoadCommands(template);
        }

        #endregion

        #region #region Helpers

        /// <summary>
        /// Gives each command a new Guid and a clone of the BinaryCommand, so setting WebGuid
        /// leaves the source task's command object unchanged.
        /// </summary>
        protected void LoadCommands(TaskPoco task)
        {
            foreach (CommandPoco command in task.Commands)
            {
                var newCommand = new CommandPoco
                {
                    Guid = Guid.NewGuid(),
                    BinaryCommand = Miletia.Common.Utils.Utils.Clone(command.BinaryCommand),
                    CommandType = command.BinaryCommand.GetType().ToString()
                };
                newCommand.BinaryCommand.WebGuid = newCommand.Guid;
                Commands.Add(newCommand);
            }
        }

        /// <summary>
        /// Returns clones, so callers can change the commands without touching this task's stored
        /// commands.
        /// </summary>
        public virtual List<ICommand<IModelCommand>> GetBinaryCommands()
        {
            var list = new List<ICommand<IModelCommand>>();
            foreach (CommandPoco pocoCommand in Commands)
            {
                var command = Miletia.Common.Utils.Utils.Clone(pocoCommand.BinaryCommand);
                list.Add(command);
            }
            return list;
        }

        public virtual List<T> GetBinaryCommands<T>() where T : class, ICommand<IModelCommand>
        {
            var list = new List<T>();
            // Keeps only commands whose BinaryCommand is T; a task with none returns an empty
            // list.
            foreach (CommandPoco pocoCommand in Commands.Where(x => x.BinaryCommand is T))
            {
                T command = Miletia.Common.Utils.Utils.Clone(pocoCommand.BinaryCommand) as T;
                list.Add(command);
            }
            return list;
        }

        #endregion
    }
    #endregion
}

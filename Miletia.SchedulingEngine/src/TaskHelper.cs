/*
 * Holds the two task state changes that TaskJob runs once a task's stop or scheduled date is
 * reached. Each opens its own transaction and reloads the task by id, so it acts on the current
 * stored state rather than on the record captured when the job was queued. It then checks that the
 * change still applies and returns early if not, updates the task, and registers a handler that
 * runs only after commit. It runs the notification triggers inside the same transaction and
 * commits. The session is closed in finally on every path, including early returns and exceptions.
 */
using System;
using System.Linq;
using Miletia.Async;
using Miletia.Async.EventArgs;
using NHibernate;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.SchedulingEngine
{
    public static class TaskHelper
    {
        #region Fields

        /// <summary>
        /// One factory is shared by both methods and every call of them.
        /// </summary>
        private static readonly DaoFactory _daoFactory = new DaoFactory();

        #endregion

        #region Methods

        internal static void SetTaskToObsolete(TaskPoco task, ILogger logger)
        {
            var transaction = _daoFactory.CreateDaoTransaction();

            try
            {
                transaction.Begin(false);

                var taskDao = _daoFactory.CreateDaoTask(transaction, logger);
                task = taskDao.Get(task.Id);

                var responseDao = _daoFactory.CreateDaoCommandResponse(transaction);

                // All is true on an empty agent list, so a task with no assigned agents is left
                // unchanged.
                var allTasksDone = task.AssignedAgents.All(x => !x.Waiting && !x.Running);

                if (allTasksDone)
                {
                    // Returning here skips Commit; finally still closes the session.
                    return;
                }

                // A stop date still ahead, for example after a change since the job was queued,
                // leaves the task alone.
                if (task.DateStop > DateTime.UtcNow)
                {
                    return;
                }

                task.State = TaskPoco.TaskResponseState.Obsolete;

                // Only responses still Pending become TimedOut; responses in any other state keep
                // theirs.
                var responses = responseDao.GetAllFromTask(task).Where(x => x.ResponseState == ResponseState.Pending);

                foreach (var response in responses)
                {
                    response.ResponseState = ResponseState.TimedOut;
                }

                // Registered before Commit and run only once it succeeds, so the log and the list
                // refresh never report a change that was not committed.
                transaction.TransactionCommitted += () =>
                {
                    logger.Info($"Task '{TaskUtils.GetName(task)}' (id:{task.Id}) has been set to obsolete");

                    AsyncRequestEngine.Instance.RefreshTasksList(TaskType.Published);
                };

                taskDao.Update(task);

                // Launch of the notifications triggers
                Publisher.CreateAndPerformTaskDataTrigger(
                    task: task,
                    taskAssigned: null,
                    triggerType: TriggerType.OnTaskMarkAsObsolete,
                    transaction: transaction);

                // If Commit throws, the handler above does not run and the exception propagates
                // after the session is closed.
                transaction.Commit();
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        internal static void SetTaskToPublished(TaskPoco task, ILogger logger)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            var taskId = task.Id;
            var transaction = _daoFactory.CreateDaoTransaction();

            try
            {
                transaction.Begin(false);

                var dao = _daoFactory.CreateDaoTask(transaction, logger);
                // Reloaded by id; a task deleted since the job was queued comes back null and is
                // reported below.
                task = dao.Get(taskId);

                if (task == null)
                {
                    throw new ObjectNotFoundException(taskId, typeof(TaskPoco));
                }

                // Only Scheduled tasks move on, so a second firing for a task already Pending does
                // nothing.
                if (task.State != TaskPoco.TaskResponseState.Scheduled)
                {
                    return;
                }

                // A scheduled date still ahead means the job fired early for the current data, so
                // nothing changes.
                if (task.DateScheduled > DateTime.UtcNow)
                {
                    return;
                }

                // DateTime.MinValue is let through as having no stop date; any other stop date
                // already reached blocks publishing.
                if (task.DateStop <= DateTime.UtcNow && task.DateStop != DateTime.MinValue)
                {
                    return;
                }

                task.State = TaskPoco.TaskResponseState.Pending;
                dao.Update(task);

                // ToList fixes the agent identifiers now, so the post-commit handler works from
                // this list.
                var agentIdentifiers = task
                    .AssignedAgents
                    .Select(x => x.Agent.AgentIdentifier)
                    .ToList();

                transaction.TransactionCommitted += () =>
                {
                    // Runs only after commit, so syncs for these agents start only once the
                    // Pending state is stored.
                    Publisher.DoProcessSyncs(agentIdentifiers);

                    logger.Info($"Task '{TaskUtils.GetName(task)}' (id:{task.Id}) has been set to published");

                    AsyncRequestEngine.Instance.RefreshTasksList(TaskType.Published);
                };

                // Launch of the notifications triggers
                Publisher.CreateAndPerformTaskDataTrigger(
                    task: task,
                    taskAssigned: null,
                    triggerType: TriggerType.OnTaskMarkAsPublish,
                    transaction: transaction);

                // As in SetTaskToObsolete, a failing Commit skips the handler and propagates after
                // the session is closed.
                transaction.Commit();

            }
            finally
            {
                transaction.CloseSession();
            }
        }

        #endregion
    }
}

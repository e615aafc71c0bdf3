/*
 * Serves as the pulse observer for the manager's task queue. On each run it opens a new DAO
 * transaction, has a TaskUtils built on that transaction and the shared executor process the
 * queue, then closes the session. Its success hook asks the async engine to refresh the
 * remote-command task list and the command list.
 */
using System;

using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Manager.Pulse;
using Miletia.Common.PulseEngine;
using Miletia.Dao;
using Miletia.Manager.Engine;

namespace Miletia.Manager.Dispatcher.Pulse
{
    public class PublishedTaskObserver : ObserverServer
    {
        protected readonly IExecutor executor;
        private TaskUtils taskUtils;

        public override int Ratio
        {
            // The ratio is read through GetRatio using this key, falling back to 6.
            get { return GetRatio("PULSE.TASK.RATIO" , 6); }
            set { RatioValue = value; }
        }

        protected override ExecutePulse ExecutionMethod
        {
            get
            {
                return UpdateManagerTaskList;
            }
        }

        public PublishedTaskObserver(IExecutor executor)
        {
            this.executor = executor;
        }

        public bool UpdateManagerTaskList()
        {
            // transaction and factory are inherited fields. Each run replaces the transaction, and
            // the finally block closes its session even when processing throws.
            transaction = factory.CreateDaoTransaction();
            try
            {
                // A new TaskUtils is created on every run so that it is bound to this run's
                // transaction. Subclasses can supply another through the virtual GetTaskUtils.
                this.taskUtils = GetTaskUtils();
                bool @return = taskUtils.GetTasksQueue();
                return @return;
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        protected virtual TaskUtils GetTaskUtils()
        {
            return new TaskUtils(this.executor, factory, transaction);            
        }

        protected override void ManageCometEventWhenTickIsSuccessful()
        {
            this._asyncEngine.RefreshTasksList(Async.EventArgs.TaskType.RemoteCommand);
            this._asyncEngine.RefreshCommandsList(); 
        }
    }
}

/*
 * Delayed subscription typed to TasksListEventArgs; its constructor binds it to
 * AsyncEventType.LogTasks, and it adds no state of its own.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;

namespace Miletia.Async
{
    internal class TasksListSubscription : DelayedSubscription<TasksListEventArgs>
    {
        /// <summary>
        /// TasksListSubscription ctor.
        /// </summary>
        public TasksListSubscription()
            : base(AsyncEventType.LogTasks)
        {
        }
    }
}

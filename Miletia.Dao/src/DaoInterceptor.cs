/*
 * Queues actions during an NHibernate session and runs them only after a commit, each on its own
 * named thread. After a rollback all queued actions are dropped. A lock guards the queue, since
 * actions can be added and drained on different threads.
 */
using System.Collections.Generic;
using Miletia.Common.Logging;
using Miletia.Common.ThreadUtils;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Common;
using Transaction = NHibernate.Transaction.AdoTransaction;

namespace Miletia.Dao
{
    public sealed class DaoInterceptor : NHibernate.EmptyInterceptor
    {
        private readonly ILogger _logger;

        private readonly object _locker = new object();

        private readonly IList<IInterceptorAction> _actions = new List<IInterceptorAction>();

        public DaoInterceptor()
        {
            _logger = Logger.GetLogger(this);
        }

        public void AddInterceptorAction(IInterceptorAction action)
        {
            lock (_locker)
            {
                _actions.Add(action);
            }
        }

        public override void AfterTransactionCompletion(NHibernate.ITransaction tx)
        {
            // After a rollback the queued actions are discarded, so they never run after a later
            // unrelated commit on this interceptor.
            if (tx == null)
            {
                // A null transaction leaves the queue untouched, so its actions wait for the next
                // completed transaction.
                return;
            }

            if (!tx.WasCommitted)
            {
                lock (_locker)
                {
                    _actions.Clear();
                }
                return;
            }

            lock (_locker)
            {
                foreach (var action in _actions)
                {
                    var actionType = action.GetType().Name;
                    // Threads are named from type and action name; for example, type Foo and name
                    // bar give "Foo_bar". The actions run off the completing thread.
                    var thread = ThreadManager.CreateThread(action.Do, actionType + "_" + action.Name, true);
                    _logger.Info($"Start thread to execute {actionType} for {action.Name}");
                    thread.Start(true);
                }

                // Clearing inside the same lock means each queued action is started once.
                _actions.Clear();
            }
        }
    }
}

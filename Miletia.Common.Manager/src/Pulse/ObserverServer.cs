/*
 * Base for tick-driven observers that may hold a DAO transaction; it closes that transaction's
 * session after each tick, whether the tick succeeds, fails or throws. Derived classes supply the
 * success hook, which runs before the session is closed, so it can still use the transaction. The
 * constructor installs a fresh DaoFactory and takes the shared AsyncRequestEngine instance, and
 * SetDaoFactory lets callers swap the factory afterwards.
 */
using System;
using Miletia.Common.Logging;
using Miletia.Common.PulseEngine;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Inventory;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Async;

namespace Miletia.Common.Manager.Pulse
{
    public abstract class ObserverServer : BaseObserver
    {
        protected Miletia.Dao.DaoTransaction transaction { get; set; }

        protected Miletia.Dao.DaoFactory factory { get; set; }

        protected readonly AsyncRequestEngine _asyncEngine;

        protected abstract void ManageCometEventWhenTickIsSuccessful();

        protected ObserverServer()
        {
            SetDaoFactory(new DaoFactory());

            _asyncEngine = AsyncRequestEngine.Instance;
        }

        public void SetDaoFactory(DaoFactory daoFactory)
        {
            factory = daoFactory;

        }

        protected override void OnTickSuccess()
        {
            // Runs first so the derived hook still sees an open transaction; the session is closed
            // only after the base handling has run.
            ManageCometEventWhenTickIsSuccessful();
            base.OnTickSuccess();

            if (transaction != null && !transaction.IsClosed)
            {
                transaction.CloseSession();
            }
        }

        protected override void OnTickFailure()
        {
            base.OnTickFailure();

            if (transaction != null && !transaction.IsClosed)
            {
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Sealed, so derived classes cannot skip closing the session before the base exception
        /// handling runs.
        /// </summary>
        protected sealed override void ExceptionCatched(Exception exception)
        {
            if (transaction != null && !transaction.IsClosed)
            {
                transaction.CloseSession();
            }
            base.ExceptionCatched(exception);
        }
    }
}

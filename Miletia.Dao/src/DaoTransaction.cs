/*
 * Wraps one NHibernate unit of work: a regular or a stateless session, plus the single transaction
 * begun on one of them. Begin, BeginWithIsolation and BeginStateless call OpenSession when no
 * session is connected, and store the transaction they begin in one shared field. OpenSession gets
 * the session factory from a DAO helper. Commit and Rollback finish that stored transaction, raise
 * the matching event and, on rollback, close the regular session. A commit that fails with a
 * wrapped SqlException is retried with growing delays before the code gives up. Evict, Refresh,
 * ForceLock and the read-only setter act on the regular session, so Begin or OpenSession must have
 * run first.
 */
using System;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using NHibernate;
using NHibernate.Context;
using NHibernate.Impl;
using NHibernate.Exceptions;
using Miletia.Common.Logging;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Wrapper;

namespace Miletia.Dao
{
    public class DaoTransaction
    {
        /// <summary>
        /// Raised only after a commit succeeds, either in Commit or in RetryCommit's loop.
        /// </summary>
        public event DaoCommitHandler TransactionCommitted;
        /// <summary>
        /// Raised after the transaction has been rolled back and before the session is closed.
        /// </summary>
        public event DaoRollbackHandler TransactionRollbacked;

        /// <summary>
        /// The regular and stateless paths share this field, so whichever Begin method ran last
        /// decides what Commit and Rollback act on.
        /// </summary>
        private ITransaction transaction;
        private ISession session;
        private IStatelessSession statelessSession;

        private IDaoHelper daoHelper;

        private IWrapperDaoHelper wrapperDaoHelper;

        /// <summary>
        /// Set by Begin(true). OpenSession passes it only to sessions that it opens itself, never
        /// to one returned by GetCurrentSession.
        /// </summary>
        public DaoInterceptor Interceptor
        {
            get; private set;
        }

        public ITransaction Transaction
        {
            get { return transaction; }
        }

        public virtual ISession Session
        {
            get { return session; }
        }

        public IStatelessSession StatelessSession
        {
            get { return statelessSession; }
        }

        public bool IsReadOnly { get; set; }

        #region Init
        /// <summary>
        /// OpenSession asks wrapperDaoHelper for the helper when one is set, and otherwise uses the
        /// helper given to the other constructor.
        /// </summary>
        public DaoTransaction()
        {
            this.wrapperDaoHelper = new WrapperDaoHelper();
        }

        /// <summary>
        /// wrapperDaoHelper stays null here, so OpenSession uses the given helper unless
        /// SetWrapperDaoHelper supplies one.
        /// </summary>
        public DaoTransaction(DaoHelper daoHelper)
        {
            this.daoHelper = daoHelper;
        }
        #endregion

        public virtual void Begin(bool needInterceptor = false)
        {
            if(needInterceptor)
            {
                // A new interceptor is created on each such call, and the session is closed so
                // that a later OpenSession creates one that carries this interceptor.
                this.Interceptor = new DaoInterceptor();
                this.CloseSession();
            }
            // An active transaction is reused rather than replaced, so repeated Begin calls share
            // one transaction. A new one starts only when none exists or the last one has ended.
            if(this.transaction == null || !this.transaction.IsActive)
                this.transaction = this.BeginTransaction();
        }

        public virtual void BeginWithIsolation(IsolationLevel isolationLevel)
        {
            // Unlike Begin, this method treats an active transaction as an error instead of
            // reusing it.
            if (this.transaction != null && this.transaction.IsActive)
                throw new InvalidOperationException("A transaction is already active.");

            if (this.session == null || !this.session.IsConnected)
                this.OpenSession(false);
            
            // Unlike BeginTransaction, there is no interrupt retry or logging here, so a failure
            // reaches the caller directly.
            this.transaction = this.session.BeginTransaction(isolationLevel);
        }

        public void BeginStateless()
        {
            if (this.transaction == null || !this.transaction.IsActive)
                this.transaction = this.BeginStatelessTransaction();
        }

        public virtual bool Commit() => this.Commit(null);

        public virtual bool Commit(ILogger logger)
        {
            if (logger == null)
                logger = Logger.GetLogger(this);

            // With no transaction, or one that has already finished, Commit returns false and does
            // nothing, so a second Commit also returns false.
            if (this.transaction == null || !this.transaction.IsActive || this.transaction.WasCommitted || this.transaction.WasRolledBack)
                return false;

            bool commited = false;

            try
            {
                this.transaction.Commit();
                this.TransactionCommitted?.Invoke();
                commited = true;
            }
            catch (StaleObjectStateException ex)
            {
                logger.Error(ex);
                // A StaleObjectStateException is rolled back and rethrown as VersionException, so
                // the caller gets an exception rather than a false result.
                this.Rollback();
                throw new VersionException(ex);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                bool doRollback = true;
                // Only a failure that wraps a SqlException is retried. RetryCommit clears
                // doRollback when a retry commits; otherwise the transaction is rolled back and
                // Commit returns false.
                if (ex.InnerException is SqlException)
                    commited = RetryCommit(ref doRollback, logger);

                if(doRollback) this.Rollback();
            }

            return commited;
        }

        /// <summary>
        /// Each pass sleeps count seconds and then commits again: 1 s, 2 s, up to 6 s. A
        /// SqlException, thrown directly or as an inner exception, leaves cont true on passes 1 to
        /// 5, and only numbers 1205 and 1213 are logged. The sixth failure therefore stops the loop
        /// after 21 s of sleeping in total and sets doRollback. Any other exception stops the loop
        /// at once and asks for a rollback.
        /// </summary>
        private bool RetryCommit(ref bool doRollback, ILogger logger)
        {
            int count = 0;
            bool cont = true;
            bool commited = false;
            do
            {
                count++;
                
                try
                {
                    Thread.Sleep(count * 1000);
                    this.transaction.Commit();
                    this.TransactionCommitted?.Invoke();
                    doRollback = false;
                    cont = false;
                    commited = true;
                }
                catch (Exception wrapped) when ((wrapped as SqlException ?? wrapped.InnerException) is SqlException sqlEx)
                {
                    if (count <= 5)
                    {
                        switch (sqlEx.Number)
                        {
                            case 1205:
                            case 1213:
                                cont = true;
                                logger.Error(sqlEx);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        cont = false;
                        doRollback = true;
                    }
                }
                catch (Exception exx)
                {
                    logger.Error(exx);
                    cont = false;
                    doRollback = true;
                }
            }
            while (cont);

            return commited;
        }

        public void ForceLock(Object obj)
        {
            try
            {
                // LockMode.Force locks obj and forces a version increment on it. A failure is
                // logged here and not rethrown.
                this.Session.Lock(obj, LockMode.Force);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
        }

        public void Rollback()
        {
            // Acts only on an active transaction that has not been rolled back and whose regular
            // or stateless session is still connected. Otherwise nothing happens: no event is
            // raised and the session stays open.
            if (this.transaction != null && this.transaction.IsActive && !this.transaction.WasRolledBack && (this.Session?.IsConnected == true || this.statelessSession?.IsConnected == true))
            {
                try
                {
                    this.transaction.Rollback();
                    Logger.GetLogger(this).Error("Transaction was rollback.");
                    this.TransactionRollbacked?.Invoke();

                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this).Error(ex);
                }
                finally
                {
                    // Runs even when the rollback throws. It closes only the regular session,
                    // never the stateless one.
                    this.CloseSession();
                }
            }
        }

        /// <summary>
        /// Opens with ReadUncommitted isolation. A failure other than an interrupt is logged and
        /// rethrown to Begin's caller.
        /// </summary>
        private ITransaction BeginTransaction()
        {
            ITransaction transaction = null;
            
            try
            {
                // A missing or disconnected session is replaced through OpenSession, which first
                // tries the factory's current session.
                if (this.session == null || !this.session.IsConnected)
                    this.OpenSession();

                transaction = this.session.BeginTransaction(IsolationLevel.ReadUncommitted);
            }
            catch (ADOException ex)
            {
                // Only an interrupted thread retries, recursively and with no limit; other ADO
                // errors are rethrown.
                if (ex.InnerException?.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    Logger.GetLogger(this).Error("NHibernate Session has a connection problem", ex);
                    Logger.GetLogger(this).Error("Problem during beginning new transaction, the system trying again.");
                    transaction = this.BeginTransaction();
                }
                else throw;
            }
            catch(Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                throw;
            }

            return transaction;
        }

        /// <summary>
        /// The interrupt retry here begins a regular, not stateless, transaction; any other failure
        /// reaches BeginStateless's caller.
        /// </summary>
        private ITransaction BeginStatelessTransaction()
        {
            ITransaction transaction = null;

            try
            {
                if (this.statelessSession == null || !this.statelessSession.IsConnected)
                    this.OpenSession(true);

                transaction = this.statelessSession.BeginTransaction();
            }
            catch (ADOException ex)
            {
                if (ex.InnerException?.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    Logger.GetLogger(this).Error("NHibernate Session has a connection problem", ex);
                    Logger.GetLogger(this).Error("Problem during beginning new transaction, the system trying again.");
                    transaction = this.BeginTransaction();
                }
                else throw;
            }

            return transaction;
        }

        public void Evict(object obj)
        {
            // Evict and Refresh use the regular session, which must already be open.
            this.session.Evict(obj);
        }

        public void Refresh(object obj)
        {
            this.session.Refresh(obj);
        }

        public Boolean IsClosed
        {
            // Reports false for a null session or for any other session type, so false does not
            // prove that a session is open.
            get { return this.session is AbstractSessionImpl ? ((AbstractSessionImpl)this.session).IsClosed : false; }
        }

        public bool IsActive
        {
            get { return this.transaction?.IsActive == true; }
        }

        public void SetBatchSize(int size)
        {
            
        }

        public bool DefaultReadOnly
        {
            set
            {
                // This property has only a setter, and it needs the regular session to exist.
                this.session.DefaultReadOnly = value;
            }
        }

        public virtual void OpenSession(bool stateless = false)
        {
            // When a wrapper is set, the helper is fetched again on every call and replaces the
            // one given to the constructor.
            if (wrapperDaoHelper != null)
                daoHelper = wrapperDaoHelper.GetDaoHelper();

            if (daoHelper == null)
                throw new NullReferenceException("The DAO Helper was not found");

            ISessionFactory sessionFactory = daoHelper.GetSessionFactory();

            if (sessionFactory == null)
                throw new NullReferenceException("The session factory from DAO Helper was not found");

            // The stateless path replaces only statelessSession and leaves the regular session
            // untouched.
            if (stateless)
            {
                this.statelessSession = sessionFactory.OpenStatelessSession();
                return;
            }

            try
            {
                // The factory's contextual session is tried first. If that call throws, a new
                // session is opened instead.
                this.session = sessionFactory.GetCurrentSession();
            }
            catch (Exception)
            {
                this.session = this.Interceptor != null ? sessionFactory.OpenSession(this.Interceptor) : sessionFactory.OpenSession();
            }
            finally
            {
                // Also replaces a current session that came back null or already closed.
                if (this.session == null || !this.session.IsOpen)
                    this.session = this.Interceptor != null ? sessionFactory.OpenSession(this.Interceptor) : sessionFactory.OpenSession();
            }
        }

        public void CloseStatelessSession()
        {
            // Closes only a connected stateless session, and the field still refers to it
            // afterwards.
            if (statelessSession.IsConnected)
                statelessSession.Close();
        }

        public void CloseSession()
        {
            try
            {
                // Only AbstractSessionImpl sessions are checked and closed; a null session or any
                // other implementation is left as it is.
                if (this.session is AbstractSessionImpl && !((AbstractSessionImpl)this.session).IsClosed)
                    this.session.Close();
            }
            catch (ADOException ex)
            {
                // An interrupted close is retried recursively. Any other ADO error is dropped
                // without logging.
                if (ex.InnerException.GetType() == typeof(ThreadInterruptedException))
                {
                    Logger.GetLogger(this).Error("NHibernate Session has a connection problem", ex);
                    Logger.GetLogger(this).Error("Problem during beginning new transaction, the system trying again.");
                    this.CloseSession();
                }
            }
        }

        public virtual void SetWrapperDaoHelper(IWrapperDaoHelper wrapperDaoHelper)
        {
            // Takes effect on the next OpenSession call, where it overrides the helper given to
            // the constructor.
            this.wrapperDaoHelper = wrapperDaoHelper;
        }
    }
}

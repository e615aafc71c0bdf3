/*
 * Wraps one DAO transaction around a unit of work and builds DAOs from a DaoFactory that all share
 * it. A context either owns its transaction, created and begun in the constructor, or borrows one
 * from the caller, and only an owned one is committed and closed here. Callers use it in a using
 * block and report failures through ExceptionHandled. Dispose then either commits, or logs, rolls
 * back and rethrows when AllowRethrow is set. The transaction's commit and rollback events are
 * re-raised as the context's own.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using Miletia.Common.Logging;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao
{
    public class DaoContext : IDaoContext, IDisposable
    {
        /// <summary>
        /// When true, a failed commit and an exception recorded by ExceptionHandled reach the
        /// caller after the rollback; when false they are only logged.
        /// </summary>
        public bool AllowRethrow { get; set; } = true;

        public string Name { get; set; }

        /// <summary>
        /// Reads and writes the transaction's own flag. When it is set, Commit skips the database
        /// commit but still closes an owned session.
        /// </summary>
        public bool ReadOnly
        {
            get => _daoTransaction.IsReadOnly;
            set => _daoTransaction.IsReadOnly = value;
        }

        private Exception _handledException;
        private string _messageException;

        private readonly Stopwatch _timeWatcher;
        /// <summary>
        /// True only when this context created its transaction. A borrowed transaction is never
        /// committed or closed here, so its outer owner stays in charge of it.
        /// </summary>
        private readonly bool _processTransaction;

        private readonly DaoFactory _daoFactory;
        private readonly DaoTransaction _daoTransaction;

        public DaoFactory DaoFactory => _daoFactory;

        public DaoTransaction Transaction => _daoTransaction;
        

        public event DaoCommitHandler TransactionCommitted;

        public event DaoRollbackHandler TransactionRollbacked;

        protected DaoContext(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            _timeWatcher = Stopwatch.StartNew();
            // A null transaction means this context owns one: it is created from the factory and
            // begun read-only until a caller sets ReadOnly.
            _processTransaction = daoTransaction == null;
            _handledException = null;
            _daoFactory = daoFactory ?? new DaoFactory();
            _daoTransaction = daoTransaction ?? DaoFactory.CreateDaoTransaction();

            if (_processTransaction)
            {
                _daoTransaction.IsReadOnly = true;
                _daoTransaction.Begin(false);
            }

            // Subscribers of the context hear about commits and rollbacks without reaching the
            // transaction itself.
            _daoTransaction.TransactionCommitted += () => TransactionCommitted?.Invoke();
            _daoTransaction.TransactionRollbacked += () => TransactionRollbacked?.Invoke();
        }

        protected DaoContext(bool needInterceptor = false)
        {
            AllowRethrow = true;
            _timeWatcher = Stopwatch.StartNew();
            _processTransaction = true;
            _handledException = null;
            _daoFactory = new DaoFactory();
            _daoTransaction = DaoFactory.CreateDaoTransaction();

            if (_processTransaction)
            {
                _daoTransaction.IsReadOnly = true;
                _daoTransaction.Begin(needInterceptor);
            }

            _daoTransaction.TransactionCommitted += () => TransactionCommitted?.Invoke();
            _daoTransaction.TransactionRollbacked += () => TransactionRollbacked?.Invoke();
        }

        public static DaoContext Create(
            DaoFactory daoFactory,
            DaoTransaction daoTransaction)
        {
            return new DaoContext(daoFactory, daoTransaction);
        }

        /// <summary>
        /// The initializer runs after the constructor has set read-only, so the argument wins:
        /// Create() with the default false gives a writable transaction that Dispose commits.
        /// </summary>
        public static DaoContext Create(bool readonlyTransaction = false)
        {
            return new DaoContext { ReadOnly = readonlyTransaction };
        }

        public static DaoContext CreateWithInterceptor(bool readonlyTransaction = false)
        {
            return new DaoContext(needInterceptor: true) { ReadOnly = readonlyTransaction };
        }

        public T Create<T>()
            where T : class, IDao
        {
            return DaoFactory.Create<T>(_daoTransaction);
        }

        public T Create<T>(ILogger logger)
            where T : class, IDao
        {
            return DaoFactory.Create<T>(_daoTransaction, logger);
        }

        public DaoManagerConfiguration CreateManagerConfiguration()
        {
            return DaoFactory.CreateDaoManagerConfiguration(_daoTransaction);
        }

        public DaoTaskAssigned CreateTaskAssigned()
        {
            return DaoFactory.CreateDaoTaskManager(_daoTransaction);
        }

        /// <summary>
        /// Closes an owned session at once, and Dispose later rolls back and logs instead of committing.
        /// </summary>
        public void ExceptionHandled(Exception exception, string message = null)
        {
            // For an owned transaction the session is closed at once, before Dispose later rolls
            // back.
            if (_processTransaction && Transaction != null)
            {
                Transaction.CloseSession();
            }

            _handledException = exception;
            _messageException = message;
        }

        public override string ToString()
        {
            var elapsedTime = _timeWatcher.ElapsedMilliseconds;

            // For example, Name "  Import " on a read-only context after 42 ms gives "Import (RO)
            // elapsed time : 42ms".
            return $"{Name?.Trim()} ({(ReadOnly ? "RO" : "RW")}) elapsed time : {elapsedTime}ms";
        }

        public void Commit()
        {
            // For a borrowed transaction Commit does nothing, because its owner commits it.
            if (_processTransaction)
            {
                try
                {
                    if (!ReadOnly)
                    {
                        _daoTransaction.Commit();
                    }

                    _daoTransaction.CloseSession();
                }
                catch (Exception ex)
                {
                    // The error is logged and the transaction rolled back before any rethrow, so
                    // the rollback has already happened when the caller sees the exception.
                    Logger.GetLogger(this).Error(ex);
                    _daoTransaction.Rollback();

                    if (AllowRethrow)
                    {
                        throw;
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_handledException == null)
            {
                Commit();
            }
            else
            {
                // The custom message is logged only when it has visible text. Null, empty or
                // whitespace falls back to logging the exception alone.
                if (string.IsNullOrWhiteSpace(_messageException))
                {
                    Logger.GetLogger(this).Error(_handledException);
                }
                else
                {
                    Logger.GetLogger(this).Error(_messageException, _handledException);
                }

                _daoTransaction?.Rollback();

                // Rethrowing leaves Dispose at once. For an owned transaction, ExceptionHandled
                // has already closed the session.
                if (AllowRethrow)
                {
                    throw _handledException;
                }
            }

            if (_processTransaction)
            {
                Transaction.CloseSession();
            }
        }
    }
}

/*
 * Extension methods on DaoTransaction save, update or delete one entity directly on the
 * transaction's session. Each first checks that the transaction, the entity and the session exist
 * and that the session is open, and throws before touching the session if any check fails. A
 * separate helper fills a metrics report with the user count.
 */
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.WebManager;
using NHibernate;
using System;

namespace Miletia.Dao.Repository
{
    public static class DaoUtils
    {
        private static readonly ILogger _logger;

        static DaoUtils()
        {
            _logger = Logger.GetLogger(typeof(DaoUtils));
        }

        /// <summary>
        /// Throws ArgumentNullException for a null transaction or entity, NullReferenceException
        /// when the transaction has no session, and SessionException when the session is closed;
        /// the other three extensions repeat these checks.
        /// </summary>
        public static void Save<T>(this DaoTransaction daoTransaction, T entity)
            where T : IEntity
        {
            if (daoTransaction == null)
                throw new ArgumentNullException("daoTransaction");

            if (entity == null)
                throw new ArgumentNullException("entity");

            ISession session = daoTransaction.Session;

            if (session == null)
                throw new NullReferenceException("The session of the transaction is not initialized");

            if (!session.IsOpen)
                throw new SessionException("The session is not opened");

            session.Save(entity);
        }

        /// <summary>
        /// Needs a concrete Entity, unlike the others, because it reads Id to choose between insert
        /// and update.
        /// </summary>
        public static void SaveOrUpdate<T>(this DaoTransaction daoTransaction, T entity)
            where T : Entity
        {
            if (daoTransaction == null)
                throw new ArgumentNullException("daoTransaction");

            if (entity == null)
                throw new ArgumentNullException("entity");
            ISession session = daoTransaction.Session;

            if (session == null)
                throw new NullReferenceException("The session of the transaction is not initialized");

            if (!session.IsOpen)
                throw new SessionException("The session is not opened");

            // An Id of 0 marks an unsaved entity and takes the Save path; any other value,
            // including a negative one, goes to Update.
            if (entity.Id == 0)
            {
                session.Save(entity);
            }
            else
            {
                session.Update(entity);
            }
        }

        public static void Update<T>(this DaoTransaction daoTransaction, T entity)
            where T : IEntity
        {
            if (daoTransaction == null)
                throw new ArgumentNullException("daoTransaction");

            if (entity == null)
                throw new ArgumentNullException("entity");

            ISession session = daoTransaction.Session;

            if (session == null)
                throw new NullReferenceException("The session of the transaction is not initialized");

            if (!session.IsOpen)
                throw new SessionException("The session is not opened");

            session.Update(entity);
        }

        public static void Delete<T>(this DaoTransaction daoTransaction, T entity)
            where T : IEntity
        {
            if (daoTransaction == null)
                throw new ArgumentNullException("daoTransaction");

            if (entity == null)
                throw new ArgumentNullException("entity");

            ISession session = daoTransaction.Session;

            if (session == null)
                throw new NullReferenceException("The session of the transaction is not initialized");

            if (!session.IsOpen)
                throw new SessionException("The session is not opened");

            session.Delete(entity);
        }

        /// <summary>
        /// Counts users by loading every user through a user repository on the given transaction;
        /// any exception is logged with the passed logger, and UsersQuantity keeps its previous
        /// value.
        /// </summary>
        public static void PopulateMetricsReport(DaoFactory daoFactory, DaoTransaction daoTransaction, MetricsReport report, ILogger logger)
        {
            try
            {
                DaoUser daoUser = daoFactory.CreateDaoUser(daoTransaction);
                report.UsersQuantity = daoUser.GetAll().Count;
            }
            catch (Exception e)
            {
                logger.Error("Error populating metrics report with users information",e);
            }
        }
    }
}

using System;
using Miletia.Common.Logging;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.WebManager;

namespace Miletia.Dao
{
    /// <summary>
    /// A unit of work that hands out DAOs bound to one transaction and is released through Dispose.
    /// </summary>
    public interface IDaoContext : IDisposable
    {
        bool ReadOnly { get; set; }

        DaoFactory DaoFactory { get; }

        DaoTransaction Transaction { get; }

        T Create<T>() where T : class, IDao;

        /// <summary>
        /// Reports an exception that has been handled
        /// </summary>
        /// <param name="exception">Exception handled</param>
        /// <param name="message">Specific message context</param>
        void ExceptionHandled(Exception exception, string message = null);

        DaoManagerConfiguration CreateManagerConfiguration();
        
        /// <summary>
        /// Create a Dao of type T (IDao) with custom logger
        /// </summary>
        T Create<T>(ILogger logger) where T : class, IDao;
    }
}

namespace Miletia.Web.Manager.Handlers
{
    using Miletia.Dao;
    using Miletia.Dao.Repository.Common;

    /// <summary>
    /// Base class for handlers
    /// </summary>
    public abstract class HandleBase
    {
        /// <summary>
        /// Gets or sets factory.
        /// </summary>
        protected DaoFactory Factory { get; private set; }

        /// <summary>
        /// Gets or sets transaction.
        /// </summary>
        protected DaoTransaction Transaction { get; private set; }

        /// <summary>
        /// Gets or sets DaoAgent.
        /// </summary>
        protected DaoAgent DaoAgent { get; private set; }

        /// <summary>
        /// Initializes a new instance of the HandleBase class.
        /// </summary>
        /// <param name="handler">BaseHandler</param>
        protected HandleBase(BaseHandler handler)
        {
            // Shares the owning handler's factory, transaction and agent, so work done through a
            // derived handler joins that handler's transaction.
            this.Factory = handler.Factory;
            this.Transaction = handler.Transaction;
            this.DaoAgent = handler.DaoAgent;
        }
    }
}

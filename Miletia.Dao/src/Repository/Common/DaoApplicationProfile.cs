using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Class dedicated to Application profileusage
    /// </summary>
    public class DaoApplicationProfile : DaoBase<ApplicationProfilPoco, int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DaoApplicationProfile"/> class.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public DaoApplicationProfile(DaoTransaction transaction)
            : base(transaction, null)
        {
        }
    }
}

/*
 * Provides int-keyed data access for ApiKeyPoco through DaoBase, bound to the given
 * DaoTransaction.
 */
using Miletia.Manager.Common.Domain.WebApi;

namespace Miletia.Dao.Repository.ApiKeyService
{
    public class DaoApiKeyService : DaoBase<ApiKeyPoco, int>
    {
        public DaoApiKeyService(DaoTransaction transaction)
            : base(transaction)
        {
        }
    }
}

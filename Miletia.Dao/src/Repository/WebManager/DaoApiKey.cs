/*
 * Data access for API key records, looked up by their stored hash key.
 */
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.WebApi;

namespace Miletia.Dao.Repository.WebManager
{
	public class DaoApiKey : DaoBase<ApiKeyPoco, int>
	{
		public DaoApiKey(DaoTransaction transaction)
			: base(transaction)
		{
		}

		/// <summary>
		/// Returns the key whose HashKey equals the argument, or null when none matches.
		/// </summary>
		public ApiKeyPoco Get(string hashKey)
		{
			return session.QueryOver<ApiKeyPoco>()
				.Where(x => x.HashKey == hashKey)
				.SingleOrDefault();
		}
	}
}

using NHibernate;

namespace Miletia.Dao
{
	/// <summary>
	/// Interface of a Dao helper class
	/// </summary>
	public interface IDaoHelper
	{
		/// <summary>
		/// Gives access to the NHibernate session factory that sessions are opened from.
		/// </summary>
		ISessionFactory GetSessionFactory();
	}
}

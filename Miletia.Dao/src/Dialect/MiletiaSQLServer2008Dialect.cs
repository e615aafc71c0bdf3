/*
 * Adds nothing to MsSql2008Dialect; it only gives that dialect its own configurable type name.
 */
using NHibernate.AdoNet;
using NHibernate.Dialect;
using NHibernate.Driver;

namespace Miletia.Dao.Dialect
{
	public class MiletiaSQLServer2008Dialect : MsSql2008Dialect
	{
		public MiletiaSQLServer2008Dialect()
		{
		}
	}
}

/*
 * Data access for roles: the common DaoBase operations keyed by int, plus a lookup by exact role
 * name that returns null when none matches.
 */
using NHibernate.Linq;
using System.Linq;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.WebManager
{
  public class DaoRole : DaoBase<Miletia.Manager.Common.Domain.WebManager.RolePoco, int>
  {
    public DaoRole(DaoTransaction transaction) : base(transaction)
    { }
    public RolePoco GetByName(string roleName)
    {
      return this.session.QueryOver<RolePoco>().Where(r => r.Name == roleName).SingleOrDefault();
    }
  }
}

/*
 * Data access for user profiles, keyed by int, with lookups, deletions and user counts. Profiles
 * are found by id or by exact name, and lookups return null when nothing matches. Deletions go
 * through the transaction's session.
 */
using System.Collections.Generic;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;
using NHibernate.Criterion;

namespace Miletia.Dao.Repository.WebManager
{

  public class DaoUserProfile : DaoBase<UserProfilePoco, int>
  {
    public DaoUserProfile(DaoTransaction transaction) : base(transaction)
    { }

    public IList<string> GetAllProfileName()
    {
      return this.session.QueryOver<UserProfilePoco>().Select(x => x.Name).List<string>();
    }
    public UserProfilePoco GetProfileFromId(int id)
    {
      return this.session.QueryOver<UserProfilePoco>().Where(x => x.Id == id).SingleOrDefault();
    }

    /// <summary>
    /// Overrides the base listing to sort profiles by Name in ascending order.
    /// </summary>
    public override IList<UserProfilePoco> GetAll()
    {
      UserProfilePoco userProfile = null;
      return QueryUtils.CreateCriteria<UserProfilePoco>(this.session, () => userProfile)
        .AddOrder(Order.Asc(Projections.Property(() => userProfile.Name))).List<UserProfilePoco>();
    }
    /// <summary>
    /// A name that matches no profile is ignored; nothing is deleted and no error is raised.
    /// </summary>
    public void DeleteFromName(string name)
    {
      var profile = session.QueryOver<UserProfilePoco>().Where(x => x.Name==name).SingleOrDefault();
      if (profile != null)
      {
        this.transaction.Session.Delete(profile);
      }
    }
    public void DeleteFromId(int id)
    {
      var profile = session.Load<UserProfilePoco>(id);
      if (profile != null)
      {
        this.transaction.Session.Delete(profile);
      }
    }
    public virtual UserProfilePoco GetByName(string profileAdmin)
    {
      return session.QueryOver<UserProfilePoco>().Where(x => x.Name == profileAdmin).SingleOrDefault();
    }
    /// <summary>
    /// Loads every matching user just to test whether any exist; CountUsers has the database do the
    /// count instead.
    /// </summary>
    public bool CheckProfileForUserFromId(int id)
    {
      return this.session.QueryOver<UserPoco>().Where(x => x.Profile.Id == id).List().Count > 0;
    }

    /// <summary>
    /// Compares the users' Profile reference with the given entity and returns the number of
    /// matching rows.
    /// </summary>
    public int CountUsers(UserProfilePoco userProfile)
    {
      return this.session.QueryOver<UserPoco>().Where(x => x.Profile == userProfile).RowCount();
    }
  }
}

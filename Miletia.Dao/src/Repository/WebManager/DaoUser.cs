/*
 * Reads and updates users for authentication, role membership, favorites and view preferences
 * through the inherited session. Most lookups match on Login. Roles are reached through the Roles
 * collection and favorite templates through FavoritesTemplates. GetUserRoles relies on GetByName,
 * and ClearDefaultDevicesListView relies on the base Get and SaveOrUpdate.
 * ClearDefaultDevicesListView flushes at once, while RemoveFavoriteReportingView leaves its
 * updates to the session's next flush.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.WebManager
{
    public class DaoUser : DaoBase<UserPoco, int>
    {
        #region Constructor

        public DaoUser(DaoTransaction transaction)
            : base(transaction)
        {
        }

        #endregion

        public UserPoco GetAdmin()
        {
            // The administrator is the user whose Login is exactly admin; returns null if there is
            // none.
            return session.QueryOver<UserPoco>()
                          .Where(u => u.Login == "admin")
                          .SingleOrDefault();
        }

        public string[] GetUserRoles(string username)
        {
            // A role name may hold several comma-separated roles. Each is split, empty pieces are
            // dropped and repeats are skipped, so roles "a,b" and "b,c" give [a, b, c]. A blank or
            // unknown username yields an empty array.
            IList<string> rolesList = new List<string>();
            UserPoco user = GetByName(username);
            if (user != null)
            {
                foreach (string role in user.Roles.Select(r => r.Name))
                {
                    foreach (string roleSplitted in role.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!rolesList.Contains(roleSplitted))
                            rolesList.Add(roleSplitted);
                    }
                }
            }
            return rolesList.ToArray();
        }

        public bool IsUserInRole(string username, string roleName)
        {
            IQueryOver<UserPoco, UserPoco> criteria = session.QueryOver<UserPoco>()
                .Where(u => u.Login == username);
            criteria.JoinQueryOver<RolePoco>(u => u.Roles)
                .Where(r => r.Name == roleName);

            // The count is over joined user-role rows, so the result is true only when exactly one
            // row matches; zero or several matches give false.
            int count = criteria.RowCount();
            return count == 1;
        }

        public virtual IList<UserPoco> FindUsersInRole(string roleName, string usernameToMatch)
        {
            // usernameToMatch is matched anywhere in Login, as in LIKE '%value%', and only users
            // holding the named role are kept.
            IQueryOver<UserPoco, UserPoco> criteria = session.QueryOver<UserPoco>()
                .WhereRestrictionOn(u => u.Login).IsLike(usernameToMatch, MatchMode.Anywhere);
            criteria.JoinQueryOver<RolePoco>(u => u.Roles)
                .Where(r => r.Name == roleName);
            return criteria.List();
        }

        public virtual IList<UserPoco> FindUsersInRole(string roleName)
        {
            RolePoco role = null;

            // DistinctRootEntity collapses, in memory, the repeated user rows that the role join
            // can produce.
            return session.QueryOver<UserPoco>()
                    .JoinAlias(x => x.Roles, () => role)
                    .Where(() => role.Name == roleName)
                    .TransformUsing(Transformers.DistinctRootEntity)
                    .List();
        }

        public virtual UserPoco GetByName(string username)
        {
            UserPoco user = null;
            // A null, empty or whitespace username skips the query and returns null.
            if (!string.IsNullOrWhiteSpace(username))
            {
                user = session.QueryOver<UserPoco>()
                              .Where(u => u.Login == username)
                              .SingleOrDefault();
            }
            return user;
        }

        public UserPoco GetByEmail(string useremail)
        {
            return session.QueryOver<UserPoco>()
                          .Where(u => u.Email == useremail)
                          .SingleOrDefault();
        }

        public virtual bool IsActivated(string username, string password)
        {
            // The password is compared exactly as passed, so it must already be in the form stored
            // on the user; IsActivate must also be set.
            return session.QueryOver<UserPoco>()
                          .Where(u => u.Login == username && u.Password == password && u.IsActivate)
                          .RowCount() > 0;
        }

        // check if user for authentication is valid
        public virtual bool IsValidLogin(string username, string password)
        {
            // Unlike IsActivated, this ignores the IsActivate flag.
            return session.QueryOver<UserPoco>()
                          .Where(u => u.Login == username && u.Password == password)
                          .RowCount() > 0;
        }

        // check if user exists
        public virtual bool IsValidUser(string username)
        {
            return session.QueryOver<UserPoco>()
                          .Where(u => u.Login == username)
                          .RowCount() > 0;
        }

        public IList<UserPoco> GetAllFromProfile(UserProfilePoco profile)
        {
            return session.QueryOver<UserPoco>()
                          .Where(x => x.Profile == profile)
                          .List();
        }

        public virtual IList<UserPoco> GetAllFromUsernames(string[] users)
        {
            UserPoco userAlias = null;
            // Builds an IN restriction on Login through QueryUtils; logins with no matching user
            // are simply absent from the result.
            return QueryUtils.CreateCriteria<UserPoco>(session, () => userAlias)
                .Add(QueryUtils.In(Projections.Property(() => userAlias.Login), users)).List<UserPoco>();
        }

        public ICollection<UserPoco> GetAllWithFavorite(TemplatePoco taskTemplate)
        {
            UserPoco user = null;
            TemplatePoco template = null;
            // Joins each user's favorite templates and keeps users holding a template whose Id
            // equals the given one.
            return session.QueryOver<UserPoco>(() => user)
               .JoinAlias(() => user.FavoritesTemplates, () => template)
               .Where(() => template.Id == taskTemplate.Id)
               .List();
        }

        public UserPoco.UserOrigin GetOrigin(string username)
        {
            UserPoco user = session.QueryOver<UserPoco>()
                          .Where(x => x.Login == username)
                          .SingleOrDefault();
            // An unknown login returns -1 cast to UserOrigin as a not-found marker rather than
            // null.
            return user != null ? user.Origin : (UserPoco.UserOrigin)(-1);
        }

        public UserPoco ClearDefaultDevicesListView(int userId)
        {
            UserPoco user = Get(userId);
            // Only the user's reference is cleared; the view entity itself is left in place.
            user.DefaultDevicesListView = null;
            SaveOrUpdate(user);
            session.Flush(); // Toutes les modifications faites dans la transaction sont pouss√©es maintenant sans attendre le commit. Comme √ßa pas de pb si on utilise cette m√©thode dans une transaction.
            return user;
        }

        public void RemoveFavoriteReportingView(int id)
        {
            // Finds every user whose default view has this id. The Update calls only register the
            // changes, which are written at the next flush or commit.
            IList<UserPoco> users = session.QueryOver<UserPoco>().Where(x => x.DefaultDevicesListView.Id == id).List();

            foreach (UserPoco user in users)
            {
                user.DefaultDevicesListView = null;
                session.Update(user);
            }
        }
    }
}

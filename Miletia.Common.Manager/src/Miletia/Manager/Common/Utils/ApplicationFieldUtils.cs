/*
 * Replaces the groups an entity is granted to with the groups named by an application scope, after
 * checking that the editing user may change them. A request for all groups is kept as asked only
 * for a super admin; any other user gets their own granted groups instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Utils
{
    public class ApplicationFieldUtils
    {
        public static void UpdateGrantableScope(DaoGroupManual daoGroupManual, UserPoco user, IGrantable entity, int[] applicationScope)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            if (applicationScope == null)
            {
                throw new ArgumentNullException(nameof(applicationScope));
            }
            // An empty scope is rejected, so an entity is never left with no groups granted.
            if (applicationScope.Length == 0)
            {
                throw new LocalizedException("TaskTemplatesLibrary_Error_ScopeEmpty");
            }
            // The entity's groups, as filtered for this user by ManagerCommon.GetGrantedGroups;
            // the check below compares this with the full list.
            IList<GroupManual> entityGroupsGranted = ManagerCommon.GetGrantedGroups(entity.GroupsGranted, user);

            bool isSuperAdmin = ManagerCommon.IsSuperAdmin(user);
            // Any other user is allowed only when the filtered groups are not the all-groups set
            // and the entity has no granted group outside them.
            bool isAuthorized = isSuperAdmin ||
                                ManagerCommon.hasAllGroupRights(user) ||
                                (!ManagerCommon.IsAllGroups(entityGroupsGranted) &&
                                 !entity.GroupsGranted.Except(entityGroupsGranted).Any());
            if (!isAuthorized)
            {
                throw new LocalizedException("Scope_Error_UserNotAllowedEditScope");
            }

            IList<GroupManual> requestGroups = new List<GroupManual>();
            // Fills requestGroups from the scope's group ids.
            daoGroupManual.GetGroupsGranted(applicationScope, requestGroups);

            bool requestAllGroups = ManagerCommon.IsAllGroups(requestGroups);
            // Cleared first so that the add loop below starts from an empty list.
            entity.GroupsGranted.Clear();
            if (requestAllGroups && isSuperAdmin)
            {
                entity.GroupsGranted = requestGroups;
            }
            else
            {
                if (requestAllGroups)
                {
                    // Each of the user's groups is reloaded through daoGroupManual.Get, rather
                    // than reusing the user's own objects.
                    foreach (GroupManual userGroup in user.GroupsGranted)
                    {
                        entity.GroupsGranted.Add(daoGroupManual.Get(userGroup.Id));
                    }
                }
                else
                {
                    entity.GroupsGranted = requestGroups;
                }
            }
        }
    }
}

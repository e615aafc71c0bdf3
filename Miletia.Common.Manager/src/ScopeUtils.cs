using System;
using System.Collections.Generic;
using System.Linq;

using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Inventory;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Common.Manager
{
    /// <summary>
    /// Scope checks share one pattern: super admins and users with all-group rights pass without a
    /// lookup; others need the item to exist and a grant level, where 0 and above grants access and
    /// 1 means full rights.
    /// </summary>
    public static class ScopeUtils
    {
        #region private attributes

        /// <summary>
        /// Name of the built-in group for unassigned items; it ends path walks and triggers the
        /// fallback to the user's own groups.
        /// </summary>
        private const string UnassignedGroupName = GroupManual.ROOT_GROUP;

        #endregion

        #region public methods
        /// <summary>
        /// Read A Group, then, check if the user's scope contains the Group
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="user"></param>
        /// <param name="context"></param>
        /// <returns>Return If the user's scope contains the Group </returns>
        public static bool IsGroupInUserScope(int groupId, UserPoco user, DaoContext context)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                GroupManual group = context.Create<DaoGroupManual>().Get(groupId);
                // Groups need a level of exactly 1, while templates, rules and files accept 0 as
                // well.
                toReturn = group != null && user.IsGranted(group) == 1;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Template, then, check if the user's scope contains the Template
        /// </summary>
        /// <param name="taskToCheckId"></param>
        /// <param name="user"></param>
        /// <param name="daoTemplate"></param>
        /// <returns>Return If the user's scope contains the Template</returns>
        public static bool IsTaskTemplateInUserScope(int taskToCheckId, UserPoco user, DaoTemplate daoTemplate)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                TemplatePoco template = daoTemplate.Get(taskToCheckId);

                toReturn = template != null && user.IsGranted(template) >= 0;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        public static bool IsTaskTemplateInUserScope(int templateId, UserPoco user, DaoContext context)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                TemplatePoco scenario = context.Create<DaoTemplate>().Get(templateId);
                // The grant level is read before the null check, so IsGranted must accept a
                // missing template; the result is then discarded by the null test.
                int privileges = user.IsGranted(scenario);
                toReturn = scenario != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Gets the full path of a group by reading the path and checking the user scope
        /// </summary>
        /// <param name="group">the group</param>
        /// <param name="user">the user</param>
        /// <param name="context">the database context</param>
        /// <returns>the full path of the group. Returns "-" if the group is not in the user scope</returns>
        public static string GetGroupFullPath(GroupManual group, UserPoco user, DaoContext context)
        {
            // The path holds only ancestors: a group with no parent gives "-".
            GroupManual parent = group.Parent;
            string fullName = parent?.Name;

            // The walk stops at the unassigned group so it never shows in a path, but that group's
            // name is already set as the start when it is the direct parent.
            while (parent != null && parent.Name != UnassignedGroupName)
            {
                parent = parent.Parent;
                // Ancestors outside the user's scope are skipped, not cut off, so a visible
                // grandparent can still appear above a hidden parent.
                if (parent != null && parent.Name != UnassignedGroupName && IsGroupInUserScope(parent.Id, user, context))
                {
                    // Names are added in front, so parents A > B under a group give "A > B".
                    fullName = $"{parent.Name} > {fullName}";
                }
            }
            if (string.IsNullOrEmpty(fullName))
            {
                return "-";
            }
            else
            {
                return fullName;
            }
        }

        /// <summary>
        /// Read A Monitoring rule, then, check if the user's scope contains the Monitoring rule
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="user"></param>
        /// <param name="daoRule"></param>
        /// <returns>Return If the user's scope contains the Monitoring rule</returns>
        public static bool IsMonitoringRuleInUserScope(int ruleId, UserPoco user, DaoMonitoringRule daoRule)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                MonitoringRulePoco rule = daoRule.Get(ruleId);
                int privileges = user.IsGranted(rule);
                toReturn = rule != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Scenario, then, check if the user's scope contains the Scenario
        /// </summary>
        /// <param name="scenarioId"></param>
        /// <param name="user"></param>
        /// <param name="daoRecipe"></param>
        /// <returns>Return If the user's scope contains the Scenario</returns>
        public static bool IsScenarioInScope(int scenarioId, UserPoco user, DaoRecipe daoRecipe)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                RecipePoco scenario = daoRecipe.Get(scenarioId);
                int privileges = user.IsGranted(scenario);
                toReturn = scenario != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Scenario, then, check if the user's scope contains the Scenario
        /// </summary>
        /// <param name="scenarioId"></param>
        /// <param name="user"></param>
        /// <param name="daoRecipe"></param>
        /// <returns>Return If the user's scope contains the Scenario</returns>
        public static bool IsScenarioInScope(int scenarioId, UserPoco user, DaoRecipe daoRecipe, out int privileges)
        {
            // -1 is the level reported when a lookup finds nothing; callers must not treat it as a
            // grant.
            privileges = -1;
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                RecipePoco scenario = daoRecipe.Get(scenarioId);
                privileges = user.IsGranted(scenario);
                toReturn = scenario != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
                // Users who pass without lookup are reported with full rights, level 1.
                privileges = 1;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Custom Field, then, check if the user's scope contains the Custom Field
        /// </summary>
        /// <param name="customFieldId"></param>
        /// <param name="user"></param>
        /// <param name="daoCustomField"></param>
        /// <returns>Return If the user's scope contains the Custom Field</returns>
        public static bool IsCustomFieldInScope(int customFieldId, UserPoco user, DaoCustomField daoCustomField, out int privileges)
        {
            privileges = -1;
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                CustomFieldPoco customField = daoCustomField.Get(customFieldId);
                privileges = user.IsGranted(customField);
                toReturn = customField != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
                privileges = 1;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Conformity Template, then, check if the user's scope contains the Conformity Template
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="user"></param>
        /// <param name="context">The context.</param>
        /// <returns>Return If the user's scope contains the Conformity Template</returns>
        public static bool IsConformityTemplateInScope(int templateId, UserPoco user, DaoContext context, out int privileges)
        {
            privileges = -1;
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                var daoConformity = context.Create<DaoConformity>();
                var conformityTemplate = daoConformity.Get(templateId);
                privileges = user.IsGranted(conformityTemplate);
                toReturn = conformityTemplate != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
                privileges = 1;
            }

            return toReturn;
        }

        /// <summary>
        /// Determines whether [is granted to custom field] [the specified user].
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="customField">The custom field.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// user
        /// or
        /// customField
        /// </exception>
        public static bool IsGrantedToCustomField(this UserPoco user, CustomFieldPoco customField)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (customField == null)
            {
                throw new ArgumentNullException(nameof(customField));
            }

            // Unlike the id-based checks, this one works on the custom field's group list rather
            // than the field itself.
            if (user.IsSuperAdmin() || user.hasAllGroupRights())
            {
                return true;
            }

            return user.IsGranted(customField.GroupsGranted) >= 0;
        }

        /// <summary>
        /// Read A Custom Field, then, check if the user's scope contains the Custom Field
        /// </summary>
        /// <param name="customFieldId"></param>
        /// <param name="user"></param>
        /// <param name="daoCustomField"></param>
        /// <returns>Return If the user's scope contains the Custom field</returns>
        public static bool IsCustomFieldInScope(int customFieldId, UserPoco user, DaoCustomField daoCustomField)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                CustomFieldPoco customField = daoCustomField.Get(customFieldId);
                int privileges = user.IsGranted(customField);

                toReturn = customField != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Custom Field, then, check if the user's scope contains the Custom Field
        /// </summary>
        /// <param name="customFieldId"></param>
        /// <param name="user"></param>
        /// <param name="daoCustomField"></param>
        /// <returns>Return If the user's scope contains the Custom field</returns>
        public static bool IsCustomFieldhasPrivileges(int customFieldId, UserPoco user, DaoCustomField daoCustomField, out bool allRights)
        {
            allRights = false;
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                CustomFieldPoco customField = daoCustomField.Get(customFieldId);
                int privileges = user.IsGranted(customField);

                toReturn = customField != null && privileges >= 0;
                // allRights can be true while the method returns false if IsGranted reports 1 for
                // a missing field.
                allRights = privileges == 1;
            }
            else
            {
                toReturn = true;
                allRights = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Conformity Template, then, check if the user's scope contains the Conformity Template
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="user"></param>
        /// <param name="context"></param>
        /// <returns>Return If the user's scope contains the Conformity Template'</returns>
        public static bool IsConformityTemplateInScope(int templateId, UserPoco user, DaoContext context)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                var daoConformity = context.Create<DaoConformity>();
                var conformityTemplate = daoConformity.Get(templateId);
                int privileges = user.IsGranted(conformityTemplate);
                toReturn = conformityTemplate != null && privileges >= 0;
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A Conformity Template, then, check if the user's scope contains the Conformity Template
        /// </summary>
        /// <param name="templateToCheck"></param>
        /// <param name="user"></param>
        /// <param name="context"></param>
        /// <param name="mustHaveFullRight"></param>
        /// <returns>Return If the user's scope contains the Conformity Template'</returns>
        public static bool IsConformityTemplateInScope(ConformityTemplatePoco templateToCheck, UserPoco user, DaoContext context, bool mustHaveFullRight = false)
        {
            bool toReturn;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                // Full right needs level 1; otherwise level 0 is enough. Template null passes here
                // for users with all-group rights.
                var fullRightLevelNeeded = mustHaveFullRight ? 1 : 0;
                
                toReturn = templateToCheck != null && (user.IsGranted(templateToCheck) >= fullRightLevelNeeded);
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        public static bool IsGroupInScope(int groupId, IGrantable grantable, DaoGroupManual daoGroupManual)
        {
            GroupManual groupToCheck = daoGroupManual.Get(groupId);
            // No super admin shortcut: the grantable's own group list alone decides.
            return groupToCheck != null && grantable.GroupsGranted.IsGranted(groupToCheck);
        }

        public static bool IsAgentInScope(AgentPoco agent, IGrantable grantable, DaoGroupManual daoGroup)
        {
            bool toReturn = false;

            if (agent != null)
            {
                // Agents without a group are never in scope through this check, even for
                // grantables holding the unassigned right.
                GroupManual group = agent.Group != null ? daoGroup.Get(agent.Group.Id) : null;
                toReturn = group != null && grantable.GroupsGranted.IsGranted(group);
            }

            return toReturn;
        }

        public static bool IsAgentInScope(AgentIdentifierLightPoco agent, IGrantable grantable, DaoGroupManual daoGroup)
        {
            bool toReturn = false;

            if (agent != null)
            {
                GroupManual group = agent.Group != null ? daoGroup.Get(agent.Group.Id) : null;
                toReturn = group != null && grantable.GroupsGranted.IsGranted(group);
            }

            return toReturn;
        }

        /// <summary>
        /// Determines whether [is granted to agent] [the specified agent].
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="agent">The agent.</param>
        /// <returns>
        ///   <c>true</c> if [is granted to agent] [the specified agent]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// user
        /// or
        /// agent
        /// </exception>
        public static bool IsGrantedToAgent(this UserPoco user, AgentPoco agent)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            // The unassigned right is checked first so grouped-less agents pass before the group
            // test, which would otherwise get a null group.
            if (agent.Group == null && user.HasUnassigned)
            {
                return true;
            }

            if (user.IsSuperAdmin() || user.hasAllGroupRights())
            {
                return true;
            }

            return user.GroupsGranted.IsGranted(agent.Group);
        }

        /// <summary>
        /// Read An Agent, then, check if the user's scope contains the Agent
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="user"></param>
        /// <param name="daoGroup"></param>
        /// <returns>Return If the user's scope contains the Agent</returns>
        public static bool IsAgentInUserScope(AgentIdentifierLightPoco agent, UserPoco user, DaoGroupManual daoGroup)
        {
            // Ungrouped agents pass only with the unassigned right; grouped agents pass at once
            // for super admins and all-group users, with no lookup.
            bool toReturn = user.HasUnassigned && agent != null && agent.Group == null;

            toReturn |= agent != null && agent.Group != null && !user.IsNotSuperAdminAndNotAllGroupAssigned();

            if (!toReturn && agent != null)
            {
                // For other users the group is reloaded by id so the grant test uses stored data
                // rather than the agent's copy.
                GroupManual group = agent.Group != null ? daoGroup.Get(agent.Group.Id) : null;
                toReturn = group != null && user.GroupsGranted.IsGranted(group);
            }

            return toReturn;
        }

        /// <summary>
        /// Read All groups, then, check if the user's scope contains all groups
        /// </summary>
        /// <param name="daoGroupManual"></param>
        /// <param name="user"></param>
        /// <param name="groups"></param>
        /// <returns>Return If the user's scope contains all groups</returns>
        public static bool AreAllGroupsInUserScope(DaoGroupManual daoGroupManual, UserPoco user, ICollection<string> groups)
        {
            // user is superadmin or have all groups right
            if (user.IsSuperAdmin() || user.hasAllGroupRights())
            {
                return true;
            }

            IList<GroupManual> overlapped = new List<GroupManual>();
            daoGroupManual.GetGroupsGranted(groups.ToArray(), overlapped);
            // A result holding only the unassigned group is replaced by the user's own groups, so
            // those items are judged against everything the user is granted.
            if (overlapped.Count == 1 && overlapped[0] != null && overlapped[0].Name == UnassignedGroupName)
            {
                overlapped = user.GroupsGranted;
            }

            // An empty result is refused, and every group requires full level 1.
            return overlapped != null && overlapped.Count > 0 && user.IsGranted(overlapped) == 1;
        }

        /// <summary>
        /// Read Each groups, then, check if the user's scope contains at least one group
        /// </summary>
        /// <param name="groups"></param>
        /// <param name="user"></param>
        /// <param name="daoGroupManual"></param>
        /// <returns>Return If the user's scope contains at least one group</returns>
        public static bool AtLeastOneGroupIsInUserScope(IEnumerable<GroupManual> groups, UserPoco user, DaoGroupManual daoGroupManual)
        {
            bool toReturn = false;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                IList<GroupManual> visitedGroups = new List<GroupManual>();
                daoGroupManual.GetGroupsGranted(groups.ToArray(), visitedGroups);
                if (visitedGroups.Count == 1 && visitedGroups[0] != null && visitedGroups[0].Name == UnassignedGroupName)
                {
                    visitedGroups = user.GroupsGranted;
                }

                // Here level 0 is enough, so read-only access to any group counts.
                toReturn = (visitedGroups != null && visitedGroups.Count > 0 && user.IsGranted(visitedGroups) >= 0);
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        /// <summary>
        /// Read A File, then, check if the user's scope contains the File
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="user"></param>
        /// <param name="daoFile"></param>
        /// <returns>Return If the user's scope contains the File</returns>
        public static bool IsFileInUserScope(int fileId, UserPoco user, DaoFileManager daoFile)
        {
            var toReturn = false;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                // Ids of zero or below never reach the lookup and are refused for restricted
                // users.
                if (fileId > 0)
                {
                    FileManagerPoco file = daoFile.Get(fileId);
                    if(file != null)
                    {
                        toReturn = user.IsGranted(file) >= 0;
                    }                                         
                }
            }
            else
            {
                toReturn = true;
            }

            return toReturn;
        }

        #endregion
    }
}

/*
 * Decides whether an agent-in-group policy should run for an event, and builds the agent set for a
 * one-off run. IsRunNeeded trims triggerData.AgentsList in place. It drops agents whose group in
 * AgentCurrentGroupDictionary already lies in scope, and answers yes only if some agents remain.
 * The scope is the watched group, plus its descendants when WithSubGroup is set, or the recipe's
 * scope from ScopeUtils when no watched group is loaded. Each IsRunNeeded call, and each RunOnce
 * call with a positive GroupWatchedId, replaces GroupWatched with the group loaded from
 * GroupWatchedId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Utils;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class AgentInGroupTrigger : ITriggerSettings<AgentInGroupTriggerData>, IUpdatedTrigger
    {
        /// <summary>
        /// Zero, or an id the DAO does not resolve, sends IsRunNeeded to the recipe-scope branch.
        /// Only a positive value makes RunOnce read a group.
        /// </summary>
        public int GroupWatchedId { get; set; }
        public bool WithSubGroup { get; set; }
        public GroupManual GroupWatched { get; set; }

        /// <summary>
        /// Returns true only when the event's target is in scope and at least one listed agent is
        /// not already in scope through its current group; a null or empty AgentsList gives false.
        /// Example: watched group 5 without subgroups, target group 5, AgentsList {1, 2}, current
        /// groups {1: 5, 2: 9}. Agent 1 is removed, agent 2 stays, and the result is true.
        /// </summary>
        public bool IsRunNeeded(DaoTransaction transaction, ref AgentInGroupTriggerData triggerData)
        {
            bool result = false;

            DaoFactory factory = new DaoFactory();
            var daoGroupManual = factory.CreateDaoGroupManual(transaction);
            GroupWatched = daoGroupManual.Get(GroupWatchedId);
            if (GroupWatched != null && triggerData.AgentsList != null && triggerData.AgentsList.Count > 0)
            {
                result = triggerData.TargetGroup.Id == GroupWatched.Id || (WithSubGroup && GroupWatched.GroupIsParentOf(triggerData.TargetGroup));

                if (result)
                {
                    // Removal happens on AgentsList, not on the dictionary being enumerated.
                    // Agents with no entry, or with a null current group, stay in the list.
                    foreach (int agentId in triggerData.AgentCurrentGroupDictionary.Keys)
                    {
                        GroupManual agentCurrentGroup = triggerData.AgentCurrentGroupDictionary[agentId];
                        if (agentCurrentGroup != null)
                        {
                            if (GroupWatched.Id == agentCurrentGroup.Id || (WithSubGroup && GroupWatched.GroupIsParentOf(agentCurrentGroup)))
                            {
                                AgentPoco agentToRemove = triggerData.AgentsList.FirstOrDefault(x => x.Id == agentId);
                                if (agentToRemove != null)
                                    triggerData.AgentsList.Remove(agentToRemove);
                            }
                        }
                    }

                    // False when every listed agent was already in the watched scope.
                    result = triggerData.AgentsList.Count != 0;
                }
            }
            else if ((GroupWatched == null || GroupWatchedId == 0) && triggerData.AgentsList != null && triggerData.AgentsList.Count > 0)
            {
                // Reached when no watched group was loaded, so the recipe named by
                // triggerData.RecipeId defines the scope.
                RecipePoco recipe = factory.CreateDaoRecipe(transaction).Get(triggerData.RecipeId);

                // Run-once data passes without a scope check. RunOnce below sets TargetGroup to
                // null in this case, so the short-circuit keeps TargetGroup from being read.
                result = triggerData.RunOnce || ScopeUtils.IsGroupInScope(triggerData.TargetGroup.Id, recipe, daoGroupManual);

                if (!triggerData.RunOnce)
                {
                    foreach (int agentId in triggerData.AgentCurrentGroupDictionary.Keys)
                    {
                        GroupManual agentCurrentGroup = triggerData.AgentCurrentGroupDictionary[agentId];
                        if (agentCurrentGroup != null && ScopeUtils.IsGroupInScope(agentCurrentGroup.Id, recipe, daoGroupManual))
                        {
                            AgentPoco agentToRemove = triggerData.AgentsList.FirstOrDefault(x => x.Id == agentId);
                            if (agentToRemove != null)
                            {
                                triggerData.AgentsList.Remove(agentToRemove);
                            }
                            // Once the list is empty the result is forced to false, and nothing
                            // later in the loop sets it back to true.
                            if (triggerData.AgentsList.Count == 0)
                            {
                                result = false;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds run-once data for recipeId, or returns null when the scope yields no agents. The
        /// RunOnce flag lets the recipe branch of IsRunNeeded skip its scope check.
        /// </summary>
        public AgentInGroupTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            DaoFactory factory = new DaoFactory();
            var daoAgent = factory.CreateDaoAgent(transaction);
            AgentInGroupTriggerData data = null;
            List<AgentPoco> agents;
            if (GroupWatchedId > 0)
            {
                var dao = factory.CreateDaoGroupManual(transaction);
                GroupWatched = dao.Get(GroupWatchedId);

                agents = daoAgent.GetByGroup(GroupWatched);

                // Descendants at every depth that are manual groups are added here.
                if (WithSubGroup)
                {
                    // The first entry is the watched group itself, whose agents are already read.
                    foreach (GroupManual child in GroupWatched.GetGroupAndAllChildren().Skip(1))
                    {
                        agents.AddRange(daoAgent.GetByGroup(child));
                    }
                }
            }
            else
            {
                // With no watched group, each group granted by the recipe is expanded through
                // GetAllFromGroup. The agents enrolled in any of those groups are then read in one
                // call.
                RecipePoco recipe = factory.CreateDaoRecipe(transaction).Get(recipeId);
                var daoGroupManual = factory.CreateDaoGroupManual(transaction);
                List<GroupManual> allGroup = new List<GroupManual>();
                foreach (GroupManual group in recipe.GroupsGranted)
                {
                    allGroup.AddRange(daoGroupManual.GetAllFromGroup(group, null));
                }
                agents = daoAgent.GetEnrolledInGroups(allGroup)?.ToList();
            }

            if (agents != null && agents.Count > 0)
            {
                data = new AgentInGroupTriggerData()
                {
                    AgentsList = agents.Clone(),
                    TargetGroup = GroupWatched != null ? GroupWatched.Clone() : null,
                    RunOnce = true
                };
            }

            return data;
        }
    }
}

/*
 * Reads Active Directory group data through the NHibernate session held by DaoBase. It finds path
 * records for agents whose path is not empty, and root groups by name. It also deletes AD link
 * rows with native SQL. GetADRootGroupFromName and GetActiveDirectoryGroupPath log query failures
 * and return null, while GetAdPath and GetAllAgentsInAd let exceptions reach the caller.
 */
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Repository.Groups
{
    public class DaoGroupActiveDirectory : DaoBase<GroupActiveDirectory, Int32>
    {
        private readonly ILogger _logger;

        public DaoGroupActiveDirectory(DaoTransaction transaction) : base(transaction)
        {
            _logger = Logger.GetLogger(this);
        }

        /// <summary>
        /// The agent id is matched against the path record's Id, and rows with an empty path are
        /// left out, so an agent whose path is blank yields null.
        /// </summary>
        public ActiveDirectoryGroupPathPoco GetAdPath(int agentId)
        {
            return session.QueryOver<ActiveDirectoryGroupPathPoco>()
                .Where(x => x.Path != String.Empty)
                .And(x => x.Id == agentId)
                .SingleOrDefault();
        }

        public IList<ActiveDirectoryGroupPathPoco> GetAllAgentsInAd()
        {
            return session.QueryOver<ActiveDirectoryGroupPathPoco>()
                .Where(x => x.Path != String.Empty)
                .List();
        }

        /// <summary>
        /// A root group is one with no parent. A blank or whitespace name is logged and returns
        /// null without querying. Take(1) returns one row even when several root groups share the
        /// name.
        /// </summary>
        public GroupActiveDirectory GetADRootGroupFromName(String name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                _logger.Error("Unable to retrieve the AD root group from empty name");
                return null;
            }

            GroupActiveDirectory group = null;

            try
            {
                group = session.QueryOver<GroupActiveDirectory>()
                .Where(x => x.Name == name)
                .And(x => x.Parent == null)
                .Take(1)
                .SingleOrDefault();
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to retrieve the AD root group from name " + name, ex);
            }

            return group;
        }

        /// <summary>
        /// Does the same lookup as GetAdPath, but a null agent throws ArgumentNullException, and a
        /// failed query is logged with the agent identifier and gives null.
        /// </summary>
        public ActiveDirectoryGroupPathPoco GetActiveDirectoryGroupPath(AgentPoco agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException("agent");
            }
            ActiveDirectoryGroupPathPoco pathPoco = null;

            try
            {
                pathPoco = session.QueryOver<ActiveDirectoryGroupPathPoco>()
                    .Where(x => x.Id == agent.Id)
                    .And(x => x.Path != String.Empty)
                    .SingleOrDefault();
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Unable to retrieve the AD group path for agent {0}", agent.AgentIdentifier), ex);
            }

            return pathPoco;
        }

        /// <summary>
        /// Deletes only the AD link rows whose GroupManual_id equals id, so the manual group stays.
        /// Being native SQL, it does not update GroupActiveDirectory entities already loaded in the
        /// session.
        /// </summary>
        public void TransformADGroupIntoManualGroup(int id)
        {
            String query = "Delete from wp_group_activedirectory where wp_group_activedirectory.GroupManual_id = :id;";
            session.CreateSQLQuery(query).SetInt32("id", id).ExecuteUpdate();
        }

    }

}

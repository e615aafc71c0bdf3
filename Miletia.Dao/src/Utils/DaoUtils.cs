/*
 * Looks up an agent by its Guid: a new DaoFactory builds a DaoAgent on the caller's transaction,
 * and the result of its Get is returned unchanged.
 */
using System;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Utils
{
    public class DaoUtils
    {
        public static AgentPoco GetAgentPocoByAgentIdentifier(DaoTransaction transaction, Guid agentIdentifier)
        {
            DaoFactory daoFactory = new DaoFactory();
            DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
            return daoAgent.Get(agentIdentifier);
        }
    }
}

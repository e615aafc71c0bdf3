using System;
using System.Linq;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Config;
using NHibernate.Linq;

namespace Miletia.Dao.Repository.File
{
    /// <summary>
    /// Repository of the files sent by agents.
    /// </summary>
    public class DaoFileAgent : DaoFileBase<FileAgentPoco, int>
    {
        public DaoFileAgent(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// The file sent by this agent for the command with this Guid; null when none.
        /// </summary>
        public FileAgentPoco Get(AgentPoco agent, Guid commandGuid)
        {
            return session.Query<FileAgentPoco>().FirstOrDefault(x => x.Response.TaskAssigned.Agent == agent && x.Commands.Any(c => c.Guid == commandGuid));
        }
    }
}

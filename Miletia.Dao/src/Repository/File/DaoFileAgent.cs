using System;
using System.Collections.Generic;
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

        /// <summary>
        /// The file sent with the command response of this id; null when none.
        /// </summary>
        public FileAgentPoco GetFromResponseId(int responseId)
        {
            return session.Query<FileAgentPoco>().FirstOrDefault(x => x.Response.Id == responseId);
        }

        /// <summary>
        /// The files no command response holds any more (their task was deleted).
        /// </summary>
        public IList<FileAgentPoco> GetAllOrphan()
        {
            return session.Query<FileAgentPoco>().Where(x => x.Response == null).ToList();
        }
    }
}

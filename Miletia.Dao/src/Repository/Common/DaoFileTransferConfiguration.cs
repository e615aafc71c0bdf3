/*
 * Repository for file transfer configurations, built on a DaoTransaction with null as the base's
 * second argument, that returns the configuration tied to a given agent.
 */
using System.Linq;
using Miletia.Dao.Repository;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Common
{
    public class DaoFileTransferConfiguration : DaoBase<FileTransferConfigurationPoco, int>
    {
        public DaoFileTransferConfiguration(DaoTransaction transaction)
            : base(transaction, null) { }

        public FileTransferConfigurationPoco Get(AgentPoco agent)
        {
            // SingleOrDefault yields null when the agent has no configuration and throws when it
            // has more than one.
            return session.QueryOver<FileTransferConfigurationPoco>()
                          .Where(f => f.Agent == agent)
                          .SingleOrDefault();
        }
    }
}

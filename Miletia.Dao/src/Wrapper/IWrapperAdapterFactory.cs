/*
 * Contract for getting manager adapters from agent info, from an agent record, or from a DAO
 * transaction alone.
 */
using Miletia.Common.Agent;
using Miletia.Dao.Adapter;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Wrapper
{
    public interface IWrapperAdapterFactory
    {
        IManagerAdapter GetManagerAdapter(AgentInfo agentInfo, DaoTransaction transaction);

        IManagerAdapter GetManagerAdapter(AgentPoco agent, DaoTransaction transaction);

        IManagerAdapter GetLastAdapter(DaoTransaction transaction);
    }
}

/*
 * Forwards IWrapperAdapterFactory's instance calls to AdapterFactory's static methods, passing the
 * agent and DaoTransaction unchanged and returning the adapter as is. Only the AgentInfo overload
 * is virtual, so a subclass can replace that one lookup alone.
 */
using Miletia.Common.Agent;
using Miletia.Dao.Adapter;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Wrapper
{
    public class WrapperAdapterFactory : IWrapperAdapterFactory
    {
        public virtual IManagerAdapter GetManagerAdapter(AgentInfo agentInfo, DaoTransaction transaction)
        {
            return AdapterFactory.GetManagerAdapter(agentInfo, transaction);
        }

        public IManagerAdapter GetManagerAdapter(AgentPoco agent, DaoTransaction transaction)
        {
            return AdapterFactory.GetManagerAdapter(agent, transaction);
        }

        public IManagerAdapter GetLastAdapter(DaoTransaction transaction)
        {
            return AdapterFactory.GetLastAdapter(transaction);
        }
    }
}

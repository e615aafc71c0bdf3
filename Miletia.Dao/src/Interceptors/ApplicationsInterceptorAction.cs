/*
 * Holds a named interceptor step. Do commits pending global application changes for the agent id
 * captured at construction. The constructor only stores values.
 */
using Miletia.Dao.Interceptors;
using Miletia.Web.Manager;

namespace Miletia.Dao.Interceptors
{
    public class ApplicationsInterceptorAction : IInterceptorAction
    {
        private readonly int _agentId;
        public string Name { get; }

        public ApplicationsInterceptorAction(string name, int agentId)
        {
            Name = name;
            _agentId = agentId;
        }

        public void Do()
        {
            GlobalApplicationDaoHelper.Instance.CommitChanges(_agentId);
        }
    }
}

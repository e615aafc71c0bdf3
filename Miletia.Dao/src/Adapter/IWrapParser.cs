using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Adapter
{
    /// <summary>
    /// Parsing Agent POCO <--> Agent Wrap
    /// </summary>
    public interface IWrapParser
    {
        /// <summary>
        /// Fills the agent record from a received wrapper object and returns false when the object
        /// cannot be applied.
        /// </summary>
        bool Parse(AgentPoco agent, object obj);
        /// <summary>
        /// Applies a single model command to the agent record.
        /// </summary>
        bool UpdateAgentFromModel(AgentPoco agent, IModelCommand model);
    }
}

using Miletia.Common.Agent;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Adapter
{
    /// <summary>
    /// Class responsible for the WrapParser (default one)
    /// </summary>
    public class WrapParserDefault : IWrapParser
    {
        /// <summary>
        /// Parse specified information in agent present in DB
        /// </summary>
        public bool Parse(AgentPoco agent, object obj)
        {
            // Nothing to do
            return true;
        }

        /// <summary>
        /// Update agent
        /// </summary>
        public bool UpdateAgentFromModel(AgentPoco agent, IModelCommand model)
        {
            // Nothing to do
            return true;
        }
    }
}

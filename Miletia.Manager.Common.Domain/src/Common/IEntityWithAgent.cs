/*
 * Marks an entity that holds a settable reference to one agent.
 */
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Common
{
    public interface IEntityWithAgent : IEntity
    {
         AgentPoco Agent { get; set; }
    }
}

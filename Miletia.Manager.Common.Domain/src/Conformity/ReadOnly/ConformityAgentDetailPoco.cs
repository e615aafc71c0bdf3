/*
 * Conformity agent view adding nothing to AgentEnrolledBasePoco.
 */
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Conformity.ReadOnly
{
    public class ConformityAgentDetailPoco : AgentEnrolledBasePoco
    {
    }
}

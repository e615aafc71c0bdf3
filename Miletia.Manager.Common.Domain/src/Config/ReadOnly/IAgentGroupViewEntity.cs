/*
 * Marks a type that holds a settable AgentGroupViewPoco reference.
 */
namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public interface IAgentGroupViewEntity
    {
        AgentGroupViewPoco AgentGroupView { get; set; }
    }
}

/*
 * Lists the manager monitor events and declares the interface that raises one for an agent. Hello
 * and Enrolled have the same values as AgentSayHello and AgentEnrolled, so each pair compares
 * equal.
 */
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Event
{
  public enum ManagerMonitorEvent
  {
    AgentEnrolled,
    AgentGroupChanged,
    AgentSayHello,
    AgentInventory,
    AlertReceived,
    // Names used by Miletia.Manager AgentProcessEngine.
    Hello = AgentSayHello,
    Enrolled = AgentEnrolled
  }
  
  public interface IWrapperManagerMonitorEvent
  {
    void DoEvent(ManagerMonitorEvent managerEvent, object sender, AgentPoco agent);
  }
}

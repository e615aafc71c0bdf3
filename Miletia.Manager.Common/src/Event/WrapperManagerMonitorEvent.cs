/*
 * Routes a monitor event to a static event class: AgentEnrolled raises AgentEnrolledEvent and
 * AgentSayHello raises AgentHelloEvent. Hello and Enrolled share those values, so they take the
 * same branches, and any other value raises nothing.
 */
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Event
{
  public class WrapperManagerMonitorEvent : IWrapperManagerMonitorEvent
  {
    public void DoEvent(ManagerMonitorEvent managerMonitorEvent, object sender, AgentPoco agent)
    {
      if (managerMonitorEvent == ManagerMonitorEvent.AgentEnrolled)
      {
        AgentEnrolledEvent.AgentEnroll(sender, agent);
      }
      else if (managerMonitorEvent == ManagerMonitorEvent.AgentSayHello)
      {
        AgentHelloEvent.AgentSayHello(sender, agent);
      }
    }
  }
}

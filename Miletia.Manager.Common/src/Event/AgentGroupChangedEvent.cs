using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Event
{
  /// <summary>
  ///   This class is an event trigger that fires when the device's group has changed
  /// </summary>
  public static class AgentGroupChangedEvent
  {
    /// <summary>
    /// Handlers attached to this static event stay subscribed for as long as they do not detach.
    /// </summary>
    public delegate void AgentGroupChangedEventHandler(object sender, AgentGroupChangedEventArgs e);

    /// <summary>
    ///   Occurs an agent change group
    /// </summary>
    public static event AgentGroupChangedEventHandler AgentGroupChanged;

    /// <summary>
    ///   Triggers the agent group changed event
    /// </summary>
    /// <param name="sender">The object triggering the Group changed action</param>
    /// <param name="agent"></param>
    /// <param name="oldGroup"></param>
    public static void AgentGroupChange(object sender, AgentPoco agent, GroupManual oldGroup)
    {
      // The group the agent had before the change travels with the agent, so handlers can compare
      // old and new.
      AgentGroupChangedEventArgs args = new AgentGroupChangedEventArgs { Agent = agent, OldGroup = oldGroup};
      OnAgentGroupChanged(sender, args);
    }
    
    /// <summary>
    /// Invokes the AgentGroupChanged event handler
    /// </summary>
    private static void OnAgentGroupChanged(object sender, AgentGroupChangedEventArgs e)
    {
      // With no handlers attached, the call returns without doing anything.
      if (AgentGroupChanged != null)
      {
        AgentGroupChanged(sender, e);
      }
    }
  }
  
  public class AgentGroupChangedEventArgs : EventArgs
  {
    public AgentPoco Agent { get; internal set; }
    /// <summary>
    /// Like Agent, this can be set only from this assembly.
    /// </summary>
    public GroupManual OldGroup { get; internal set; }
  }
}

using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Event
{
  /// <summary>
  ///   This class is an event trigger that fires when an agent inventory has changed.
  /// </summary>
  public static class AgentInventoryEvent
  {
    /// <summary>
    /// Handlers attached to this static event stay subscribed for as long as they do not detach.
    /// </summary>
    public delegate void AgentInventoryEventHandler(object sender, AgentInventoryEventArgs e);

    /// <summary>
    ///   Occurs when an agent inventory has changed
    /// </summary>
    public static event AgentInventoryEventHandler AgentInventoryChanged;

    /// <summary>
    ///   Triggers the agent inventory changed event
    /// </summary>
    /// <param name="sender">The object triggering the inventory action</param>
    /// <param name="agent"></param>
    public static void AgentInventory(object sender, AgentPoco agent)
    {
      // The agent is passed as given. A null agent is not rejected here.
      AgentInventoryEventArgs args = new AgentInventoryEventArgs { Agent = agent };
      OnAgentInventory(sender, args);
    }

    private static void OnAgentInventory(object sender, AgentInventoryEventArgs e)
    {
      // With no handlers attached, the call returns without doing anything.
      if (AgentInventoryChanged != null)
      {
        AgentInventoryChanged(sender, e);
      }
    }
  }

  public class AgentInventoryEventArgs : EventArgs
  {
    /// <summary>
    /// Only this assembly can set Agent, so subscribers see the value the trigger passed.
    /// </summary>
    public AgentPoco Agent { get; internal set; }
  }
}

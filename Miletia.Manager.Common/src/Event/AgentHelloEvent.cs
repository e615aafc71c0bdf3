using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Event
{
  /// <summary>
  ///   This class is an event trigger that fires based of instructions given to it by <see cref="WrapperManagerMonitorEvent" />.
  /// </summary>
  public static class AgentHelloEvent
  {
    /// <summary>
    /// Handlers attached to this static event stay subscribed for as long as they do not detach.
    /// </summary>
    public delegate void AgentHelloEventHandler(object sender, AgentHelloEventArgs e);

    /// <summary>
    ///   Occurs when an agent says hello
    /// </summary>
    public static event AgentHelloEventHandler AgentHello;

    /// <summary>
    ///   Triggers the agent hello event
    /// </summary>
    /// <param name="sender">The object triggering the SayHello from agent</param>
    /// <param name="agent"></param>
    public static void AgentSayHello(object sender, AgentPoco agent)
    {
      // The agent is passed as given. A null agent is not rejected here.
      AgentHelloEventArgs args = new AgentHelloEventArgs { Agent = agent };
      OnAgentHello(sender, args);
    }

    private static void OnAgentHello(object sender, AgentHelloEventArgs e)
    {
      // With no handlers attached, the call returns without doing anything.
      if (AgentHello != null)
      {
        AgentHello(sender, e);
      }
    }
  }

  public class AgentHelloEventArgs : EventArgs
  {
    /// <summary>
    /// Only this assembly can set Agent, so subscribers see the value the trigger passed.
    /// </summary>
    public AgentPoco Agent { get; internal set; }
  }
}

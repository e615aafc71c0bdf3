using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Event
{
  /// <summary>
  ///   This class is an event trigger that fires based of instructions given to it by <see cref="WrapperManagerMonitorEvent" />.
  /// </summary>
  public static class AgentEnrolledEvent
  {
    /// <summary>
    /// Handlers attached to this static event stay subscribed for as long as they do not detach.
    /// </summary>
    public delegate void AgentEnrollEventHandler(object sender, AgentEnrolledEventArgs e);

    /// <summary>
    ///   Occurs when an agent is enrolled to the network
    /// </summary>
    public static event AgentEnrollEventHandler AgentEnrolled;

    /// <summary>
    ///   Triggers the agent enrolled event
    /// </summary>
    /// <param name="sender">The object triggering the Enroll action</param>
    /// <param name="agent"></param>
    public static void AgentEnroll(object sender, AgentPoco agent)
    {
      // The agent is passed as given. A null agent is not rejected here.
      AgentEnrolledEventArgs args = new AgentEnrolledEventArgs {Agent = agent};
      OnAgentEnrolled(sender, args);
    }

    private static void OnAgentEnrolled(object sender, AgentEnrolledEventArgs e)
    {
      // With no handlers attached, the call returns without doing anything.
      if (AgentEnrolled != null)
      {
        AgentEnrolled(sender, e);
      }
    }
  }

  public class AgentEnrolledEventArgs : EventArgs
  {
    /// <summary>
    /// Only this assembly can set Agent, so subscribers see the value the trigger passed.
    /// </summary>
    public AgentPoco Agent { get; internal set; }
  }
}
